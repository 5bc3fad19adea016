/*
 * Builds and shows modal WPF dialogs entirely in code: information and warning message boxes, a
 * two-button confirmation, and a single-line text prompt. ShowInfo, ShowWarning and Confirm all go
 * through Show, which lays out a two-row grid (a content area with a round mark, then a footer
 * strip of buttons) and returns the nullable result of ShowDialog. Prompt builds a similar layout
 * on its own, with a TextBox instead of the mark. The frozen brushes in the static fields are
 * shared by every dialog, and buttons come from DialogButton.Create. Each call blocks until its
 * window closes.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BrareLor.Viewer;

internal static class BrareLorDialog
{
    /// <summary>
    /// Created once per process and frozen by Brush, so every dialog reuses the same instances.
    /// </summary>
    private static readonly Brush WindowBrush = Brush("#FFFFFF");
    private static readonly Brush InkBrush = Brush("#1F2933");
    private static readonly Brush MutedBrush = Brush("#5E6A78");
    private static readonly Brush LineBrush = Brush("#C9D3DF");
    private static readonly Brush FooterBrush = Brush("#F7F8FA");
    private static readonly Brush AccentBrush = Brush("#266C87");
    private static readonly Brush AccentHoverBrush = Brush("#1F5C73");
    private static readonly Brush AccentPressedBrush = Brush("#174759");
    private static readonly Brush SoftBrush = Brush("#F0F2F5");
    private static readonly Brush SoftPressedBrush = Brush("#E4E7EC");
    private static readonly Brush OkBrush = Brush("#1B7F4B");

    public static void ShowInfo(Window? owner, string title, string heading, string message)
    {
        Show(owner, title, heading, message, null, BrareLorDialogKind.Information, new[] { ("OK", true) });
    }

    public static void ShowWarning(Window? owner, string title, string heading, string message)
    {
        Show(owner, title, heading, message, null, BrareLorDialogKind.Warning, new[] { ("OK", true) });
    }

    /// <summary>
    /// Returns true only when the confirm button is clicked; the cancel button, Escape or closing
    /// the window yields false. A non-blank note is shown in semibold green under the message.
    /// </summary>
    public static bool Confirm(
        Window? owner,
        string title,
        string heading,
        string message,
        string confirmText,
        string cancelText = "Cancel",
        string? note = null)
    {
        // Comparing with true folds both false and null (window closed another way) into false.
        return Show(
            owner,
            title,
            heading,
            message,
            note,
            BrareLorDialogKind.Warning,
            new[] { (confirmText, true), (cancelText, false) }) == true;
    }

    /// <summary>
    /// Returns the text box contents as typed, with no trimming, when confirmed, so an empty string
    /// is possible; any other close returns null. The cancel caption is fixed to Cancel.
    /// </summary>
    public static string? Prompt(
        Window? owner,
        string title,
        string heading,
        string message,
        string initialValue,
        string confirmText = "Rename")
    {
        // Width is fixed and height follows the content. Without an owner the window centres on
        // screen and gets a taskbar entry, so it cannot be lost behind other windows.
        var dialog = new Window
        {
            Title = title,
            Width = 420,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            Background = WindowBrush,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 12,
            Icon = AppIcon.Load(),
            ShowInTaskbar = owner == null
        };

        if (owner != null)
        {
            dialog.Owner = owner;
        }

        // Row 0 holds the content and row 1 the footer; both are Auto, so SizeToContent makes the
        // window height their sum.
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var content = new StackPanel { Margin = new Thickness(22, 20, 22, 18) };
        content.Children.Add(new TextBlock
        {
            Text = heading,
            Foreground = InkBrush,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 8),
            TextWrapping = TextWrapping.Wrap
        });

        // A blank message is skipped, so the text box then sits directly under the heading.
        if (!string.IsNullOrWhiteSpace(message))
        {
            content.Children.Add(new TextBlock
            {
                Text = message,
                Foreground = MutedBrush,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 18,
                Margin = new Thickness(0, 0, 0, 14)
            });
        }

        // A null initial value is shown as an empty box.
        var input = new TextBox
        {
            Text = initialValue ?? string.Empty,
            FontSize = 13,
            Padding = new Thickness(8, 6, 8, 6),
            BorderBrush = LineBrush,
            BorderThickness = new Thickness(1),
            Background = WindowBrush,
            Foreground = InkBrush
        };
        content.Children.Add(input);

        root.Children.Add(content);

        var footer = new Border
        {
            Background = FooterBrush,
            BorderBrush = LineBrush,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(22, 12, 22, 12)
        };

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };

        var confirm = CreateButton(confirmText, true);
        // IsDefault lets Enter confirm even while focus is inside the text box.
        confirm.IsDefault = true;
        confirm.Click += delegate
        {
            // Setting DialogResult closes the modal window and becomes the value ShowDialog
            // returns.
            dialog.DialogResult = true;
        };
        buttons.Children.Add(confirm);

        var cancel = CreateButton("Cancel", false);
        // IsCancel makes Escape act like clicking this button.
        cancel.IsCancel = true;
        cancel.Margin = new Thickness(8, 0, 0, 0);
        cancel.Click += delegate
        {
            dialog.DialogResult = false;
        };
        buttons.Children.Add(cancel);

        footer.Child = buttons;
        Grid.SetRow(footer, 1);
        root.Children.Add(footer);

        dialog.Content = root;
        // Focus and selection wait for Loaded because the text box is not yet part of a shown
        // window. Selecting all means the first keystroke replaces the initial value.
        dialog.Loaded += delegate
        {
            input.Focus();
            input.SelectAll();
        };

        // The text is read after the window has closed; the TextBox object still holds what was
        // typed.
        return dialog.ShowDialog() == true ? input.Text : null;
    }

    /// <summary>
    /// Returns true from a primary button, false from a non-primary one, and null if the window is
    /// closed any other way.
    /// </summary>
    private static bool? Show(
        Window? owner,
        string title,
        string heading,
        string message,
        string? note,
        BrareLorDialogKind kind,
        IReadOnlyList<(string Text, bool Primary)> buttons)
    {
        var dialog = new Window
        {
            Title = title,
            Width = 440,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            Background = WindowBrush,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 12,
            Icon = AppIcon.Load(),
            ShowInTaskbar = owner == null
        };

        if (owner != null)
        {
            dialog.Owner = owner;
        }

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // Column 0 sizes to the mark, and the star column takes the rest of the 440 width so the
        // text wraps inside it.
        var content = new Grid { Margin = new Thickness(22, 20, 22, 18) };
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var mark = CreateMark(kind);
        Grid.SetColumn(mark, 0);
        content.Children.Add(mark);

        var text = new StackPanel();
        text.Children.Add(new TextBlock
        {
            Text = heading,
            Foreground = InkBrush,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 8),
            TextWrapping = TextWrapping.Wrap
        });
        // Unlike Prompt, the message block is always added, even when it is blank.
        text.Children.Add(new TextBlock
        {
            Text = message,
            Foreground = MutedBrush,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 18
        });

        if (!string.IsNullOrWhiteSpace(note))
        {
            text.Children.Add(new TextBlock
            {
                Text = note,
                Foreground = OkBrush,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 12, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });
        }

        Grid.SetColumn(text, 1);
        content.Children.Add(text);
        root.Children.Add(content);

        var footer = new Border
        {
            Background = FooterBrush,
            BorderBrush = LineBrush,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(22, 12, 22, 12)
        };

        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };

        // Buttons appear left to right in list order, with an 8-pixel gap before every button
        // except the first. For Confirm's list, the confirm button comes first and answers Enter,
        // and the cancel button follows 8 pixels to its right and answers Escape.
        foreach (var button in buttons)
        {
            // Copied into a per-iteration local so each click handler captures its own button's
            // value.
            var primary = button.Primary;
            var view = CreateButton(button.Text, primary);
            view.Margin = new Thickness(panel.Children.Count == 0 ? 0 : 8, 0, 0, 0);
            view.IsDefault = primary;
            view.IsCancel = !primary;
            view.Click += delegate
            {
                dialog.DialogResult = primary;
            };
            panel.Children.Add(view);
        }

        footer.Child = panel;
        Grid.SetRow(footer, 1);
        root.Children.Add(footer);
        dialog.Content = root;

        return dialog.ShowDialog();
    }

    /// <summary>
    /// The 34 by 34 square with a corner radius of 17 (half its side) draws a circle. Information
    /// shows "i"; any other kind shows "!". The negative top margin raises the glyph slightly to
    /// centre it visually.
    /// </summary>
    private static Border CreateMark(BrareLorDialogKind kind)
    {
        return new Border
        {
            Width = 34,
            Height = 34,
            CornerRadius = new CornerRadius(17),
            Background = AccentBrush,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 16, 0),
            Child = new TextBlock
            {
                Text = kind == BrareLorDialogKind.Information ? "i" : "!",
                Foreground = Brushes.White,
                FontSize = kind == BrareLorDialogKind.Information ? 21 : 20,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, -2, 0, 0)
            }
        };
    }

    /// <summary>
    /// Every dialog button gets the same width of 96.
    /// </summary>
    private static Button CreateButton(string text, bool primary)
    {
        return DialogButton.Create(text, primary, 96);
    }

    /// <summary>
    /// The hex string is parsed by ColorConverter and unboxed to a Color. Freezing makes the brush
    /// immutable, which lets the shared static instances be used by every window.
    /// </summary>
    private static SolidColorBrush Brush(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }
}
