/*
 * Handles timeline drops, clip and track context menus, opening clips, and the project lifecycle
 * (new, open, save, autosave, recent files). Timeline edits run as lambdas passed to Do with a
 * label, and each returns whether anything changed. Every project replacement ends in
 * AfterProjectLoad, which refreshes the views and leaves the project marked clean. The user-facing
 * new and open commands first pass through ConfirmDiscard. The recent list lives in a text file
 * under App.LogDir, capped at twelve existing paths.
 */
using ZalreRio.Core;
using ZalreRio.Render;
using ZalreRio.UI;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Controls;
using Media = System.Windows.Media;
using System.IO;

namespace ZalreRio;

public partial class MainWindow
{
	// ---- ITimelineHost + canvas drag/drag helpers ----
	public void DropMedia(IList<MediaItem> items, Track track, long frame, bool insert = false)
	{
		// A null track arrives when files are dropped outside any track (see DropEffect); nothing
		// is placed then.
		if (items.Count == 0 || track == null) return;
		if (!MatchSequenceIfEmpty(items[0])) return;
		// ti is the track's index among tracks of its own kind, and the same index picks both the
		// video and audio track, so a drop on the second video track pairs with the second audio
		// track.
		int ti = (track.Kind == TrackKind.Video ? Seq.VideoTracks : Seq.AudioTracks).ToList().IndexOf(track);
		// Ids are gathered outside the Do lambda so the new clips can be selected once the edit
		// has finished.
		var ids = new List<string>();
		Do(insert ? "Insert" : "Overwrite", () =>
		{
			long at = frame;
			foreach (var m in items)
			{
				// lazy create missing tracks up to ti
				var vids = Seq.VideoTracks.ToList();
				var auds = Seq.AudioTracks.ToList();
				// Both loops re-read the track list after each add; for example, with ti = 2 and
				// one audio track, two audio tracks are added before vids[ti] and auds[ti] are
				// read.
				while (vids.Count <= ti) { Edit.AddTrack(Seq, TrackKind.Video); vids = Seq.VideoTracks.ToList(); }
				while (auds.Count <= ti) { Edit.AddTrack(Seq, TrackKind.Audio); auds = Seq.AudioTracks.ToList(); }
				// A Place Playhead drag carries the range the source window had when
				// the clip was grabbed — applying it to every drop in a multi-drop
				// would stretch all but one of them.
				var (rs, rd, rv, ra) = _pendingSourceRange != null && items.Count == 1 && ReferenceEquals(m, _srcMedia)
					? _pendingSourceRange.Value : (0.0, -1.0, true, true);
				// Every item after the first in a multi-drop uses the fallback tuple instead of
				// the pending source range.
				var made = PlaceMedia(m, at, rs, rd, insert, vids[ti], auds[ti], rv, ra);
				ids.AddRange(made.Select(c => c.Id));
				// Example: dropping clips of 90 and 60 frames at frame 100 puts the second clip at
				// 190.
				if (made.Count > 0) at += made.Max(c => c.Length); // next item lands after its predecessor
			}
			// Returning false when no clip was made tells Do the edit changed nothing.
			return ids.Count > 0;
		});
		if (ids.Count == 0) return;
		Selection.Clear();
		foreach (var id in ids) Selection.Add(id);
		SelectionChanged();
	}

	public async void DropEffect(string format, string type, Clip? clip, Track? track, long frame)
	{
		switch (format)
		{
			case "files":
				// For the files format, type carries the dropped paths joined by '|'.
				var paths = type.Split('|');
				var imported = await Import(paths);
				// Drop on a track → place at that spot. Without a track the
				// media is only imported to the bin.
				if (imported.Count > 0) DropMedia(imported, track, frame, false);
				break;
			case TimelineView.GeneratorFormat: AddGenerator(type, track, frame); break;
			case TimelineView.EffectFormat:
				// If the target clip is selected, the effect goes to the whole selection;
				// otherwise it goes only to that clip. The selection then becomes the clip plus
				// its linked clips.
				var targets = Selection.Contains(clip.Id) ? SelectedClips() : new List<Clip> { clip };
				ApplyEffect(type, targets);
				Selection.Clear();
				foreach (var k in Seq.Linked(clip)) Selection.Add(k.Id);
				SelectionChanged();
				break;
			case TimelineView.TransitionFormat:
				ApplyTransitionAt(type, clip, frame);
				break;
		}
	}


