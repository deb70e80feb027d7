/*
 * Builds a borderless installer window in code that either installs or uninstalls the app,
 * depending on the constructor flag. The layout is a fixed decorative panel on the left and a
 * content host on the right, where whole pages are swapped in with a fade-and-slide animation. The
 * flow runs from the welcome page to the progress page in Start and then to either the done page
 * or the error page. The error page leads back to the welcome page. One InstallOptions instance
 * holds the user's choices across all of these pages and is handed to Installer.Install on a
 * worker thread, and progress is marshalled back to the UI through IProgress. The button, text box
 * and switch styles come from a XAML dictionary parsed once and merged into each window's
 * resources before any control looks up a style by key.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using WinForms = System.Windows.Forms;

namespace SkySetup
{
    /// <summary>Installer / uninstaller window matching the app's dark design.</summary>
    public sealed class SetupWindow : Window
    {
        /// <summary>
        /// The three accent stops feed every gradient built by Grad. The XAML brush keyed G repeats
        /// the same values as hex, so a change to one set must be mirrored in the other.
        /// </summary>
        static readonly Color Accent1 = Color.FromRgb(0x38, 0xBD, 0xF8);
        static readonly Color Accent2 = Color.FromRgb(0x5B, 0x8C, 0xFF);
        static readonly Color Accent3 = Color.FromRgb(0xA4, 0x6B, 0xFF);
        static readonly Brush Bg1 = new SolidColorBrush(Color.FromRgb(17, 19, 24));   // card
        static readonly Brush Bg0 = new SolidColorBrush(Color.FromRgb(10, 11, 15));   // bg
        static readonly Brush Text = new SolidColorBrush(Color.FromRgb(236, 238, 244));
        static readonly Brush Text2 = new SolidColorBrush(Color.FromRgb(163, 170, 187));
        static readonly Brush Text3 = new SolidColorBrush(Color.FromRgb(108, 115, 133));
        static readonly Brush Line2 = new SolidColorBrush(Color.FromRgb(46, 52, 64));

        /// <summary>
        /// Only zero versus non-zero matters here: 0 gives a left-to-right gradient ending at
        /// (1,0), and any other value gives the diagonal ending at (1,1). The number is not used as
        /// a real angle.
        /// </summary>
        static Brush Grad(double angle = 45)
        {
            return new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = angle == 0 ? new Point(1, 0) : new Point(1, 1),
                GradientStops =
                {
                    new GradientStop(Accent1, 0),
                    new GradientStop(Accent2, 0.5),
                    new GradientStop(Accent3, 1),
                },
            };
        }

        /// <summary>
        /// Static cache filled on the first call to Res, so the XAML is parsed only once per
        /// process and the same dictionary is merged into every SetupWindow.
        /// </summary>
        static ResourceDictionary _res;

        /// <summary>
        /// Fixed for the window's lifetime and checked by every page builder to pick texts, buttons
        /// and whether Start validates a folder.
        /// </summary>
        readonly bool _uninstall;
        /// <summary>
        /// True only while Start is running the install or uninstall. The close button and Escape
        /// check it, so the window cannot be closed mid-operation by those routes.
        /// </summary>
        bool _busy;
        /// <summary>
        /// Single host for the current page. SetPage replaces its content rather than stacking
        /// pages.
        /// </summary>
        readonly ContentControl _page = new ContentControl();
        /// <summary>
        /// Shared state for the whole flow: the welcome page's text box and switches write into it,
        /// Start normalizes its Dir, Installer.Install reads it, and ShowDone uses Dir to launch
        /// the installed executable.
        /// </summary>
        readonly InstallOptions _opt = new InstallOptions();

        public SetupWindow(bool uninstall)
        {
            _uninstall = uninstall;
            // Prefers the directory of an existing installation, so an update lands in place;
            // otherwise the installer's default is used.
            _opt.Dir = Installer.InstalledDir() ?? Installer.DefaultDir;
            Title = uninstall ? "Uninstall ZalreRio" : "ZalreRio Setup";
            Width = 820;
            Height = 540;
            WindowStyle = WindowStyle.None;
            // Transparency together with WindowStyle.None lets the rounded card and its drop
            // shadow define the visible shape, with the 24 px card margin leaving room for the
            // shadow.
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
            Foreground = Text;
            UseLayoutRounding = true;
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
            // A missing or unreadable logo resource is ignored, and the window simply keeps the
            // default icon.
            try { Icon = BitmapFrame.Create(new Uri("pack://application:,,,/logo.png")); } catch { }
            // Must run before any Resources[...] lookup below or in the page builders; a missing
            // key returns null, and the controls would render with no custom template.
            Resources.MergedDictionaries.Add(Res());

            var root = new Grid();
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(290) });
            root.ColumnDefinitions.Add(new ColumnDefinition());
            root.Children.Add(BuildBrand());

            var right = new Grid { Background = Bg1 };
            Grid.SetColumn(right, 1);
            root.Children.Add(right);

            _page.Margin = new Thickness(40, 36, 40, 32);
            right.Children.Add(_page);

            var close = new Button
            {
                Style = (Style)Resources["Ghost"],
                Width = 34, Height = 34,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 10, 10, 0),
                Content = new System.Windows.Shapes.Path { Data = Geometry.Parse("M0 0 L10 10 M10 0 L0 10"), Stroke = Text2, StrokeThickness = 1.4 },
            };
            // Ignored while _busy, so the window stays open until the worker task finishes.
            close.Click += (_, __) => { if (!_busy) Close(); };
            right.Children.Add(close);

            var card = new Border
            {
                Margin = new Thickness(24),
                CornerRadius = new CornerRadius(20),
                Background = Bg1,
                BorderBrush = Line2, BorderThickness = new Thickness(1),
                Effect = new DropShadowEffect { BlurRadius = 30, ShadowDepth = 6, Direction = 270, Opacity = 0.5 },
                Child = root,
            };
            // Clipping is set on Loaded because ActualWidth and ActualHeight are zero before
            // layout. The radius of 19 sits just inside the card's 20 radius minus its 1 px
            // border, so the content corners do not poke past it. Resizing is disabled, so the
            // clip computed once stays valid.
            root.Loaded += (_, __) => root.Clip = new RectangleGeometry(new Rect(0, 0, root.ActualWidth, root.ActualHeight), 19, 19);

            Content = card;
            MouseLeftButtonDown += (_, e) =>
            {
                // DragMove throws when the left button is not actually down, so the call is
                // guarded and any failure just skips the drag.
                if (e.ButtonState == MouseButtonState.Pressed) { try { DragMove(); } catch { } }
            };
            KeyDown += (_, e) => { if (e.Key == Key.Escape && !_busy) Close(); };

            // The constructor ends on the welcome page; every later page is reached from button
            // handlers.
            ShowWelcome();
        }

        UIElement BuildBrand()
        {
            // ClipToBounds trims the orbs, whose negative offsets and 360–380 px sizes overflow
            // the 290 px column.
            var brand = new Grid
            {
                Background = new LinearGradientBrush(
                    Color.FromRgb(20, 27, 51), Color.FromRgb(36, 21, 61), 60),
                ClipToBounds = true,
            };
            // soft glowing orbs
            var orbs = new Canvas();
            // Each orb is a radial gradient from the colour at the given opacity to fully
            // transparent. For example, op 0.5 gives alpha (byte)(127.5) = 127 at the centre,
            // fading to 0 at the edge.
            void Orb(double x, double y, double t, Color c, double op)
            {
                var e = new Ellipse { Width = t, Height = t, Fill = new RadialGradientBrush(Color.FromArgb((byte)(op * 255), c.R, c.G, c.B), Color.FromArgb(0, c.R, c.G, c.B)) };
                Canvas.SetLeft(e, x); Canvas.SetTop(e, y); orbs.Children.Add(e);
            }
            Orb(-120, -120, 380, Accent1, 0.5);
            Orb(60, 180, 360, Accent2, 0.45);
            Orb(-60, 320, 380, Accent3, 0.5);
            brand.Children.Add(orbs);

            var stack = new StackPanel { Margin = new Thickness(34, 44, 30, 30) };
            stack.Children.Add(new Image
            {
                Source = new BitmapImage(new Uri("pack://application:,,,/logo.png")),
                Width = 76, Height = 76, HorizontalAlignment = HorizontalAlignment.Left,
                Effect = new DropShadowEffect { BlurRadius = 24, ShadowDepth = 4, Opacity = 0.45 },
            });
            stack.Children.Add(new TextBlock
            {
                Text = "Sky",
                FontSize = 30, FontWeight = FontWeights.SemiBold,
                FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI"),
                Margin = new Thickness(0, 22, 0, 0),
                Foreground = Brushes.White,
            });
            stack.Children.Add(new TextBlock
            {
                Text = "Editing Master",
                FontSize = 30, FontWeight = FontWeights.SemiBold,
                FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI"),
                Margin = new Thickness(0, -6, 0, 0),
                Foreground = Grad(0),
            });
            stack.Children.Add(new TextBlock
            {
                Text = "Video editor  ·  v1.0.0",
                FontSize = 12.5, Foreground = new SolidColorBrush(Color.FromArgb(190, 255, 255, 255)),
                Margin = new Thickness(0, 8, 0, 0),
            });
            brand.Children.Add(stack);

            // Bottom alignment pins the feature list to the foot of the panel while the logo stack
            // stays at the top, both in the same grid cell.
            var feats = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(34, 0, 24, 34),
            };
            string[] f = { "Multi-track timeline, razor & pro trims", "4K / 8K editing and GPU export",
                           "Titles, effects, keyframes, transitions", "Ultra-fast native playback engine" };
            // One row per feature string, each a small gradient dot followed by the text.
            foreach (var item in f)
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 9) };
                row.Children.Add(new Ellipse { Width = 7, Height = 7, Fill = Grad(45), Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center });
                row.Children.Add(new TextBlock { Text = item, FontSize = 12.5, Foreground = new SolidColorBrush(Color.FromArgb(220, 255, 255, 255)) });
                feats.Children.Add(row);
            }
            brand.Children.Add(feats);
            return brand;
        }

        static TextBlock H(string t)
        {
            return new TextBlock
            {
                Text = t, FontSize = 25, FontWeight = FontWeights.SemiBold,
                FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI"),
                Foreground = Text,
            };
        }

        /// <summary>
        /// With no brush given, the text uses Text2; callers pass Text3 for quieter footnotes. The
        /// 8 px top margin spaces consecutive paragraphs.
        /// </summary>
        static TextBlock P(string t, Brush b = null)
        {
            return new TextBlock { Text = t, FontSize = 13, Foreground = b ?? Text2, TextWrapping = TextWrapping.Wrap, LineHeight = 20, Margin = new Thickness(0, 8, 0, 0) };
        }

        CheckBox Toggle(string text, bool value, Action<bool> set)
        {
            var c = new CheckBox { Content = text, IsChecked = value, Style = (Style)Resources["Switch"], Margin = new Thickness(0, 0, 0, 12) };
            // Only user clicks write back through the setter, and an indeterminate or null state
            // is stored as false. The initial value comes from the caller, normally the current
            // _opt field, so a rebuilt page shows the earlier choices.
            c.Click += (_, __) => set(c.IsChecked == true);
            return c;
        }

        Button Primary(string text, Action a, bool danger = false)
        {
            var b = new Button { Content = text };
            // danger swaps in the red Danger style, which inherits the Primary setters but
            // replaces the template.
            b.Style = (Style)Resources[danger ? "Danger" : "Primary"];
            b.MinWidth = 140;
            b.Click += (_, __) => a();
            return b;
        }

        // ---------- pages ----------

        void ShowWelcome()
        {
            // The actions bar must be added and docked to the bottom before the content, because
            // LastChildFill gives the remaining space to the last child added.
            var panel = new DockPanel { LastChildFill = true };
            // LastChildFill is off so buttons docked right keep their natural width. They are laid
            // out in insertion order from the right edge, so the first one added sits rightmost.
            var actions = new DockPanel { LastChildFill = false };
            DockPanel.SetDock(actions, Dock.Bottom);
            panel.Children.Add(actions);

            var content = new StackPanel();
            panel.Children.Add(content);

            if (_uninstall)
            {
                content.Children.Add(H("Uninstall ZalreRio"));
                content.Children.Add(P("This removes the app, its shortcuts and file associations from this PC."));
                content.Children.Add(P("Your videos and .skyedit projects are never touched.", Text3));
                // In uninstall mode there is no folder or option UI, because Installer.Uninstall
                // is called without _opt.
                var go = Primary("Uninstall", Start, danger: true);
                DockPanel.SetDock(go, Dock.Right);
                actions.Children.Add(go);
                var cancel = new Button { Content = "Cancel", Style = (Style)Resources["Secondary"], Margin = new Thickness(0, 0, 10, 0) };
                cancel.Click += (_, __) => Close();
                DockPanel.SetDock(cancel, Dock.Right);
                actions.Children.Add(cancel);
            }
            else
            {
                // The same InstalledDir check the constructor uses decides between the update and
                // fresh-install wording and the button label.
                bool update = Installer.InstalledDir() != null;
                content.Children.Add(H(update ? "Update ZalreRio" : "Install ZalreRio"));
                content.Children.Add(P(update
                    ? "A previous version was found — it will be updated in place. Your settings are kept."
                    : "Everything you need to edit video like a pro. Installs just for you — no admin rights needed."));

                content.Children.Add(new TextBlock
                {
                    Text = "INSTALL LOCATION",
                    FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = Text3,
                    Margin = new Thickness(0, 26, 0, 8),
                });
                var pathRow = new DockPanel();
                var browse = new Button { Content = "Browse…", Style = (Style)Resources["Secondary"], Margin = new Thickness(10, 0, 0, 0) };
                DockPanel.SetDock(browse, Dock.Right);
                var tb = new TextBox { Text = _opt.Dir, Style = (Style)Resources["Input"] };
                // Every keystroke is copied into _opt.Dir unvalidated. Trimming and conversion to
                // a full path happen only when Start runs.
                tb.TextChanged += (_, __) => _opt.Dir = tb.Text;
                browse.Click += (_, __) =>
                {
                    // The dialog opens at the current folder if it exists, otherwise at local
                    // application data. The app's folder name is appended to the chosen path
                    // unless the path already ends with it, compared case-insensitively. For
                    // example, picking D:\Apps yields D:\Apps plus that folder name. Setting
                    // tb.Text also updates _opt.Dir through TextChanged.
                    using (var dlg = new WinForms.FolderBrowserDialog
                    {
                        Description = "Choose where to install ZalreRio",
                        SelectedPath = Directory.Exists(_opt.Dir) ? _opt.Dir : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    })
                        if (dlg.ShowDialog() == WinForms.DialogResult.OK)
                            tb.Text = dlg.SelectedPath.EndsWith("ZalreRio", StringComparison.OrdinalIgnoreCase)
                                ? dlg.SelectedPath : System.IO.Path.Combine(dlg.SelectedPath, "ZalreRio");
                };
                // browse is added before tb so it takes the right dock first, and the text box, as
                // last child, fills the rest of the row.
                pathRow.Children.Add(browse);
                pathRow.Children.Add(tb);
                content.Children.Add(pathRow);

                content.Children.Add(new Border { Height = 24 });
                content.Children.Add(Toggle("Create a desktop shortcut", _opt.DesktopShortcut, v => _opt.DesktopShortcut = v));
                content.Children.Add(Toggle("Add to the Start menu", _opt.StartMenuShortcut, v => _opt.StartMenuShortcut = v));
                content.Children.Add(Toggle("Open .skyedit projects with ZalreRio", _opt.AssociateProject, v => _opt.AssociateProject = v));
                content.Children.Add(Toggle("Add “Edit with ZalreRio” to videos", _opt.OpenWithVideos, v => _opt.OpenWithVideos = v));

                // size hint
                long size = 0;
                // The size comes from the embedded payload stream's length. A missing resource or
                // any exception leaves it at 0, so the hint then shows 0 MB.
                try { using (var s = typeof(SetupWindow).Assembly.GetManifestResourceStream("payload.zip")) size = s != null ? s.Length : 0; }
                catch { }
                // Bytes are divided by 1048576 and rounded by the {0:0} format. For example,
                // 52,428,800 bytes shows as 50 MB.
                var hint = new TextBlock { Text = string.Format("Download size {0:0} MB  ·  Windows 10 / 11 (64-bit)", size / 1048576.0), Foreground = Text3, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
                DockPanel.SetDock(hint, Dock.Left);
                actions.Children.Add(hint);
                var go = Primary(update ? "Update" : "Install", Start);
                DockPanel.SetDock(go, Dock.Right);
                actions.Children.Add(go);
            }

            SetPage(panel);
        }

        /// <summary>
        /// Every page change goes through here. The new element starts transparent and 14 px to the
        /// right, fades to full opacity over 260 ms, and slides to 0 over 320 ms with ease-out. The
        /// animations only set target values, so they start from those initial values.
        /// </summary>
        void SetPage(UIElement e)
        {
            _page.Content = e;
            e.Opacity = 0;
            var t = new TranslateTransform(14, 0);
            e.RenderTransform = t;
            e.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(260)));
            t.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(320)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        }

        /// <summary>
        /// Called from the welcome page's button. In install mode, Dir is first trimmed and turned
        /// into a full path; an invalid path shows a message and returns before _busy is set,
        /// leaving the welcome page in place. The work then runs on a thread-pool task, and the
        /// method resumes on the UI thread to show the result page.
        /// </summary>
        async void Start()
        {
            if (!_uninstall)
            {
                // The normalized path is written back to _opt.Dir, so Installer.Install, the
                // launch in ShowDone and a rebuilt welcome page all see the same absolute folder.
                try { _opt.Dir = System.IO.Path.GetFullPath(_opt.Dir.Trim()); }
                catch { MessageBox.Show(this, "Please choose a valid install folder.", Title); return; }
            }
            _busy = true;

            // progress page
            var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            panel.Children.Add(H(_uninstall ? "Uninstalling…" : "Installing…"));
            var status = P("Preparing…");
            panel.Children.Add(status);
            // The track and the fill share a grid cell and the same 30 px top margin, so the
            // left-aligned fill is drawn over the track and grows from its left edge.
            var track = new Border { Height = 8, CornerRadius = new CornerRadius(4), Background = new SolidColorBrush(Color.FromRgb(38, 43, 54)), Margin = new Thickness(0, 30, 0, 0) };
            var fill = new Border { Height = 8, CornerRadius = new CornerRadius(4), Background = Grad(0), HorizontalAlignment = HorizontalAlignment.Left, Width = 0 };
            var bar = new Grid();
            bar.Children.Add(track);
            bar.Children.Add(fill);
            fill.Margin = new Thickness(0, 30, 0, 0);
            panel.Children.Add(bar);
            var pct = new TextBlock { Text = "0%", Foreground = Text3, FontSize = 12, Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
            panel.Children.Add(pct);
            SetPage(panel);

            // Progress<T> is constructed here on the UI thread, so each Report from the worker is
            // posted back to it, and the handler can touch the controls. p is treated as a
            // fraction of the track width. For example, p 0.456 on a 400 px track animates the
            // fill to 182.4 px over 180 ms and shows "45%", because the cast truncates.
            IProgress<(double p, string m)> ip = new Progress<(double p, string m)>(v =>
            {
                status.Text = v.m;
                // Math.Max keeps a negative fraction from producing a negative width, which WPF
                // would reject.
                double w = Math.Max(0, track.ActualWidth * v.p);
                fill.BeginAnimation(FrameworkElement.WidthProperty, new DoubleAnimation(w, TimeSpan.FromMilliseconds(180)));
                pct.Text = string.Format("{0}%", (int)(v.p * 100));
            });

            // Written inside the task and read only after the await completes, so the exception is
            // carried back to the UI thread instead of being thrown on the worker.
            Exception error = null;
            await Task.Run(() =>
            {
                try
                {
                    // Both installer calls take a callback of fraction and message, adapted here
                    // into a tuple for ip.Report.
                    if (_uninstall) Installer.Uninstall((p, m) => ip.Report((p, m)));
                    else Installer.Install(_opt, (p, m) => ip.Report((p, m)));
                }
                catch (Exception ex) { error = ex; }
            });

            // The 350 ms pause outlasts the 180 ms bar animation, so the last progress state is
            // visible before the page is replaced.
            await Task.Delay(350);
            // Cleared before the result page is shown, so closing works again on both the error
            // and the done page.
            _busy = false;
            if (error != null) ShowError(error);
            else ShowDone();
        }

        /// <summary>
        /// Shows the exception message as is. Try again rebuilds the welcome page from the current
        /// _opt, keeping the folder and switch choices.
        /// </summary>
        void ShowError(Exception ex)
        {
            var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            panel.Children.Add(H("Something went wrong"));
            panel.Children.Add(P(ex.Message));
            panel.Children.Add(P("Close ZalreRio if it's open, then try again.", Text3));
            var again = Primary("Try again", ShowWelcome);
            again.HorizontalAlignment = HorizontalAlignment.Left;
            again.Margin = new Thickness(0, 26, 0, 0);
            panel.Children.Add(again);
            SetPage(panel);
        }

        void ShowDone()
        {
            var panel = new DockPanel();
            var actions = new DockPanel { LastChildFill = false };
            DockPanel.SetDock(actions, Dock.Bottom);
            panel.Children.Add(actions);

            var content = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            panel.Children.Add(content);

            // success badge
            var badge = new Grid { Width = 74, Height = 74, HorizontalAlignment = HorizontalAlignment.Left };
            // Called with the default argument, so the fill is the diagonal gradient.
            badge.Children.Add(new Ellipse { Fill = Grad() });
            badge.Children.Add(new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M0 9 L8 17 L24 0"), Stroke = Brushes.White, StrokeThickness = 4,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 4, 0, 0),
            });
            // Scaling about the centre makes the badge grow in place from 60 % to full size.
            // BackEase with amplitude 0.5 overshoots slightly before settling.
            badge.RenderTransformOrigin = new Point(.5, .5);
            var s = new ScaleTransform(.6, .6);
            badge.RenderTransform = s;
            var grow = new DoubleAnimation(1, TimeSpan.FromMilliseconds(420)) { EasingFunction = new BackEase { Amplitude = .5, EasingMode = EasingMode.EaseOut } };
            // The same animation instance drives both axes, so they stay in step.
            s.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
            s.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
            content.Children.Add(badge);

            var hd = H(_uninstall ? "Uninstalled" : "You're all set!");
            hd.Margin = new Thickness(0, 22, 0, 0);
            content.Children.Add(hd);
            content.Children.Add(P(_uninstall
                ? "ZalreRio has been removed from this PC. Thanks for creating with us."
                : "ZalreRio is installed. Find it on your desktop and in the Start menu."));

            // Stays null in uninstall mode, and the Finish handler's null check then skips any
            // launch.
            CheckBox launch = null;
            if (!_uninstall)
            {
                launch = new CheckBox { Content = "Launch ZalreRio", IsChecked = true, Style = (Style)Resources["Switch"], Margin = new Thickness(0, 24, 0, 0) };
                content.Children.Add(launch);
            }
            var done = Primary(_uninstall ? "Close" : "Finish", () =>
            {
                // The executable path is built from the normalized _opt.Dir, and the working
                // directory is set to that folder. Any failure to start is swallowed, and the
                // window closes either way.
                if (launch != null && launch.IsChecked == true)
                {
                    try { Process.Start(new ProcessStartInfo(System.IO.Path.Combine(_opt.Dir, "ZalreRio.exe")) { UseShellExecute = true, WorkingDirectory = _opt.Dir }); }
                    catch { }
                }
                Close();
            });
            DockPanel.SetDock(done, Dock.Right);
            actions.Children.Add(done);
            SetPage(panel);
        }

        /// <summary>
        /// Returns the cached dictionary after the first parse. Keys provided: G, Primary, Danger,
        /// Secondary, Ghost, Input and Switch. The lookups elsewhere use these names, so renaming a
        /// key here breaks them silently.
        /// </summary>
        static ResourceDictionary Res()
        {
            if (_res != null) return _res;
            // The brush keyed G is declared first because the StaticResource references in Primary
            // and Switch resolve in document order. Primary and Danger brighten through a white
            // overlay named h whose opacity rises on hover, and Primary also on press. Input keeps
            // a ScrollViewer named PART_ContentHost, which TextBox needs to display and edit its
            // text. In Switch, IsChecked moves the knob to the right, fills the track with G and
            // brightens the label.
            _res = (ResourceDictionary)XamlReader.Parse(@"
<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>
  <LinearGradientBrush x:Key='G' StartPoint='0,0' EndPoint='1,1'>
    <GradientStop Color='#38BDF8' Offset='0'/><GradientStop Color='#5B8CFF' Offset='0.5'/><GradientStop Color='#A46BFF' Offset='1'/>
  </LinearGradientBrush>
  <Style x:Key='Primary' TargetType='Button'>
    <Setter Property='Foreground' Value='White'/><Setter Property='FontWeight' Value='SemiBold'/><Setter Property='FontSize' Value='13.5'/>
    <Setter Property='Cursor' Value='Hand'/><Setter Property='FocusVisualStyle' Value='{x:Null}'/>
    <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Button'>
      <Grid><Border CornerRadius='11' Background='{StaticResource G}'/><Border x:Name='h' CornerRadius='11' Background='White' Opacity='0'/>
      <ContentPresenter Margin='22,11' HorizontalAlignment='Center' VerticalAlignment='Center'/></Grid>
      <ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='h' Property='Opacity' Value='0.12'/></Trigger>
      <Trigger Property='IsPressed' Value='True'><Setter TargetName='h' Property='Opacity' Value='0.22'/></Trigger></ControlTemplate.Triggers>
    </ControlTemplate></Setter.Value></Setter>
  </Style>
  <Style x:Key='Danger' TargetType='Button' BasedOn='{StaticResource Primary}'>
    <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Button'>
      <Grid><Border CornerRadius='11' Background='#E5484D'/><Border x:Name='h' CornerRadius='11' Background='White' Opacity='0'/>
      <ContentPresenter Margin='22,11' HorizontalAlignment='Center' VerticalAlignment='Center'/></Grid>
      <ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='h' Property='Opacity' Value='0.12'/></Trigger></ControlTemplate.Triggers>
    </ControlTemplate></Setter.Value></Setter>
  </Style>
  <Style x:Key='Secondary' TargetType='Button'>
    <Setter Property='Foreground' Value='#ECEEF4'/><Setter Property='FontSize' Value='13'/><Setter Property='Cursor' Value='Hand'/><Setter Property='FocusVisualStyle' Value='{x:Null}'/>
    <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Button'>
      <Border x:Name='b' CornerRadius='10' Background='#1E222B' BorderBrush='#2E3440' BorderThickness='1' Padding='16,9'><ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border>
      <ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='b' Property='Background' Value='#262B36'/></Trigger></ControlTemplate.Triggers>
    </ControlTemplate></Setter.Value></Setter>
  </Style>
  <Style x:Key='Ghost' TargetType='Button'>
    <Setter Property='Cursor' Value='Hand'/><Setter Property='FocusVisualStyle' Value='{x:Null}'/>
    <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Button'>
      <Border x:Name='b' CornerRadius='9' Background='Transparent'><ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border>
      <ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='b' Property='Background' Value='#18FFFFFF'/></Trigger></ControlTemplate.Triggers>
    </ControlTemplate></Setter.Value></Setter>
  </Style>
  <Style x:Key='Input' TargetType='TextBox'>
    <Setter Property='Foreground' Value='#ECEEF4'/><Setter Property='CaretBrush' Value='#ECEEF4'/><Setter Property='FontSize' Value='13'/><Setter Property='VerticalContentAlignment' Value='Center'/>
    <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='TextBox'>
      <Border x:Name='b' CornerRadius='10' Background='#0A0B0F' BorderBrush='#2E3440' BorderThickness='1' Padding='12,9'>
        <ScrollViewer x:Name='PART_ContentHost' Focusable='False' HorizontalScrollBarVisibility='Hidden' VerticalScrollBarVisibility='Hidden'/></Border>
      <ControlTemplate.Triggers><Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='b' Property='BorderBrush' Value='#5B8CFF'/></Trigger></ControlTemplate.Triggers>
    </ControlTemplate></Setter.Value></Setter>
  </Style>
  <Style x:Key='Switch' TargetType='CheckBox'>
    <Setter Property='Foreground' Value='#A3AABB'/><Setter Property='FontSize' Value='13'/><Setter Property='Cursor' Value='Hand'/><Setter Property='FocusVisualStyle' Value='{x:Null}'/>
    <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='CheckBox'>
      <StackPanel Orientation='Horizontal' Background='Transparent'>
        <Border x:Name='t' Width='36' Height='20' CornerRadius='10' Background='#262B36' VerticalAlignment='Center'>
          <Ellipse x:Name='k' Width='14' Height='14' Fill='#A3AABB' HorizontalAlignment='Left' Margin='3,0'/></Border>
        <ContentPresenter Margin='12,0,0,0' VerticalAlignment='Center'/></StackPanel>
      <ControlTemplate.Triggers>
        <Trigger Property='IsChecked' Value='True'><Setter TargetName='t' Property='Background' Value='{StaticResource G}'/><Setter TargetName='k' Property='HorizontalAlignment' Value='Right'/><Setter TargetName='k' Property='Fill' Value='White'/><Setter Property='Foreground' Value='#ECEEF4'/></Trigger>
      </ControlTemplate.Triggers>
    </ControlTemplate></Setter.Value></Setter>
  </Style>
</ResourceDictionary>");
            return _res;
        }
    }
}
