/*
 * Shows a modal delete confirmation built in code and returns a DeleteChoice.
 * wouldRemoveWholeGroup decides the wording and the buttons. Without it, only Cancel and Delete
 * appear. With it, a Keep one copy button and an explanatory note are added. Each button lambda
 * sets the captured choice and closes the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DuplicateFinder.App.ViewModels;

/// <summary>
/// Answer of the delete prompt: Cancel deletes nothing, KeepOne leaves one copy of each fully
/// selected group, DeleteAll recycles the whole selection.
/// </summary>
internal enum DeleteChoice
{
    Cancel,
    KeepOne,
    DeleteAll,
}

/// <summary>
/// Themed confirmation dialog shown before deleting duplicates. Its
/// Background and Foreground come from the Application brush resources,
/// so the dialog follows the app's theme instead of the stock MessageBox.
/// </summary>
internal static class DeletePrompt
{
    public static DeleteChoice Ask(Window? owner, int fileCount, bool wouldRemoveWholeGroup)
    {
        var window = new Window
        {
            Title = "Delete duplicates",
            Width = 460,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = owner,
            ResizeMode = ResizeMode.NoResize,
            Background = Brush("SurfaceBrush", Brushes.White),
            Foreground = Brush("TextBrush", Brushes.Black),
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 13
        };

        var panel = new StackPanel { Margin = new Thickness(20) };
        // fileCount is formatted with group separators for the current culture, so 1234 shows as
        // "1,234" under en-US.
        var message = wouldRemoveWholeGroup
            ? $"Send {fileCount:N0} selected file(s) to the Recycle Bin? The selection includes every copy in at least one group."
            : $"Send {fileCount:N0} selected file(s) to the Recycle Bin?";
        panel.Children.Add(new TextBlock
        {
            Text = message,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        });
        if (wouldRemoveWholeGroup)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "Keep one copy leaves the first file in each fully selected group. Delete every copy removes the whole selection.",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 16),
                Opacity = 0.85
            });
        }

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        // Closing the window without pressing a button leaves Cancel, so nothing is deleted.
        var choice = DeleteChoice.Cancel;
        buttons.Children.Add(Button("Cancel", () => { choice = DeleteChoice.Cancel; window.Close(); }));
        if (wouldRemoveWholeGroup)
        {
            buttons.Children.Add(Button("Keep one copy", () => { choice = DeleteChoice.KeepOne; window.Close(); }));
        }
        // Both labels map to DeleteAll; only the text changes with the whole-group flag.
        buttons.Children.Add(Button(wouldRemoveWholeGroup ? "Delete every copy" : "Delete", () => { choice = DeleteChoice.DeleteAll; window.Close(); }));
        panel.Children.Add(buttons);

        window.Content = panel;
        window.ShowDialog();
        return choice;
    }

    /// <summary>
    /// Left margin spaces the right-aligned buttons; MinWidth keeps short labels such as "Delete"
    /// at a steady width.
    /// </summary>
    private static Button Button(string text, Action click)
    {
        var button = new Button
        {
            Content = text,
            Margin = new Thickness(8, 0, 0, 0),
            Padding = new Thickness(12, 6, 12, 6),
            MinWidth = 96
        };
        button.Click += (_, _) => click();
        return button;
    }

    private static Brush Brush(string key, Brush fallback)
    {
        // The fallback brush applies when no Application is running, or when the resource is
        // missing or not a Brush.
        return Application.Current?.TryFindResource(key) as Brush ?? fallback;
    }
}
