/*
 * Builds a modal access-denied dialog entirely in code and returns the user's answer as an
 * AccessIssueDecision. Ask blocks in ShowDialog. Each button's click lambda overwrites the
 * captured decision, including the apply-to-all checkbox state, and then closes the window.
 * Colours come from application brush resources through Brush, with fixed fallbacks.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DuplicateFinder.App.ViewModels;

/// <summary>
/// Result of the access prompt shown when a file or folder cannot be
/// accessed. <paramref name="TakeOwnership"/> requests taking ownership
/// of this item; <paramref name="ApplyToAll"/> remembers the choice for
/// every other access issue in the same scan.
/// </summary>
internal readonly record struct AccessIssueDecision(
    bool TakeOwnership,
    bool ApplyToAll);

/// <summary>
/// Prompt shown when a file or folder cannot be accessed during a scan.
/// Lets the user skip that item or take ownership of it.
/// </summary>
internal static class AccessIssuePrompt
{
    public static AccessIssueDecision Ask(Window? owner, string path)
    {
        // With no owner, the dialog centres on the screen instead of over the owner window.
        var window = new Window
        {
            Title = "File or folder access denied",
            Width = 520,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            Owner = owner,
            ResizeMode = ResizeMode.NoResize,
            Background = Brush("SurfaceBrush", Brushes.White),
            Foreground = Brush("TextBrush", Brushes.Black),
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 13
        };

        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(new TextBlock
        {
            Text = "Duplicate Finder cannot access this file or folder:",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 6)
        });
        panel.Children.Add(new TextBlock
        {
            Text = path,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12),
            Opacity = 0.85
        });
        panel.Children.Add(new TextBlock
        {
            Text = "Taking ownership and granting your account full control requires administrator approval. For a folder, the change applies recursively to its contents.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        });
        var applyToAll = new CheckBox
        {
            Content = "Apply my choice to all other access issues during this scan",
            Margin = new Thickness(0, 0, 0, 16)
        };
        panel.Children.Add(applyToAll);

        // This is the result when the window is closed without a button, for example from the
        // title bar: skip this item and apply nothing to other items.
        var decision = new AccessIssueDecision(false, false);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        buttons.Children.Add(Button("Skip", () =>
        {
            // IsChecked is a nullable bool, so comparing it with true treats an indeterminate null
            // as unchecked.
            decision = new AccessIssueDecision(false, applyToAll.IsChecked == true);
            window.Close();
        }));
        buttons.Children.Add(Button("Take ownership", () =>
        {
            decision = new AccessIssueDecision(true, applyToAll.IsChecked == true);
            window.Close();
        }));
        panel.Children.Add(buttons);

        window.Content = panel;
        window.ShowDialog();
        return decision;
    }

    /// <summary>
    /// The fixed left margin spaces the right-aligned buttons, and the click handler just invokes
    /// the given action.
    /// </summary>
    private static Button Button(string text, Action click)
    {
        var button = new Button
        {
            Content = text,
            Margin = new Thickness(8, 0, 0, 0),
            Padding = new Thickness(12, 6, 12, 6),
            MinWidth = 112
        };
        button.Click += (_, _) => click();
        return button;
    }

    private static Brush Brush(string key, Brush fallback)
    {
        // The fallback is used when no Application is running, or when the key is missing or not a
        // Brush.
        return Application.Current?.TryFindResource(key) as Brush ?? fallback;
    }
}
