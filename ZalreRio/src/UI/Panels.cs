/*
 * Three WPF dock panels that display and edit editor state held by MainWindow. The effects panel
 * rebuilds its rows of effects, transitions and generators from the static catalogs whenever the
 * search text, a section's collapsed state or a default transition changes. A row drags out a
 * format and type pair, or double-clicks to hand that pair straight to the window. The history
 * panel lists undo entries under a fixed "Open" row and turns a selection into a number of undo
 * steps. The markers panel redraws one row per marker on Refresh and sends every edit through
 * W.Do, finding the marker again by frame and name.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ZalreRio.Core;
using ZalreRio.Render;

namespace ZalreRio.UI;

// ---- Effects browser: searchable effects, transitions & generators ---------
public sealed class EffectsPanel : DockPanel
{
    readonly MainWindow W;
    readonly StackPanel _items = new() { Margin = new Thickness(6, 0, 6, 8) };
    /// <summary>
    /// An empty filter shows every item and lets collapsed sections stay collapsed.
    /// </summary>
    string _filter = "";
    /// <summary>
    /// Keyed by the full section title, including the category suffix, so collapse state survives
    /// each rebuild.
    /// </summary>
    readonly global::System.Collections.Generic.HashSet<string> _collapsed = new();

    public EffectsPanel(MainWindow w)
    {
        W = w;
        var search = PanelKit.Search("Search effects", t => { _filter = t; Build(); });
        DockPanel.SetDock(search, Dock.Top);
        Children.Add(search);
        Children.Add(new ScrollViewer { Content = _items, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Build();
    }

    /// <summary>
    /// Discards and recreates every row; per-row state lives in closure locals, so only _filter and
    /// _collapsed carry over between builds.
    /// </summary>
    void Build()
    {
        _items.Children.Clear();
        // In each item tuple, kind is the drag-data format and arg is the type identifier passed
        // on drop or double-click.
        var sections = new global::System.Collections.Generic.List<(string, global::System.Collections.Generic.List<(string name, string kind, string arg, string icon)>)>();
        foreach (var g in Fx.All.GroupBy(f => f.Category))
            sections.Add(("Video Effects · " + g.Key,
                g.Select(f => (f.Name, TimelineView.EffectFormat, f.Type, "fx")).ToList()));
        sections.Add(("Video Transitions",
            Transitions.All.Where(t => !t.Audio).Select(t => (t.Name, TimelineView.TransitionFormat, t.Type, "transition")).ToList()));
        sections.Add(("Audio Transitions",
            Transitions.All.Where(t => t.Audio).Select(t => (t.Name, TimelineView.TransitionFormat, t.Type, "volume")).ToList()));
        sections.Add(("Generators", new global::System.Collections.Generic.List<(string name, string kind, string arg, string icon)>
        {
            ("Title", TimelineView.GeneratorFormat, "Title", "title"),
            ("Color Matte", TimelineView.GeneratorFormat, "Color", "colormatte"),
            ("Adjustment Layer", TimelineView.GeneratorFormat, "Adjustment", "adjustment"),
            ("Black Video", TimelineView.GeneratorFormat, "Black", "film"),
        }));

        foreach (var (group, all) in sections)
        {
            // An item stays if there is no filter, its name matches, or its section title matches,
            // case-insensitively. For example, typing "audio" shows every audio transition even
            // when no transition name contains that word.
            var items = all.Where(i => _filter.Length == 0 || i.name.Contains(_filter, StringComparison.OrdinalIgnoreCase)
                                       || group.Contains(_filter, StringComparison.OrdinalIgnoreCase)).ToList();
            if (items.Count == 0) continue;
            // While searching, collapse is ignored so that matches are never hidden behind a
            // closed header.
            bool collapsed = _collapsed.Contains(group) && _filter.Length == 0;

            var sec = new DockPanel { Cursor = System.Windows.Input.Cursors.Hand, Background = Brushes.Transparent, Margin = new Thickness(4, 10, 4, 4) };
            sec.Children.Add(new Ico(collapsed ? "chev-right" : "chev-down", 13) { Foreground = UIx.R<Brush>("Text3"), Margin = new Thickness(0, 0, 6, 0) });
            sec.Children.Add(new TextBlock { Text = group.ToUpperInvariant(), FontSize = 10.5, FontWeight = FontWeights.SemiBold, Foreground = UIx.R<Brush>("Text3") });
            // Toggles the section: Add returns false when the title is already present, and the
            // title is then removed instead.
            sec.MouseLeftButtonDown += (_, _) => { if (!_collapsed.Add(group)) _collapsed.Remove(group); Build(); };
            _items.Children.Add(sec);
            // A collapsed section keeps only its header row.
            if (collapsed) continue;

            foreach (var (name, kind, arg, iconName) in items)
            {
                var row = new Border
                {
                    CornerRadius = new CornerRadius(7),
                    Padding = new Thickness(8, 5, 8, 5),
                    Background = Brushes.Transparent,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    ToolTip = kind == TimelineView.TransitionFormat ? "Drag onto a cut, or double-click to apply at the selected clips' edges"
                            : kind == TimelineView.GeneratorFormat  ? "Drag onto the timeline"
                            : "Drag onto a clip, or double-click to apply to the selected clips",
                };
                var sp = new StackPanel { Orientation = Orientation.Horizontal };
                sp.Children.Add(new Ico(iconName, 15) { Foreground = UIx.R<Brush>("Text2"), Margin = new Thickness(0, 0, 9, 0) });
                sp.Children.Add(new TextBlock { Text = name, FontSize = 12.5, Foreground = UIx.R<Brush>("Text") });
                // Tags the row when its type equals either the video or the audio default
                // transition.
                if (kind == TimelineView.TransitionFormat && (arg == W.DefaultVideoTransition || arg == W.DefaultAudioTransition))
                    sp.Children.Add(new TextBlock { Text = "  default", FontSize = 10.5, Foreground = UIx.R<Brush>("Accent"),
                        VerticalAlignment = VerticalAlignment.Center });
                row.Child = sp;
                row.MouseEnter += (_, _) => row.Background = UIx.R<Brush>("Hover");
                row.MouseLeave += (_, _) => row.Background = Brushes.Transparent;

                // Shared by the three mouse handlers of this row only. pressed arms a drag, and
                // down is the press point in panel coordinates.
                Point down = default; bool pressed = false;
                row.MouseLeftButtonDown += (_, e) =>
                {
                    // A double-click cancels any pending drag and applies the item directly.
                    if (e.ClickCount == 2) { pressed = false; W.ApplyFromBrowser(kind, arg); return; }
                    pressed = true; down = e.GetPosition(this);
                };
                row.MouseLeftButtonUp += (_, _) => pressed = false;
                row.MouseMove += (_, e) =>
                {
                    if (!pressed || e.LeftButton != MouseButtonState.Pressed) return;
                    var p = e.GetPosition(this);
                    // Uses the sum of horizontal and vertical movement against 6 pixels. Moving 4
                    // right and 3 down gives 7 and starts a drag; moving 3 and 2 gives 5 and does
                    // not.
                    if (Math.Abs(p.X - down.X) + Math.Abs(p.Y - down.Y) < 6) return;
                    // Cleared before DoDragDrop, which runs the drag loop synchronously, so later
                    // move events cannot start a second drag.
                    pressed = false;
                    DragDrop.DoDragDrop(row, new DataObject(kind, arg), DragDropEffects.Copy);
                };
                if (kind == TimelineView.TransitionFormat)
                {
                    var menu = new ContextMenu();
                    // The row was built from this same catalog, so a transition with this type is
                    // present.
                    bool audio = Transitions.All.First(x => x.Type == arg).Audio;
                    menu.Items.Add(UIx.Item(audio ? "Set as default audio transition" : "Set as default video transition",
                        () => { if (audio) W.DefaultAudioTransition = arg; else W.DefaultVideoTransition = arg; Build(); }));
                    row.ContextMenu = menu;
                }
                _items.Children.Add(row);
            }
        }
    }
}

// ---- History ---------------------------------------------------------------
public sealed class HistoryPanel : DockPanel
{
    readonly MainWindow W;
    readonly ListBox _list = new() { Style = UIx.R<Style>("CleanList"), Padding = new Thickness(6) };
    /// <summary>
    /// Set during Refresh so that repopulating and reselecting the list does not fire an undo.
    /// </summary>
    bool _updating;

    public HistoryPanel(MainWindow w)
    {
        W = w;
        Children.Add(_list);
        _list.SelectionChanged += (_, _) =>
        {
            if (_updating || _list.SelectedIndex < 0) return;
            // The last row is the current state. With "Open" plus three entries there are four
            // rows, so selecting "Open" at index 0 gives 3 steps and selecting the last row gives
            // 0.
            int steps = _list.Items.Count - 1 - _list.SelectedIndex;
            W.UndoSteps(steps);
        };
    }

    public void Refresh(Core.History h)
    {
        _updating = true;
        _list.Items.Clear();
        _list.Items.Add(Row("Open", "home"));
        foreach (var (label, _) in h.Entries)
            _list.Items.Add(Row(label, "history"));
        // Selects the newest row, which marks the present state.
        _list.SelectedIndex = _list.Items.Count - 1;
        _list.ScrollIntoView(_list.SelectedItem);
        _updating = false;
    }

    static ListBoxItem Row(string text, string icon)
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal };
        sp.Children.Add(new Ico(icon, 14) { Foreground = UIx.R<Brush>("Text3"), Margin = new Thickness(0, 0, 8, 0) });
        sp.Children.Add(new TextBlock { Text = text, FontSize = 12.5 });
        return new ListBoxItem { Style = UIx.R<Style>("CleanItem"), Content = sp, Padding = new Thickness(8, 5, 8, 5) };
    }
}

// ---- Markers (beat management) ---------------------------------------------
public sealed class MarkersPanel : DockPanel
{
    readonly MainWindow W;
    readonly StackPanel _rows = new() { Margin = new Thickness(6) };

    public MarkersPanel(MainWindow w)
    {
        W = w;
        var add = new Button { Style = UIx.R<Style>("Secondary"), Content = "Add marker at playhead  (M)",
            Margin = new Thickness(8, 8, 8, 4), HorizontalAlignment = HorizontalAlignment.Left };
        add.Click += (_, _) => W.AddMarker();
        DockPanel.SetDock(add, Dock.Top);
        Children.Add(add);
        Children.Add(new ScrollViewer { Content = _rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
    }

    /// <summary>
    /// A null sequence leaves the panel empty, with no placeholder text.
    /// </summary>
    public void Refresh(Sequence? s)
    {
        _rows.Children.Clear();
        if (s == null) { return; }
        if (s.Markers.Count == 0)
        {
            _rows.Children.Add(new TextBlock { Text = "No markers yet. Press M while playing to drop markers on the beat.", Foreground = UIx.R<Brush>("Text3"), FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(6) });
            return;
        }
        // Sorts a copy for display by frame; the sequence's own marker list keeps its order.
        foreach (var mk in s.Markers.OrderBy(x => x.Frame))
        {
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2), Background = Brushes.Transparent, Cursor = Cursors.Hand };
            var sw = new ColorSwatch(mk.Color) { Width = 40 };
            // The row may be stale by the time the callback runs, so it finds the marker by the
            // frame and name captured when the row was built. It returns false when no such marker
            // remains.
            sw.ColorCommitted += hex => W.Do("Marker Color", () => { var m = W.Seq!.Markers.FirstOrDefault(x => x.Frame == mk.Frame && x.Name == mk.Name); if (m == null) return false; m.Color = hex; return true; });
            var del = new Button { Style = UIx.R<Style>("IconBtn"), Content = new Ico("trash", 14), Width = 26, Height = 26, ToolTip = "Delete marker" };
            // Removes every marker that shares the captured frame and name, and reports a change
            // only if at least one was removed.
            del.Click += (_, _) => W.Do("Delete Marker", () => W.Seq!.Markers.RemoveAll(x => x.Frame == mk.Frame && x.Name == mk.Name) > 0);
            var name = new TextBox { Text = mk.Name, FontSize = 12, Margin = new Thickness(4, 0, 4, 0) };
            // Commits only when focus leaves the box and the text has changed. The new name is
            // copied into n before the edit runs.
            name.LostKeyboardFocus += (_, _) => { if (name.Text != mk.Name) { var n = name.Text; W.Do("Rename Marker", () => { var m = W.Seq!.Markers.FirstOrDefault(x => x.Frame == mk.Frame && x.Name == mk.Name); if (m == null) return false; m.Name = n; return true; }); } };
            // Enter clears keyboard focus, which raises LostKeyboardFocus and so commits the
            // rename.
            name.KeyDown += (_, e) => { if (e.Key == Key.Enter) Keyboard.ClearFocus(); };
            var tc = new TextBlock { Text = Timecode.Format(mk.Frame, s.Rate), FontSize = 11.5, Foreground = UIx.R<Brush>("Accent"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 4, 0), FontFamily = new FontFamily("Cascadia Mono, Consolas") };
            tc.MouseLeftButtonDown += (_, _) => W.SeekTo(mk.Frame, false);
            // Docking order matters: the swatch goes left, delete goes right, the timecode goes
            // left after the swatch, and the name box, added last, fills the remaining width.
            DockPanel.SetDock(sw, Dock.Left); DockPanel.SetDock(del, Dock.Right);
            row.Children.Add(sw); row.Children.Add(del);
            DockPanel.SetDock(tc, Dock.Left);
            row.Children.Add(tc); row.Children.Add(name);
            _rows.Children.Add(row);
        }
    }
}
