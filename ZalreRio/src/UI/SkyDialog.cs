using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace ZalreRio.UI;

/// <summary>
/// Design-system modal. Custom chrome window (no OS title bar) whose content area is a rounded card with a thin
/// gradient accent bar on top, a header (serif H2 + muted subtitle + close) and a footer action bar. Use the static
/// helpers <see cref="Alert"/>, <see cref="Confirm"/>, <see cref="AskSave"/>, <see cref="Prompt"/>, or build a custom
/// one by setting <see cref="Body"/>, adding footer buttons with <see cref="AddButton"/> and calling <see cref="Window.ShowDialog"/>.
/// </summary>
public class SkyDialog : Window
{
    private readonly ContentControl _body;
    private readonly DockPanel _footer;
    private readonly StackPanel _footerRight;
    private readonly StackPanel _footerLeft;
    private readonly TextBlock _title;
    private readonly TextBlock _subtitle;

    public SkyDialog(Window? owner, string title, string? subtitle = null)
    {
        WindowStyle = WindowStyle.None;
        // WPF requires WindowStyle.None when AllowsTransparency is true, and both must be set
        // before the window is shown. The transparent background lets the card's rounded corners
        // and shadow show over the desktop.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        SizeToContent = SizeToContent.WidthAndHeight;   // hug the content
        // WPF throws if Owner is set to a window that has never been shown, so an unloaded owner
        // falls back to centring on screen.
        if (owner is not null && owner.IsLoaded) { Owner = owner; WindowStartupLocation = WindowStartupLocation.CenterOwner; }
        else WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FontFamily = R<FontFamily>("UiFont")!;
        Foreground = R<Brush>("Text")!;
        UseLayoutRounding = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
        Title = title;

        _title = new TextBlock { Text = title, Style = R<Style>("H2") };
        _subtitle = new TextBlock { Text = subtitle ?? "", Style = R<Style>("Muted"), Margin = new Thickness(0, 3, 0, 0), Visibility = string.IsNullOrEmpty(subtitle) ? Visibility.Collapsed : Visibility.Visible, TextWrapping = TextWrapping.Wrap, MaxWidth = 520 };
        var closeBtn = new Button { Style = R<Style>("IconBtn"), Content = new Ico("close", 16), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top };
        closeBtn.Click += (_, _) => { DialogResult = false; };

        // header (drag area), no border — the single outer border is the card edge
        var header = new Grid { Margin = new Thickness(24, 20, 16, 0), Background = Brushes.Transparent };
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var titles = new StackPanel(); titles.Children.Add(_title); titles.Children.Add(_subtitle);
        header.Children.Add(titles);
        Grid.SetColumn(closeBtn, 1);
        header.Children.Add(closeBtn);
        // The header's transparent background makes its empty area hit-testable, so the whole
        // header can start a drag. DragMove throws InvalidOperationException when the left button
        // is no longer down, and that exception is swallowed here.
        header.MouseLeftButtonDown += (_, e) => { if (e.ButtonState == MouseButtonState.Pressed) { try { DragMove(); } catch { } } };

        _body = new ContentControl { Margin = new Thickness(24, 16, 24, 0) };

        _footer = new DockPanel { LastChildFill = false, Margin = new Thickness(24, 20, 24, 22) };
        _footerRight = new StackPanel { Orientation = Orientation.Horizontal };
        _footerLeft = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(_footerLeft, Dock.Left);
        DockPanel.SetDock(_footerRight, Dock.Right);
        _footer.Children.Add(_footerLeft);
        _footer.Children.Add(_footerRight);

        // card
        var inner = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(_footer, Dock.Bottom);
        inner.Children.Add(header);
        inner.Children.Add(_footer);
        // The body must be added last. With LastChildFill it takes the space left between the
        // docked header and footer.
        inner.Children.Add(_body);
        // thin top accent bar for definition
        var accentBar = new Border { Height = 2, Background = R<Brush>("AccentGradH")!, VerticalAlignment = VerticalAlignment.Top, Opacity = 0.9, CornerRadius = new CornerRadius(16, 16, 0, 0) };
        // The accent bar is added after the card content so it is drawn on top of it.
        var accentLayer = new Grid(); accentLayer.Children.Add(inner); accentLayer.Children.Add(accentBar);
        // The 28-unit margin keeps the shadow effect inside the transparent window bounds, because
        // SizeToContent sizes the window to this border including its margin.
        var card = new Border {
            Margin = new Thickness(28),
            Background = R<Brush>("Bg1"),
            BorderBrush = R<Brush>("Line2"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16),
            Effect = R<Effect>("Shadow"),
            Child = accentLayer,
            ClipToBounds = false,
        };
        Content = card;

        // Keyboard: Esc closes; Enter activates the default button unless a multiline TextBox has focus.
        PreviewKeyDown += (_, e) =>
        {
            // Setting DialogResult closes a window opened with ShowDialog. The same applies to the
            // close button.
            if (e.Key == Key.Escape) { DialogResult = false; e.Handled = true; }
            else if (e.Key == Key.Enter && DefaultButton is not null)
            {
                // In a multiline TextBox, Enter is left alone so it inserts a newline instead of
                // submitting.
                if (Keyboard.FocusedElement is not TextBox tb || !tb.AcceptsReturn)
                { DefaultButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); e.Handled = true; }
            }
        };
    }

    /// <summary>Dialog content (any element). Shown in the area between the header and the footer.</summary>
    public object? Body { get => _body.Content; set => _body.Content = value; }

    /// <summary>The footer button that Enter activates.</summary>
    public Button? DefaultButton { get; private set; }

    /// <summary>Adds a footer button. <paramref name="primary"/> styles it as the accent CTA.</summary>
    public Button AddButton(string text, bool primary, Action? onClick)
    {
        var b = new Button { Content = text, Style = R<Style>(primary ? "Primary" : "Secondary"), Margin = new Thickness(10, 0, 0, 0), MinWidth = 96 };
        b.Click += (_, _) => onClick?.Invoke();
        _footerRight.Children.Add(b);
        // The last primary button added becomes the Enter target.
        if (primary) DefaultButton = b;
        return b;
    }

    /// <summary>Adds a footer element on the LEFT side (e.g. a checkbox).</summary>
    public void AddFooterLeft(UIElement e) => _footerLeft.Children.Add(e);

    /// <summary>Changes the header title (and the window title) after construction.</summary>
    public void SetTitle(string title) { Title = title; _title.Text = title; }

    private TextBlock? _footerText;
    /// <summary>Muted text on the left of the footer (e.g. a brand line), added there on first set.</summary>
    public string FooterText
    {
        get => _footerText?.Text ?? "";
        set
        {
            if (_footerText is null) AddFooterLeft(_footerText = new TextBlock { Style = R<Style>("Muted"), VerticalAlignment = VerticalAlignment.Center });
            _footerText.Text = value;
        }
    }

    /// <summary>Sets <see cref="Body"/> to a hero row (an accent icon tile, a heading and an optional muted line)
    /// over <paramref name="content"/>. <paramref name="icon"/> is an <see cref="Icons.Data"/> kind.</summary>
    public void Hero(string icon, string heading, string? sub, UIElement content)
    {
        var tile = new Border { Width = 40, Height = 40, CornerRadius = new CornerRadius(10), Background = R<Brush>("AccentGradH"), VerticalAlignment = VerticalAlignment.Top,
            Child = new Ico(icon, 20) { Foreground = Brushes.White } };
        var text = new StackPanel { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = heading, FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = R<Brush>("Text") });
        if (!string.IsNullOrEmpty(sub)) text.Children.Add(new TextBlock { Text = sub, Style = R<Style>("Muted"), Margin = new Thickness(0, 2, 0, 0), TextWrapping = TextWrapping.Wrap, MaxWidth = 480 });
        var head = new StackPanel { Orientation = Orientation.Horizontal };
        head.Children.Add(tile); head.Children.Add(text);
        var p = new StackPanel();
        p.Children.Add(head); p.Children.Add(content);
        Body = p;
    }

    /// <summary>
    /// Returns null when the key is missing or the resource is not a T.
    /// </summary>
    public static T? R<T>(string key) where T : class => Application.Current.TryFindResource(key) as T;

    // ------------------------------------------------------------------ helpers

    /// <summary>Modal "OK" alert.</summary>
    public static void Alert(Window? owner, string title, string message)
    {
        var d = new SkyDialog(owner, title);
        d.Body = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Foreground = R<Brush>("Text2"), FontSize = 13, LineHeight = 20, MaxWidth = 440 };
        d.AddButton("OK", true, () => d.DialogResult = true);
        d.ShowDialog();
    }

    /// <summary>Modal Yes/No question. Returns true if the primary "Yes" button was chosen.</summary>
    public static bool Confirm(Window? owner, string title, string message, string yes = "OK", string no = "Cancel")
    {
        var d = new SkyDialog(owner, title);
        d.Body = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Foreground = R<Brush>("Text2"), FontSize = 13, LineHeight = 20, MaxWidth = 440 };
        // Buttons are laid out left to right in the order they are added, so the primary one ends
        // up rightmost.
        d.AddButton(no, false, () => d.DialogResult = false);
        d.AddButton(yes, true, () => d.DialogResult = true);
        return d.ShowDialog() == true;
    }

    /// <summary>Modal Save / Don't Save / Cancel prompt (unsaved changes).</summary>
    public static SaveChoice AskSave(Window? owner, string docName)
    {
        // Cancel is the starting value because Esc and the close button only set DialogResult and
        // never change result. Closing the dialog that way therefore reports Cancel.
        var result = SaveChoice.Cancel;
        var d = new SkyDialog(owner, "Save changes?", $"“{docName}” has unsaved changes.");
        d.Body = new TextBlock { Text = "If you don't save, your changes since the last save will be lost.", TextWrapping = TextWrapping.Wrap, Foreground = R<Brush>("Text2"), FontSize = 13, MaxWidth = 420 };
        d.AddButton("Cancel", false, () => { result = SaveChoice.Cancel; d.DialogResult = false; });
        // "Don't save" sets DialogResult to true like Save does. The caller tells the two apart
        // only through result.
        d.AddButton("Don't save", false, () => { result = SaveChoice.DontSave; d.DialogResult = true; });
        d.AddButton("Save", true, () => { result = SaveChoice.Save; d.DialogResult = true; });
        d.ShowDialog();
        return result;
    }


    /// <summary>Modal single-line text input. Returns the entered text, or null if cancelled.</summary>
    public static string? Prompt(Window? owner, string title, string label, string value)
    {
        var d = new SkyDialog(owner, title);
        var tb = new TextBox { Text = value };
        var p = new StackPanel { Width = 360 };
        p.Children.Add(new TextBlock { Text = label, Foreground = R<Brush>("Text2"), Margin = new Thickness(0, 0, 0, 6), FontSize = 12 });
        p.Children.Add(tb);
        d.Body = p;
        string? result = null;
        d.AddButton("Cancel", false, () => d.DialogResult = false);
        // The text is captured only on OK. Cancel, Esc or the close button leave result null.
        d.AddButton("OK", true, () => { result = tb.Text; d.DialogResult = true; });
        // Focus and selection wait for Loaded because the TextBox cannot take focus before it is
        // in the live visual tree. Selecting all lets typing replace the initial value.
        d.Loaded += (_, _) => { tb.Focus(); tb.SelectAll(); };
        // Both the DialogResult check and result are needed. ShowDialog returns false or null for
        // every path except OK.
        return d.ShowDialog() == true ? result : null;
    }
}