	// ---- context menus ----
	public ContextMenu ClipMenu(Clip c)
	{
		// The menu is built fresh on each right-click from clip c's state, but most actions work
		// on the current selection rather than on c alone.
		var m = new ContextMenu();
		m.Items.Add(UIx.Item("Cut", Cut, "Ctrl+X"));
		m.Items.Add(UIx.Item("Copy", Copy, "Ctrl+C"));
		m.Items.Add(UIx.Item("Clear", () => DeleteSelection(false), "Delete", "trash"));
		m.Items.Add(UIx.Item("Ripple Delete", () => DeleteSelection(true), "Shift+Del"));
		m.Items.Add(new System.Windows.Controls.Separator());
		m.Items.Add(UIx.Item(c.Enabled ? "Disable" : "Enable", ToggleEnable, "Shift+E"));
		m.Items.Add(UIx.Item(c.LinkId != null ? "Unlink" : "Link", ToggleLink, "Ctrl+L",
			c.LinkId != null ? "unlink" : "link"));
		if (c.HasSource)
		{
			m.Items.Add(UIx.Item("Speed / Duration…", SpeedDialog, "Ctrl+R", "speed"));
			// Reversing keeps the clip's current speed and only flips the direction.
			m.Items.Add(UIx.Item(c.Reverse ? "Play Forward" : "Reverse Clip", () => SetSpeed(c.Speed, !c.Reverse), null, null));
		}
		if (c.Kind == ClipKind.Video)
			m.Items.Add(UIx.Item("Add Frame Hold", FrameHold, "Shift+F"));
		if (c.Kind is ClipKind.Video or ClipKind.Image)
		{
			m.Items.Add(UIx.Item("Scale to Frame Size", () => FitClip(false)));
			m.Items.Add(UIx.Item("Fill Frame", () => FitClip(true)));
		}
		if (c.Kind == ClipKind.Audio)
		{
			m.Items.Add(UIx.Item("Fade In", () => AudioFade(true)));
			m.Items.Add(UIx.Item("Fade Out", () => AudioFade(false)));
		}
		m.Items.Add(new System.Windows.Controls.Separator());
		var tr = new System.Windows.Controls.MenuItem { Header = "Apply Transition" };
		// Only transitions whose Audio flag matches the clip kind are offered, so audio clips get
		// audio transitions and visual clips get visual ones.
		foreach (var t in Render.Transitions.All.Where(t => t.Audio == (c.Kind == ClipKind.Audio)))
		{
			// The type is copied into a local that each menu lambda captures.
			string ty = t.Type;
			tr.Items.Add(UIx.Item(t.Name, () => ApplyTransitionToSelection(ty, c.Kind == ClipKind.Audio)));
		}
		m.Items.Add(tr);
		if (c.IsVisual)
		{
			var fx = new System.Windows.Controls.MenuItem { Header = "Apply Effect", Icon = new Ico("fx", 15) };
			foreach (var grp in Render.Fx.All.GroupBy(f => f.Category))
			{
				var g = new System.Windows.Controls.MenuItem { Header = grp.Key };
				foreach (var d in grp)
				{
					string ty = d.Type;
					g.Items.Add(UIx.Item(d.Name, () => ApplyEffect(ty, null)));
				}
				fx.Items.Add(g);
			}
			m.Items.Add(fx);
		}
		if (c.Effects.Count > 0 || c.In != null || c.Out != null)
			m.Items.Add(UIx.Item("Remove Effects & Transitions", () => Do("Remove Effects", () =>
			{
				// Besides effects and In/Out transitions, every keyframe entry whose key starts
				// with "fx." is removed. ToList snapshots the keys so the dictionary is not
				// changed while it is being enumerated.
				foreach (var k in SelectedClips()) { k.Effects.Clear(); k.In = k.Out = null; foreach (var key in k.Keys.Keys.Where(key => key.StartsWith("fx.")).ToList()) k.Keys.Remove(key); }
				return true;
			})));
		var label = new System.Windows.Controls.MenuItem { Header = "Label" };
		// A null value ("Default") clears the label; the other entries set a colour string.
		foreach (var (name, val) in new[] { ("Default", (string)null), ("Violet", "#FF8E5FD6"), ("Iris", "#FF5468D8"), ("Caribbean", "#FF2FA383"), ("Lavender", "#FFB28DE0"), ("Cerulean", "#FF38BDF8"), ("Forest", "#FF3E8E41"), ("Rose", "#FFE0569C"), ("Mango", "#FFF2A33A"), ("Yellow", "#FFE6C229"), ("Red", "#FFE5484D") })
		{
			var v = val;
			label.Items.Add(UIx.Item(name, () => Do("Label", () => { foreach (var k in SelectedClips()) k.Label = v; return true; })));
		}
		m.Items.Add(label);
		m.Items.Add(new System.Windows.Controls.Separator());
		// Titles, color mattes and adjustment layers get no rename or media actions.
		if (c.Kind != ClipKind.Title && c.Kind != ClipKind.Color && c.Kind != ClipKind.Adjustment)
		{
			m.Items.Add(UIx.Item("Rename…", () =>
			{
				var n = SkyDialog.Prompt(this, "Rename Clip", "Clip name", c.Name);
				// The clip is looked up again by id inside the edit; if it is no longer in the
				// sequence, the rename reports no change.
				if (n != null) Do("Rename Clip", () => { var k = Seq.Find(c.Id); if (k == null) return false; k.Name = n; return true; });
			}));
			var media = P.MediaById(c.MediaId);
			if (media != null)
			{
				m.Items.Add(UIx.Item("Reveal in Project", () => { _selectBinTab(0); _project.SelectMedia(media); }));
				m.Items.Add(UIx.Item("Match Frame (open in Source)", MatchFrame, "F"));
			}
		}
		return m;
	}

