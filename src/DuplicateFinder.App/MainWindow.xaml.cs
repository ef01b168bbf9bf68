/*
 * Code-behind that forwards grid, menu and log events to the MainViewModel held in DataContext.
 * Both size boxes accept only ASCII digits, whether typed or pasted. A burst of log additions
 * becomes one deferred scroll to the newest line. When the results grid's context menu opens,
 * RowFrom finds the row under the mouse. That row is stored in _contextRow, both parent-folder
 * submenus are rebuilt from its path, and the row is selected so later menu clicks act on it.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Collections.Specialized;
using DuplicateFinder.App.ViewModels;
using DuplicateFinder.Core.Scanning;

namespace DuplicateFinder.App;

public partial class MainWindow
{
    /// <summary>
    /// Set while a scroll to the log's end is waiting on the dispatcher and cleared when it runs,
    /// so many log changes in a row cause one scroll.
    /// </summary>
    private bool _logScrollQueued;
    /// <summary>
    /// Row under the mouse when the context menu last opened, or null; Open With reads this instead
    /// of the selection.
    /// </summary>
    private DuplicateRowViewModel? _contextRow;

    public MainWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.LogLines.CollectionChanged += LogLinesChanged;

        // Size filters accept digits only. The typing path rejects non-digit
        // characters, and paste handling checks clipboard text because WPF does
        // not route pasted text through PreviewTextInput.
        DataObject.AddPastingHandler(MinSizeTextBox, SizeTextBox_Pasting);
        DataObject.AddPastingHandler(MaxSizeTextBox, SizeTextBox_Pasting);
    }

    private void SizeTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Setting Handled to true blocks the input, so a composition such as "1a" is rejected
        // whole rather than filtered.
        e.Handled = !e.Text.All(char.IsAsciiDigit);
    }

    private static void SizeTextBox_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        // The paste is cancelled unless the clipboard offers Unicode text (conversion allowed) and
        // every character is an ASCII digit, so "12 MB" is refused rather than trimmed.
        if (e.SourceDataObject.GetDataPresent(DataFormats.UnicodeText, true) &&
            e.SourceDataObject.GetData(DataFormats.UnicodeText, true) is string text &&
            text.All(char.IsAsciiDigit))
        {
            return;
        }

        e.CancelCommand();
    }

    private void LogLinesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (_logScrollQueued)
        {
            return;
        }

        _logScrollQueued = true;
        // Background priority runs the scroll after pending layout, so the container for the newly
        // added line exists when ScrollIntoView is called.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(ScrollLogToEnd));
    }

    private void ScrollLogToEnd()
    {
        // The flag is cleared first so any change arriving after this point queues a fresh scroll;
        // an empty log just returns.
        _logScrollQueued = false;
        if (LogList.Items.Count == 0)
        {
            return;
        }

        LogList.ScrollIntoView(LogList.Items[LogList.Items.Count - 1]);
    }

    private void ResultsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is MainViewModel viewModel)
        {
            viewModel.ReplaceSelection(ResultsGrid.SelectedItems.Cast<DuplicateRowViewModel>());
        }
    }

    private void ResultsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-clicks on headers or empty grid space find no row and stay unhandled.
        if (RowFrom(e.OriginalSource as DependencyObject)?.Item is DuplicateRowViewModel row &&
            DataContext is MainViewModel viewModel)
        {
            viewModel.OpenWithDefault(row);
            e.Handled = true;
        }
    }

    private void ResultsGrid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        DataGridRow? hoveredRow = RowFrom(Mouse.DirectlyOver as DependencyObject);
        // With no row under the pointer, marking the event handled suppresses the menu, and the
        // stale context row is dropped.
        if (hoveredRow?.Item is not DuplicateRowViewModel row)
        {
            _contextRow = null;
            e.Handled = true;
            return;
        }

        _contextRow = row;

        // Populate parent folders for both exclude and delete submenus
        PopulateExcludeParentFolders(row.Path);
        PopulateDeleteParentFolders(row.Path);

        // Right-clicking an unselected row makes it the sole selection, so selection-based
        // commands such as Delete and Open hit that row; right-clicking inside a multi-selection
        // keeps it.
        if (!hoveredRow.IsSelected)
        {
            ResultsGrid.SelectedItem = row;
        }
    }

    private void PopulateExcludeParentFolders(string filePath)
    {
        // The submenu is rebuilt on every opening, so clearing first stops items from earlier rows
        // piling up; each item's Tag carries its folder for the click handler.
        ExcludeParentFolderMenu.Items.Clear();
        var folders = ScanFilter.GetParentDirectories(filePath);

        foreach (var folder in folders)
        {
            var menuItem = new MenuItem
            {
                Header = folder,
                Tag = folder
            };
            menuItem.Click += ExcludeParentFolderMenuItem_Click;
            ExcludeParentFolderMenu.Items.Add(menuItem);
        }

        ExcludeParentFolderMenu.IsEnabled = ExcludeParentFolderMenu.Items.Count > 0;
    }

    private void PopulateDeleteParentFolders(string filePath)
    {
        DeleteParentFolderMenu.Items.Clear();
        var folders = ScanFilter.GetParentDirectories(filePath);

        foreach (var folder in folders)
        {
            var menuItem = new MenuItem
            {
                Header = folder,
                Tag = folder
            };
            menuItem.Click += DeleteParentFolderMenuItem_Click;
            DeleteParentFolderMenu.Items.Add(menuItem);
        }

        DeleteParentFolderMenu.IsEnabled = DeleteParentFolderMenu.Items.Count > 0;
    }

    private void ExcludeParentFolderMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem menuItem && menuItem.Tag is string folderPath &&
            DataContext is MainViewModel viewModel)
        {
            viewModel.ExcludeDirectory(folderPath);
        }
    }

    private void DeleteParentFolderMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem menuItem && menuItem.Tag is string folderPath &&
            DataContext is MainViewModel viewModel)
        {
            viewModel.DeleteDirectory(folderPath);
        }
    }

    private void OpenMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel viewModel)
        {
            viewModel.OpenSelectedCommand.Execute(null);
        }
    }

    private void DeleteSelectedMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel viewModel)
        {
            viewModel.DeleteSelectedCommand.Execute(null);
        }
    }

    private void OpenWithMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // Acts on the row captured when the menu opened and passes this window's Win32 handle
        // along with it.
        if (_contextRow is DuplicateRowViewModel row && DataContext is MainViewModel viewModel)
        {
            var ownerHandle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            viewModel.OpenWithChooser(row, ownerHandle);
        }
    }

    private void OpenLocationMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel viewModel)
        {
            viewModel.OpenLocationCommand.Execute(null);
        }
    }

    /// <summary>
    /// Climbs from a hit element to its enclosing DataGridRow, returning null once the tree root is
    /// passed.
    /// </summary>
    private static DataGridRow? RowFrom(DependencyObject? source)
    {
        while (source is not null)
        {
            if (source is DataGridRow row)
            {
                return row;
            }

            // Text elements such as Run are not Visuals and VisualTreeHelper.GetParent throws for
            // them, so they climb through the logical tree instead.
            source = source is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(source)
                : System.Windows.LogicalTreeHelper.GetParent(source);
        }

        return null;
    }
}
