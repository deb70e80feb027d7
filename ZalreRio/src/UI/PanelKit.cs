using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ZalreRio.UI;

/// <summary>Small building blocks shared by the side panels.</summary>
public static class PanelKit
{
    /// <summary>Search box: a TextBox with a placeholder hint while empty. <paramref name="onChanged"/> runs on
    /// every change; Esc clears the text.</summary>
    public static FrameworkElement Search(string placeholder, Action<string> onChanged)
    {
        var box = new TextBox { FontSize = 12, Padding = new Thickness(8, 4, 8, 4), VerticalContentAlignment = VerticalAlignment.Center };
        // The hint lies over the box and lets clicks through to it.
        var hint = new TextBlock { Text = placeholder, FontSize = 12, Foreground = UIx.R<Brush>("Text3"), Margin = new Thickness(11, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
        box.TextChanged += (_, _) => { hint.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed; onChanged(box.Text); };
        box.KeyDown += (_, e) => { if (e.Key == Key.Escape && box.Text.Length > 0) { box.Clear(); e.Handled = true; } };
        var g = new Grid { Margin = new Thickness(6, 6, 6, 8) };
        g.Children.Add(box); g.Children.Add(hint);
        return g;
    }
}