	public ContextMenu TrackMenu(Track t, long frame)
	{
		var m = new ContextMenu();
		// Ripple Delete Gap appears only when the clicked frame is empty on this track and some
		// clip starts after it.
		if (t.At(frame) == null && t.Clips.Any(c => c.Start > frame))
			m.Items.Add(UIx.Item("Ripple Delete Gap", () => Do("Ripple Delete Gap", () => Edit.CloseGap(Seq, Seq.Tracks.First(x => x.Id == t.Id), frame))));
		m.Items.Add(UIx.Item("Paste Here", () => { SeekTo(frame); Paste(false); }, "Ctrl+V"));
		if (t.Kind == TrackKind.Video)
		{
			m.Items.Add(UIx.Item("Add Title Here", () => AddGenerator("Title", t, frame), null, "title"));
			m.Items.Add(UIx.Item("Add Color Matte Here", () => AddGenerator("Color", t, frame), null, "colormatte"));
			m.Items.Add(UIx.Item("Add Adjustment Layer Here", () => AddGenerator("Adjustment", t, frame), null, "adjustment"));
		}
		m.Items.Add(new System.Windows.Controls.Separator());
		m.Items.Add(UIx.Item("Add Video Track", () => Do("Add Track", () => { Edit.AddTrack(Seq, TrackKind.Video); return true; })));
		m.Items.Add(UIx.Item("Add Audio Track", () => Do("Add Track", () => { Edit.AddTrack(Seq, TrackKind.Audio); return true; })));
		m.Items.Add(UIx.Item("Delete Track " + t.Name, () => Do("Delete Track", () => Edit.DeleteTrack(Seq, Seq.Tracks.First(x => x.Id == t.Id))), null, "trash"));
		m.Items.Add(UIx.Item("Close All Gaps", CloseAllGaps));
		return m;
	}

