using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ZalreRio.Core;

namespace ZalreRio.UI;

/// <summary>
/// The Project panel (bin): the imported media with thumbnail, name, info and preparation status,
/// then the sequences. Double-click opens media in the Source monitor or a sequence in the
/// timeline; media drags onto the timeline; right-click gives the item's menu.
/// </summary>
public sealed class ProjectPanel : DockPanel
{
    /// <summary>
    /// Events and Refresh run on the UI thread, so these fields have no locking.
    /// </summary>
    readonly MainWindow W;
    readonly ListBox _list;
    Point _down;
    bool _pressed;

    public ProjectPanel(MainWindow w)
    {
        W = w;
        _list = new ListBox { Style = UIx.R<Style>("CleanList"), SelectionMode = SelectionMode.Extended, Padding = new Thickness(6, 0, 6, 6) };
        Children.Add(_list);
        _list.MouseDoubleClick += (_, e) =>
        {
            // ItemAt is null for a double-click on empty space, and the switch then does nothing.
            switch (ItemAt(e.OriginalSource)?.Tag)
            {
                case MediaItem m: W.OpenInSource(m); break;
                case Sequence s: W.ActivateSequence(s); break;
            }
        };
        _list.KeyDown += (_, e) =>
        {
            // Enter opens only the first selected media item. Sequences in the selection are
            // ignored.
            var m = SelectedMedia().FirstOrDefault();
            if (e.Key == Key.Enter && m != null) { W.OpenInSource(m); e.Handled = true; }
            else if (e.Key == Key.F2 && _list.SelectedItem is ListBoxItem { Tag: { } item }) { W.RenameBinItem(item); e.Handled = true; }
        };
        _list.ContextMenuOpening += (_, e) =>
        {
            var item = ItemAt(e.OriginalSource);
            // Right-clicking outside the selection makes that item the selection first.
            if (item != null && !item.IsSelected) { _list.SelectedItems.Clear(); item.IsSelected = true; }
            // A right-click on empty space has no item, so it falls through to the new-item menu.
            ContextMenu menu = item?.Tag switch
            {
                MediaItem => W.MediaMenu(SelectedMedia()),
                Sequence s => W.SequenceMenu(s),
                _ => W.NewItemMenu(),
            };
            menu.PlacementTarget = _list;
            menu.IsOpen = true;
            // Marking the event handled stops WPF from opening a context menu of its own as well
            // as this one.
            e.Handled = true;
        };
        // Media drags carry the selected ids joined by '|', the timeline's media format.
        _list.PreviewMouseLeftButtonDown += (_, e) => { _down = e.GetPosition(_list); _pressed = ItemAt(e.OriginalSource)?.Tag is MediaItem; };
        // _pressed is set only when the press lands on a media row, so sequences and empty space
        // never start a drag.
        _list.PreviewMouseLeftButtonUp += (_, _) => _pressed = false;
        _list.PreviewMouseMove += (_, e) =>
        {
            if (!_pressed || e.LeftButton != MouseButtonState.Pressed) return;
            // The pointer must move 6 pixels first, so clicks and double-clicks don't become
            // drags.
            if ((e.GetPosition(_list) - _down).Length < 6) return;
            // Cleared before DoDragDrop, which blocks until the drop, so one press starts at most
            // one drag.
            _pressed = false;
            var ids = SelectedMedia().Select(m => m.Id).ToList();
            // Sequences in a mixed selection are left out of the dragged ids.
            if (ids.Count > 0) DragDrop.DoDragDrop(_list, new DataObject(TimelineView.MediaFormat, string.Join("|", ids)), DragDropEffects.Copy);
        };
        Refresh();
    }

    /// <summary>
    /// Maps the clicked inner element (text, icon) to its row. Clicks outside any row give null.
    /// </summary>
    ListBoxItem? ItemAt(object source) =>
        source is DependencyObject d ? ItemsControl.ContainerFromElement(_list, d) as ListBoxItem : null;

    List<MediaItem> SelectedMedia() => _list.SelectedItems.OfType<ListBoxItem>().Select(i => i.Tag).OfType<MediaItem>().ToList();

    /// <summary>Rebuild the list from the project, keeping the selection.</summary>
    public void Refresh()
    {
        // The rows are rebuilt as new ListBoxItems, so the selection is remembered by id, not by
        // container.
        var keep = _list.SelectedItems.OfType<ListBoxItem>().Select(Id).ToHashSet();
        _list.Items.Clear();
        var p = W.P;
        foreach (var m in p.Media)
        {
            // A missing file shows "Offline" in place of its preparation status.
            string status = m.Missing ? "Offline" : m.Rt.Status;
            var thumb = m.Rt.Thumb != null
                ? new Image { Source = m.Rt.Thumb, Stretch = Stretch.UniformToFill }
                : (UIElement)new Ico(m.Kind == MediaKind.Audio ? "music" : m.Kind == MediaKind.Image ? "image" : "film", 20) { Foreground = UIx.R<Brush>("Text3") };
            // An empty status adds no separator.
            Add(m, thumb, m.Name, m.Info + (status.Length > 0 ? "  ·  " + status : ""), m.Missing);
        }
        foreach (var s in p.Sequences)
            Add(s, new Ico("sequence", 20) { Foreground = UIx.R<Brush>(s.Id == p.ActiveSequenceId ? "Accent" : "Text3") },
                s.Name, $"Sequence  ·  {s.Width}×{s.Height}  ·  {s.Rate} fps", false);
        // Rows whose id was selected before the rebuild are selected again.
        foreach (ListBoxItem i in _list.Items) if (keep.Contains(Id(i))) i.IsSelected = true;
    }

    static string Id(ListBoxItem i) => i.Tag switch { MediaItem m => m.Id, Sequence s => s.Id, _ => "" };

    void Add(object tag, UIElement icon, string name, string sub, bool offline)
    {
        var row = new DockPanel();
        var box = new Border { Width = 64, Height = 36, CornerRadius = new CornerRadius(4), ClipToBounds = true,
            Background = UIx.R<Brush>("Bg0"), Margin = new Thickness(0, 0, 10, 0), Child = icon };
        // Only icons are centred. A thumbnail fills the 64×36 box with UniformToFill, and
        // ClipToBounds crops it.
        if (icon is Ico ico) { ico.HorizontalAlignment = HorizontalAlignment.Center; ico.VerticalAlignment = VerticalAlignment.Center; }
        DockPanel.SetDock(box, Dock.Left);
        row.Children.Add(box);
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = name, FontSize = 12.5, TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = UIx.R<Brush>(offline ? "Text3" : "Text") });
        text.Children.Add(new TextBlock { Text = sub, FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = UIx.R<Brush>("Text3") });
        row.Children.Add(text);
        _list.Items.Add(new ListBoxItem { Style = UIx.R<Style>("CleanItem"), Content = row, Tag = tag, Padding = new Thickness(6, 4, 6, 4) });
    }

    /// <summary>Select and show one media item (Reveal in Project).</summary>
    public void SelectMedia(MediaItem m)
    {
        // Matches by id, so a different MediaItem instance with the same id still finds the row.
        // If there is no row, nothing changes.
        var item = _list.Items.OfType<ListBoxItem>().FirstOrDefault(i => i.Tag is MediaItem x && x.Id == m.Id);
        if (item == null) return;
        _list.SelectedItems.Clear();
        item.IsSelected = true;
        _list.ScrollIntoView(item);
        item.Focus();
    }
}
