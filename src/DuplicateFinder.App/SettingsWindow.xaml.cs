/*
 * Dialog that preselects a FolderDeletionMode and, once Save closes it with DialogResult true,
 * exposes the mode picked.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DuplicateFinder.App.Services;

namespace DuplicateFinder.App;

public partial class SettingsWindow : Window
{
    public SettingsWindow(FolderDeletionMode selectedMode)
    {
        InitializeComponent();
        // Picks the ComboBoxItem whose Tag equals the mode, else the first ComboBoxItem; First
        // throws if there is none.
        FolderDeletionModeComboBox.SelectedItem = FolderDeletionModeComboBox.Items
            .OfType<ComboBoxItem>()
            .FirstOrDefault(item => item.Tag is FolderDeletionMode mode && mode == selectedMode)
            ?? FolderDeletionModeComboBox.Items.OfType<ComboBoxItem>().First();
    }

    /// <summary>
    /// Falls back to Warn when nothing usable is selected.
    /// </summary>
    public FolderDeletionMode SelectedMode => FolderDeletionModeComboBox.SelectedItem is ComboBoxItem item && item.Tag is FolderDeletionMode mode
        ? mode
        : FolderDeletionMode.Warn;

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}