	public void OpenClip(Clip c)
	{
		Selection.Clear();
		foreach (var k in Seq.Linked(c)) Selection.Add(k.Id);
		SelectionChanged();
		if (c.HasSource)
		{
			var media = P.MediaById(c.MediaId);
			// The playhead is clamped into the clip's frames before mapping to source time; for
			// example, a clip spanning 100–200 with the playhead at 250 opens at its frame 199.
			if (media != null) OpenInSource(media, c.SourceTimeAt(Math.Clamp(Playhead, c.Start, c.End - 1), Seq.Rate, media.Duration));
		}
		else _selectLeftTab(1);
	}

	/// <summary>
	/// Path.GetExtension keeps the leading dot, so the extension sets are matched against strings
	/// such as ".ext".
	/// </summary>
	static bool Supported(string p) { var e = Path.GetExtension(p); return VideoExt.Contains(e) || AudioExt.Contains(e) || ImageExt.Contains(e); }

	// ---- projects ----
	void NewProject(bool silent = false)
	{
		// Both players are paused before the project they play from is replaced.
		_prog.Pause(); _src.Pause();
		P = new Project { Name = "Untitled" };
		var s = Sequence.Create("Sequence 01", 1920, 1080, "30/1", 3, 3);
		P.Sequences.Add(s); P.ActiveSequenceId = s.Id;
		// Undo history and selection belong to the old project, so both are cleared.
		ProjectPath = null; _hist.Clear(); Selection.Clear(); _dirty = false;
		CloseSource(); AfterProjectLoad();
		if (!silent) Status("New project — import media to begin (Ctrl+I or drag files in)");
	}

	void NewProjectCommand()
	{
		if (!ConfirmDiscard()) return;
		NewProject(); HideHome();
	}

	/// <summary>Everything a project switch must refresh.</summary>
	void AfterProjectLoad()
	{
		UpdateTitle(); _project.Refresh(); RefreshSeqTabs(); ApplyPreviewResolution();
		// _dirty is cleared after Changed() and the title is updated again, so a freshly loaded
		// project shows as unmodified.
		Changed(); _dirty = false; UpdateTitle();
		_zoomSync?.Invoke(); SeekTo(Seq.Playhead);
	}

	void OpenDialog()
	{
		if (!ConfirmDiscard()) return;
		var d = new Microsoft.Win32.OpenFileDialog { Filter = "ZalreRio project (*.skyedit)|*.skyedit|All files|*.*" };
		if (d.ShowDialog(this) == true) OpenProject(d.FileName, confirmed: true);
	}

	public void OpenProject(string path, bool confirmed = false)
	{
		if (!confirmed && !ConfirmDiscard()) return;
		try
		{
			// Loading comes first, so if it throws, the current project and players are left
			// untouched.
			var loaded = ProjectIO.Load(path);
			_prog.Pause(); _src.Pause();
			CloseSource();
			P = loaded;
			// The path is kept only for a .skyedit-style extension, Version 2 or later, and a file
			// head that shows version 2. Otherwise ProjectPath stays null and the next Save goes
			// through SaveAs.
			ProjectPath = Path.GetExtension(path).Equals(ProjectIO.Ext, StringComparison.OrdinalIgnoreCase) && loaded.Version >= 2
				&& !IsLegacy(path) ? path : null;
			if (ProjectPath == null) P.Name = Path.GetFileNameWithoutExtension(path) + " (converted)";
			_hist.Clear(); Selection.Clear();
			foreach (var m in P.Media) Prepare(m);
			AfterProjectLoad(); AddRecent(path); HideHome();
			int offline = P.Media.Count(m => m.Missing);
			Status(offline > 0 ? $"Opened — {offline} media file{(offline == 1 ? " is" : "s are")} offline (right-click → Relink)"
				: "Opened " + Path.GetFileName(path));
			if (ProjectPath == null) Status("This project came from an older ZalreRio — it was converted. Save it to keep the new format.");
		}
		catch (Exception ex) { App.Log(ex); SkyDialog.Alert(this, "Couldn't open project", ex.Message); }
	}

