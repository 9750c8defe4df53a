/*
 * Builds a filter editor entirely in code: a labelled text box row, a wrapped localized
 * description, and right-aligned OK and Cancel buttons inside a padded border. Pressing Enter or
 * clicking OK raises Accept with the current text box text, while Escape or Cancel raises Cancel,
 * so the host decides what happens to the filter. The host can preload text with SetFilterText and
 * then call FocusOnTextBox. ApplyTheme runs once in the constructor and can be called again to
 * re-read the brushes.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Prisanix.UI.Avalonia.Localization;

namespace Prisanix.UI.Avalonia.Grid;

internal sealed class AvaloniaGridViewFilterEditor : UserControl
{
    private readonly TextBox _filterTextBox;
    private readonly TextBlock _filterLabel;
    private readonly TextBlock _description;
    private readonly Border _rootBorder;

    public event Action<string>? Accept;
    public event Action? Cancel;

    public AvaloniaGridViewFilterEditor()
    {
        Width = 470;
        MinWidth = 470;
        MinHeight = 118;

        _filterLabel = new TextBlock
        {
            Text = L.Get("#Filter"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        };

        _filterTextBox = new TextBox
        {
            Height = 28,
            MinHeight = 28,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        // The handler marks Enter and Escape as handled, so these routed key events are not
        // processed again by controls further up the tree; any other key falls through to normal
        // text editing.
        _filterTextBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                Accept?.Invoke(_filterTextBox.Text);
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Cancel?.Invoke();
            }
        };

        _description = new TextBlock
        {
            Text = NormalizeNewlines(L.Get("#Utils/GridView/FilterDescription")),
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.9,
            Margin = new Thickness(0, 8, 0, 8)
        };

        var okButton = new Button
        {
            Content = L.Get("#Ok"),
            Width = 100,
            Height = 32,
            MinWidth = 100,
            MinHeight = 32,
            Margin = new Thickness(0, 0, 8, 0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        okButton.Classes.Add("dialog-button");
        okButton.Click += (_, _) => Accept?.Invoke(_filterTextBox.Text);

        var cancelButton = new Button
        {
            Content = L.Get("#Cancel"),
            Width = 100,
            Height = 32,
            MinWidth = 100,
            MinHeight = 32,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        cancelButton.Classes.Add("dialog-button");
        cancelButton.Click += (_, _) => Cancel?.Invoke();

        var buttonsPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        buttonsPanel.Children.Add(okButton);
        buttonsPanel.Children.Add(cancelButton);

        var filterRow = new DockPanel
        {
            LastChildFill = true,
            Height = 28
        };
        // Docking the label left, together with LastChildFill on the row, makes the text box the
        // filling last child, so it takes all width the label leaves.
        DockPanel.SetDock(_filterLabel, Dock.Left);
        filterRow.Children.Add(_filterLabel);
        filterRow.Children.Add(_filterTextBox);

        var stack = new StackPanel
        {
            Spacing = 0
        };
        stack.Children.Add(filterRow);
        stack.Children.Add(_description);
        stack.Children.Add(buttonsPanel);

        _rootBorder = new Border
        {
            Padding = new Thickness(12),
            Child = stack
        };

        Content = _rootBorder;
        // Brushes are assigned only after every part is built, because ApplyTheme writes to the
        // label, description and border fields.
        ApplyTheme();
    }

    public void ApplyTheme()
    {
        // Only the background comes from an application resource with a fallback color; text and
        // border brushes are always taken straight from the grid theme.
        var backgroundBrush = ResolveBrush("Prisanix.Content.Background", AvaloniaGridViewTheme.GridBackground);
        var textBrush = AvaloniaGridViewTheme.CellTextBrush;
        var borderBrush = AvaloniaGridViewTheme.OuterBorderBrush;

        _rootBorder.Background = backgroundBrush;
        _rootBorder.BorderBrush = borderBrush;
        _rootBorder.BorderThickness = new Thickness(1);
        _rootBorder.CornerRadius = new CornerRadius(2);

        Background = backgroundBrush;
        Foreground = textBrush;
        _filterLabel.Foreground = textBrush;
        _description.Foreground = textBrush;
    }

    public void SetFilterText(string? filter)
    {
        // A null filter becomes an empty box rather than a null text value.
        _filterTextBox.Text = filter ?? string.Empty;
    }

    public void FocusOnTextBox()
    {
        // Selecting all after focusing means the first keystroke replaces any preloaded filter
        // instead of appending to it.
        _filterTextBox.Focus();
        _filterTextBox.SelectAll();
    }

    private static string NormalizeNewlines(string? text)
    {
        // Null yields an empty string, and an empty string is returned unchanged.
        if (string.IsNullOrEmpty(text))
        {
            return text ?? string.Empty;
        }

        // Turns the two-character sequence backslash plus n from the localized text into a real
        // line break, so "a\\nb" shows as two lines.
        return text.Replace("\\n", "\n", StringComparison.Ordinal);
    }

    private static IBrush ResolveBrush(string key, Color fallback)
    {
        // The lookup uses the application's actual theme variant, or Default when that is null. A
        // resource found under the key counts only if it is an IBrush; otherwise a new solid brush
        // is built from the fallback on every call.
        if (Application.Current is { } app
            && app.TryGetResource(key, app.ActualThemeVariant ?? ThemeVariant.Default, out var resource)
            && resource is IBrush brush)
        {
            return brush;
        }

        return new SolidColorBrush(fallback);
    }
}