	static bool IsLegacy(string path)
	{
		// Only the first 400 characters are read, and both JSON spacing forms are checked. A read
		// error counts as not legacy.
		try { using var r = new StreamReader(path); var head = new char[400]; int n = r.Read(head, 0, 400);
			return !new string(head, 0, n).Contains("\"Version\": 2") && !new string(head, 0, n).Contains("\"Version\":2"); }
		catch { return false; }
	}

	public bool Save()
	{
		// SaveAs sets ProjectPath and calls back into Save, so the write happens in one place.
		if (ProjectPath == null) return SaveAs();
		// The project name follows the file name on each save.
		try { P.Name = Path.GetFileNameWithoutExtension(ProjectPath); ProjectIO.Save(P, ProjectPath); _dirty = false; UpdateTitle();
			// Self-test writes a throwaway path — keep it out of the saved Recent list
			if (!App.SelfTest) AddRecent(ProjectPath);
			Status("Saved " + Path.GetFileName(ProjectPath)); return true; }
		catch (Exception ex) { App.Log(ex); SkyDialog.Alert(this, "Couldn't save", ex.Message); return false; }
	}

	bool SaveAs()
	{
		// The suggested name drops the " (converted)" suffix that OpenProject adds.
		var d = new Microsoft.Win32.SaveFileDialog { Filter = "ZalreRio project (*.skyedit)|*.skyedit",
			FileName = (ProjectPath != null ? Path.GetFileNameWithoutExtension(ProjectPath) : P.Name.Replace(" (converted)", "")) + ProjectIO.Ext,
			DefaultExt = ProjectIO.Ext };
		if (d.ShowDialog(this) != true) return false;
		ProjectPath = d.FileName; return Save();
	}

	bool ConfirmDiscard()
	{
		// No prompt is shown when the project is clean or has no media and no clips.
		if (!_dirty || (!P.Media.Any() && P.Sequences.All(s => !s.AllClips.Any()))) return true;
		// Save's result is passed through, so a failed or cancelled save stops the discard.
		return SkyDialog.AskSave(this, ProjectPath != null ? Path.GetFileName(ProjectPath) : P.Name) switch
		{
			SaveChoice.Save => Save(),
			SaveChoice.DontSave => true,
			_ => false
		};
	}

	void Autosave()
	{
		// Autosave is skipped when the project is clean, there is no active sequence, or no
		// sequence has clips.
		if (!_dirty || Seq == null || !P.Sequences.Any(s => s.AllClips.Any())) return;
		try
		{
			Directory.CreateDirectory(AutosaveDir);
			var name = ProjectPath != null ? Path.GetFileNameWithoutExtension(ProjectPath) : P.Name;
			// Characters invalid in file names are replaced so a project name such as "A/B" still
			// gives a usable autosave file. Each project name maps to one file, which is
			// overwritten each time.
			foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
			ProjectIO.Save(P, Path.Combine(AutosaveDir, name + " autosave.skyedit"));
		}
		catch (Exception ex) { App.Log(ex); }
	}

	static string RecentFile => Path.Combine(App.LogDir, "recent.txt");
	static string AutosaveDir => Path.Combine(App.LogDir, "Autosave");

	static List<string> Recent()
	{
		// Paths that no longer exist are dropped and duplicates are removed ignoring case, keeping
		// at most 12. Any error gives an empty list.
		try { return File.Exists(RecentFile) ? File.ReadAllLines(RecentFile).Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase).Take(12).ToList() : new(); }
		catch { return new(); }
	}

	static void AddRecent(string path)
	{
		// The path moves to the front, replacing any earlier entry, and the list is cut to 12.
		// Write failures are silently ignored.
		try { var list = Recent(); list.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase)); list.Insert(0, path); Directory.CreateDirectory(App.LogDir); File.WriteAllLines(RecentFile, list.Take(12)); }
		catch { }
	}
}
