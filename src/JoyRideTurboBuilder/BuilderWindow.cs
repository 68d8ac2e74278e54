/*
 * Holds the state shared by all of the builder window's pages and runs its startup. It sets up the
 * window and wires events, then runs a fixed sequence: workspace path detection, control defaults
 * and saved settings, menu bitmap loading, layout construction, first menu selection and
 * controller polling. Command-line switches then adjust the page, window size, input mode and
 * controls tab, or schedule a PNG capture of the rendered window that closes it afterwards. The
 * layout sits under one ScaleTransform, so a 1280 × 720 design grows and shrinks with the window,
 * over either a backdrop bitmap or a drawn canyon scene. Asset lookup falls back from disk folders
 * to embedded resources.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.IO.Path;

namespace JoyRideTurboBuilder {
    public partial class BuilderWindow : Window {
        /// <summary>
        /// The menu panel builder fills this in row order, so an index here is a menu row index.
        /// </summary>
        private readonly List<MenuItemEntry> _menuItems = new List<MenuItemEntry>();
        /// <summary>
        /// The selected row's index into _menuItems; the row hover handlers compare against it.
        /// </summary>
        private int _selectedIndex = 0;
        /// <summary>
        /// Page elements keyed by the menu page key. BuildLayout creates them all up front.
        /// </summary>
        private readonly Dictionary<string, FrameworkElement> _pages = new Dictionary<string, FrameworkElement>();
        private ContentControl _pageHost;

        /// <summary>
        /// An empty string means not found. _dumpKind starts as "None" and is set from
        /// InspectDumpHeader when a dump is detected.
        /// </summary>
        private string _dumpPath = "";
        private string _dumpKind = "None";
        private string _portRoot = "";
        private string _sdkRoot = "";
        private string _assetsDir = "";
        private string _outputExe = "";
        /// <summary>
        /// Each bitmap stays null when neither a file nor an embedded resource was found. The
        /// drawing code checks for null to choose a drawn fallback.
        /// </summary>
        private BitmapImage _imgBackdrop, _imgRibbon, _imgBtnA, _imgBtnB, _imgSonaBadge;

        // --- Avatar ---
        private string _avatarGamertag = "";
        private TextBox _avatarGamertagBox;
        private string _playerName = "";
        private TextBox _playerNameBox;
        private TextBlock _avatarStatusText;
        private Image _avatarPreviewImage;
        private WriteableBitmap _avatarPreviewBitmap;
        private TextBlock _avatarPreviewOverlayText;
        private Border _avatarPreviewStage;
        private SonaPreviewEngine _sonaPreview;
        private byte[] _avatarPreviewManifest;

        // Preview camera / playback state.
        private float _avatarPreviewTurn = 14.0f;
        private float _avatarPreviewPitch = 4.0f;
        private float _avatarPreviewZoom = 1.0f;
        private int   _avatarPreviewPreset = 0;
        private string _avatarPreviewClip = "GenericWave";
        private float _avatarPreviewTime = 1.15f;
        private bool  _avatarPreviewAutoSpin = false;
        private bool  _avatarPreviewDragging = false;
        private Point _avatarPreviewDragLast;
        private DispatcherTimer _avatarSpinTimer;
        private Button _avatarPresetBtn, _avatarPoseBtn, _avatarSpinBtn;

        // --- Graphics ---
        private string _targetFps = "120.0";
        private string _resScale = "2";
        private string _gpuBackend = "d3d12";
        private string _fxaaMode = "fxaa";
        private bool _keepMsaa = false;
        private TextBlock _gfxStatusText;

        private bool _isBuilding = false;
        private CancellationTokenSource _buildCts;

        // --- Controls ---
        private readonly Dictionary<string, string> _keyBinds = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _padBinds = new Dictionary<string, string>();
        private bool _padVibration = true;
        private string _padDeadzone = "0.05", _padDriver = "sdl3";
        private string _modelDataDir = "";
        private TextBlock _modelDataDirText;
        private bool _controlsShowPadTab = false;
        private string _capturingKeySetting;
        private int _capturingKeySlot;
        private string _capturingPadAction;
        private TextBlock _controlsStatusText;
        private UIElement _controlsKbPanel, _controlsPadPanel;
        private Border _controlsKbTabBtn, _controlsPadTabBtn;
        private readonly Dictionary<string, Border[]> _kbBindPills = new Dictionary<string, Border[]>();
        private readonly Dictionary<string, Border> _padBindPills = new Dictionary<string, Border>();
        private StackPanel _padTuningHost;
        private bool _controllerActive = false;
        private Point _lastMousePos = new Point(-1, -1);
        private StackPanel _footerControllerPrompts, _footerMousePrompts;
        private DispatcherTimer _xinputTimer;
        private ushort _prevPadButtons = 0;
        private int _prevStickDir = 0;
        private DateTime _lastPadNavTime = DateTime.MinValue;

        /// <summary>
        /// Both bind the same XInputGetState export from two DLL versions. A missing DLL only shows
        /// up as a DllNotFoundException when that method is first called, so either can serve when
        /// the other is absent.
        /// </summary>
        [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState")]
        private static extern uint XInputGetState14(uint dwUserIndex, out XINPUT_STATE pState);
        [DllImport("xinput1_3.dll", EntryPoint = "XInputGetState")]
        private static extern uint XInputGetState13(uint dwUserIndex, out XINPUT_STATE pState);

        private TextBlock _dumpTitleText, _dumpDetailText;
        private Border _dumpDropZone, _dumpBadge;
        private TextBlock _dumpBadgeText;
        private Border _progressFill;
        private ColumnDefinition _progressFillCol, _progressRestCol;
        private Grid _scaledRoot;
        private ScaleTransform _uiScale;
        private TextBlock _progressLabel, _progressPctText;
        private readonly List<Border> _stepDots = new List<Border>();
        private readonly List<TextBlock> _stepLabels = new List<TextBlock>();
        private TextBox _logBox;
        private Button _buildActionBtn, _launchQuickBtn;
        private TextBlock _footerStatus;
        private TextBlock _launchStatusText;
        private Button _launchBigBtn;
        private StackPanel _toolchainList;

        /// <summary>
        /// Parses "#RRGGBB" or "#AARRGGBB" through ColorConverter; a malformed string throws. B
        /// wraps the colour in a new, unfrozen SolidColorBrush on every call.
        /// </summary>
        private static Color C(string hex) => (Color)ColorConverter.ConvertFromString(hex);
        private static SolidColorBrush B(string hex) => new SolidColorBrush(C(hex));
        /// <summary>
        /// Both menu fills return a fresh vertical gradient on each call, so no two label paths
        /// share a brush instance. The unselected fill is dark and the selected one near-white.
        /// </summary>
        private static Brush CreateMenuUnselectedFill() => new LinearGradientBrush {
            StartPoint = new Point(0, 0), EndPoint = new Point(0, 1),
            GradientStops = new GradientStopCollection {
                new GradientStop(C("#14110E"), 0.00), new GradientStop(C("#221E1A"), 0.45), new GradientStop(C("#2B2621"), 1.00)
            }
        };
        private static Brush CreateMenuSelectedFill() => new LinearGradientBrush {
            StartPoint = new Point(0, 0), EndPoint = new Point(0, 1),
            GradientStops = new GradientStopCollection {
                new GradientStop(C("#FFFFFF"), 0.00), new GradientStop(C("#FFFFFF"), 0.62), new GradientStop(C("#FFF3D6"), 1.00)
            }
        };

        /// <summary>
        /// The design size is 1280 × 720 with a 1024 × 576 minimum; both are 16:9, like the
        /// reference size UpdateUiScale divides by.
        /// </summary>
        public BuilderWindow(string[] args) {
            Title = "Joy Ride Turbo: Recompiled - PC Builder";
            Width = 1280; Height = 720;
            MinWidth = 1024; MinHeight = 576;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = B("#090909");
            AllowDrop = true;
            DragOver += OnWindowDragOver;
            Drop += OnWindowDrop;
            PreviewKeyDown += OnWindowKeyDown;
            PreviewMouseMove += OnWindowMouseMove;
            PreviewMouseDown += OnWindowMouseDown;
            SizeChanged += OnWindowSizeChanged;
            Closed += OnWindowClosed;

            // Startup order matters. DetectWorkspacePaths sets _portRoot, which LoadMenuAssets
            // searches, and the bitmaps must exist before BuildLayout picks image or drawn art.
            // _menuItems is filled inside BuildLayout, so SelectMenu(0) comes after it, and the
            // switches are read last so they can select pages and tabs that already exist.
            DetectWorkspacePaths();
            InitDefaultControls();
            LoadControlsConfig();
            LoadMenuAssets();
            BuildLayout();
            SelectMenu(0);
            StartControllerPolling();

            string shotPath = null;
            // Switches are read in order, so a later one overrides an earlier one, and a null args
            // array is treated as empty. "--page=3" selects row 3 only when 0 ≤ 3 <
            // _menuItems.Count. "--size=1600x900" sets 1600 × 900; the value is lowercased first,
            // so "1600X900" works too. Unparsable values are ignored.
            foreach (string arg in args ?? new string[0]) {
                if (arg.StartsWith("--page=", StringComparison.OrdinalIgnoreCase)) {
                    if (int.TryParse(arg.Substring(7), out int idx) && idx >= 0 && idx < _menuItems.Count) { SelectMenu(idx); }
                }
                else if (arg.StartsWith("--size=", StringComparison.OrdinalIgnoreCase)) {
                    string[] parts = arg.Substring(7).ToLowerInvariant().Split('x');
                    if (parts.Length == 2 && int.TryParse(parts[0], out int sw) && int.TryParse(parts[1], out int sh)) { Width = sw; Height = sh; }
                } else if (arg.Equals("--controller", StringComparison.OrdinalIgnoreCase)) { SetInputMode(true); }
                else if (arg.Equals("--controls-tab=pad", StringComparison.OrdinalIgnoreCase)) { SwitchControlsTab(true); }
                else if (arg.StartsWith("--screenshot=", StringComparison.OrdinalIgnoreCase)) { shotPath = arg.Substring(13); }
            }

            // The delay is read in a second pass, so "--delay=" can appear before or after
            // "--screenshot=". A value that fails to parse leaves shotDelayMs at 0, because
            // TryParse writes 0 on failure.
            if (!string.IsNullOrEmpty(shotPath)) {
                int shotDelayMs = 0;
                foreach (string arg in args ?? new string[0]) {
                    if (arg.StartsWith("--delay=", StringComparison.OrdinalIgnoreCase)) {
                        int.TryParse(arg.Substring(8), out shotDelayMs);
                    }
                }

                // ContentRendered fires after the first frame is drawn. The capture then runs
                // after the requested delay or, with no delay, once the dispatcher reaches
                // ApplicationIdle.
                ContentRendered += delegate {
                    Action captureNow = () => {
                        // The finally block closes the window whether or not rendering or saving
                        // succeeds.
                        try {
                            if (Content is FrameworkElement root) {
                                // Renders at 96 DPI, one pixel per layout unit, at the root's
                                // rounded actual size with a 1-pixel minimum. The target folder is
                                // created when the path includes one.
                                int pw = Math.Max(1, (int)Math.Round(root.ActualWidth));
                                int ph = Math.Max(1, (int)Math.Round(root.ActualHeight));
                                var rtb = new RenderTargetBitmap(pw, ph, 96, 96, PixelFormats.Pbgra32);
                                rtb.Render(root);
                                var enc = new PngBitmapEncoder();
                                enc.Frames.Add(BitmapFrame.Create(rtb));
                                string shotDir = Path.GetDirectoryName(shotPath);
                                if (!string.IsNullOrEmpty(shotDir)) Directory.CreateDirectory(shotDir);
                                using (var fs = File.Create(shotPath)) enc.Save(fs);
                            }
                        } finally { Close(); }
                    };
                    if (shotDelayMs > 0) {
                        var dt = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(shotDelayMs) };
                        // Stopping the timer first makes it fire only once.
                        dt.Tick += delegate { dt.Stop(); captureNow(); };
                        dt.Start();
                    } else {
                        Dispatcher.BeginInvoke(captureNow, DispatcherPriority.ApplicationIdle);
                    }
                };
            }
        }

        /// <summary>
        /// Resolves paths next to the running executable. The port root is the first of the base
        /// folder, its parent or its grandparent that holds joy_ride_turbo_manifest.toml, and
        /// otherwise the base folder itself. The SDK is the first candidate with bin/rexglue.exe,
        /// and the built exe is recorded only if present. The dump is extracted/default.xex under
        /// the port root or its parent, and anything not found stays an empty string.
        /// </summary>
        private void DetectWorkspacePaths() {
            string b = AppDomain.CurrentDomain.BaseDirectory;
            string[] cands = { b, Path.GetFullPath(Path.Combine(b, "..")), Path.GetFullPath(Path.Combine(b, "..", "..")) };
            foreach (string root in cands) {
                if (File.Exists(Path.Combine(root, "joy_ride_turbo_manifest.toml"))) { _portRoot = root; break; }
            }
            if (string.IsNullOrEmpty(_portRoot)) _portRoot = b;
            // Directory.GetParent returns null at a drive root; in that case the port root is used
            // as the parent too.
            string parent = Directory.GetParent(_portRoot)?.FullName ?? _portRoot;
            string[] sdkCands = { Path.Combine(_portRoot, "rexglue-sdk", "win-amd64"), Path.Combine(parent, "tools", "rexglue-sdk", "win-amd64"), Path.Combine(b, "rexglue-sdk", "win-amd64") };
            foreach(string sdk in sdkCands) if(File.Exists(Path.Combine(sdk, "bin", "rexglue.exe"))) { _sdkRoot = sdk; break; }

            string outExe = Path.Combine(_portRoot, "out", "build", "win-amd64", "Release", "joy_ride_turbo.exe");
            if (File.Exists(outExe)) _outputExe = outExe;

            string[] dumpCands = { Path.Combine(_portRoot, "extracted", "default.xex"), Path.Combine(parent, "extracted", "default.xex") };
            foreach(string p in dumpCands) if(File.Exists(p)) { _dumpPath = p; _dumpKind = InspectDumpHeader(p); break; }
        }

        /// <summary>
        /// Picks the assets folder by the presence of menu_backdrop.png, checking beside the
        /// executable first and then builder/assets in the port root. Each of the four menu images
        /// falls back on its own to the embedded resource of the same name, so a folder missing one
        /// file still gets the rest from disk. The 360sona badge takes the first of three file
        /// paths that loads, skipping the empty one when no assets folder was found, and then the
        /// embedded copy.
        /// </summary>
        private void LoadMenuAssets() {
            string[] cands = { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets"), Path.Combine(_portRoot, "builder", "assets") };
            foreach(string c in cands) if(File.Exists(Path.Combine(c, "menu_backdrop.png"))) { _assetsDir = c; break; }
            if (!string.IsNullOrEmpty(_assetsDir)) {
                _imgBackdrop = LoadBitmap(Path.Combine(_assetsDir, "menu_backdrop.png"));
                _imgRibbon = LoadBitmap(Path.Combine(_assetsDir, "ribbon_active.png"));
                _imgBtnA = LoadBitmap(Path.Combine(_assetsDir, "btn_a.png"));
                _imgBtnB = LoadBitmap(Path.Combine(_assetsDir, "btn_b.png"));
            }

            if (_imgBackdrop == null) _imgBackdrop = LoadEmbeddedBitmap("menu_backdrop.png");
            if (_imgRibbon == null) _imgRibbon = LoadEmbeddedBitmap("ribbon_active.png");
            if (_imgBtnA == null) _imgBtnA = LoadEmbeddedBitmap("btn_a.png");
            if (_imgBtnB == null) _imgBtnB = LoadEmbeddedBitmap("btn_b.png");

            var sonaSources = new[] {
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "powered_by_360sona.png"),
                string.IsNullOrEmpty(_assetsDir) ? "" : Path.Combine(_assetsDir, "powered_by_360sona.png"),
                Path.Combine(_portRoot, "builder", "powered_by_360sona.png")
            };
            foreach (string c in sonaSources) {
                if (!string.IsNullOrEmpty(c)) { _imgSonaBadge = LoadBitmap(c); if (_imgSonaBadge != null) break; }
            }
            if (_imgSonaBadge == null) _imgSonaBadge = LoadEmbeddedBitmap("powered_by_360sona.png");
        }

        /// <summary>
        /// Looks up the name exactly as given among the assembly's manifest resources and returns
        /// null when it is absent or on any failure. OnLoad caching decodes the whole stream during
        /// EndInit, which lets the using block dispose the stream. Freeze makes the image read-only
        /// and usable across threads.
        /// </summary>
        private static BitmapImage LoadEmbeddedBitmap(string resourceName) {
            try {
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                using (var s = asm.GetManifestResourceStream(resourceName)) {
                    if (s == null) return null;
                    var bi = new BitmapImage();
                    bi.BeginInit(); bi.CacheOption = BitmapCacheOption.OnLoad; bi.StreamSource = s; bi.EndInit(); bi.Freeze();
                    return bi;
                }
            } catch { return null; }
        }

        /// <summary>
        /// Loads from an absolute file URI with OnLoad caching, so the file is read at once rather
        /// than held open. A relative path makes the Uri constructor throw; like a decode error,
        /// this is caught and yields null.
        /// </summary>
        private static BitmapImage LoadBitmap(string path) {
            if (!File.Exists(path)) return null;
            try { var bi = new BitmapImage(); bi.BeginInit(); bi.CacheOption = BitmapCacheOption.OnLoad; bi.UriSource = new Uri(path, UriKind.Absolute); bi.EndInit(); bi.Freeze(); return bi; }
            catch { return null; }
        }

        /// <summary>
        /// Scales the 1280 × 720 design to fit the available space, clamped to 0.6–4.0. It prefers
        /// the root content's size once that exceeds 100 × 100, and otherwise uses the window's
        /// size. A 1920 × 1080 area gives 1.5, 2560 × 1080 gives min(2, 1.5) = 1.5, and 700 × 400
        /// gives 0.547, which is raised to 0.6. It does nothing until BuildLayout has created the
        /// transform, or while the window is under 100 units.
        /// </summary>
        private void UpdateUiScale() {
            if (_uiScale == null || _scaledRoot == null) return;
            double ww = ActualWidth, wh = ActualHeight;
            if (ww < 100 || wh < 100) return;
            if (Content is FrameworkElement root && root.ActualWidth > 100 && root.ActualHeight > 100) { ww = root.ActualWidth; wh = root.ActualHeight; }
            double s = Math.Min(ww / 1280.0, wh / 720.0);
            s = Math.Max(0.6, Math.Min(4.0, s));
            _uiScale.ScaleX = s; _uiScale.ScaleY = s;
        }

        /// <summary>
        /// Builds the whole tree: a clipping root holding _scaledRoot, whose LayoutTransform is the
        /// shared _uiScale, so the scaled size takes part in layout. Inside it the backdrop comes
        /// first, with the viewport on top. The viewport splits 91:9 into content and a footer held
        /// between 46 and 66 units; the content splits 36.5:63.5 into menu and page host. All pages
        /// are built and cached in _pages before the dump UI and footer status are refreshed.
        /// </summary>
        private void BuildLayout() {
            Grid root = new Grid { Background = B("#090909"), ClipToBounds = true };
            _uiScale = new ScaleTransform(1, 1);
            _scaledRoot = new Grid { ClipToBounds = true, LayoutTransform = _uiScale };

            if (_imgBackdrop != null) {
                 var backdrop = new Image { Source = _imgBackdrop, Stretch = Stretch.Fill, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
                 RenderOptions.SetBitmapScalingMode(backdrop, BitmapScalingMode.HighQuality);
                 _scaledRoot.Children.Add(backdrop);
            } else {
                 _scaledRoot.Children.Add(CreateDesertCanyonBackdrop());
            }

            Grid viewportGrid = new Grid();
            viewportGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(91, GridUnitType.Star) });
            viewportGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(9, GridUnitType.Star), MinHeight = 46, MaxHeight = 66 });

            Grid settingsViewport = new Grid { ClipToBounds = false };
            settingsViewport.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36.5, GridUnitType.Star) });
            settingsViewport.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(63.5, GridUnitType.Star) });
            Grid.SetRow(settingsViewport, 0);

            _pageHost = new ContentControl { Margin = new Thickness(32, 18, 28, 12), VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Stretch };
            Grid.SetColumn(_pageHost, 1);

            settingsViewport.Children.Add(_pageHost);
            UIElement menuPanel = CreateLeftPaperMenuPanel();
            Grid.SetColumn(menuPanel, 0);
            // Z-index 10 draws the menu, whose paper and ribbons extend past its column, above the
            // page host.
            Panel.SetZIndex(menuPanel, 10);

            settingsViewport.Children.Add(menuPanel);
            viewportGrid.Children.Add(settingsViewport);

            UIElement footer = CreateFooterBar();
            Grid.SetRow(footer, 1);
            viewportGrid.Children.Add(footer);
            _scaledRoot.Children.Add(viewportGrid);

            _pages["build"] = CreateBuildPage();
            _pages["options"] = CreateOptionsPage();
            _pages["avatar"] = CreateAvatarPage();
            _pages["controls"] = CreateControlsPage();
            _pages["toolchain"] = CreateToolchainPage();
            _pages["launch"] = CreateLaunchPage();
            _pages["legal"] = CreateLegalPage();

            root.Children.Add(_scaledRoot);
            // Rescales whenever the root's size changes.
            root.SizeChanged += delegate { UpdateUiScale(); };
            Content = root;

            RefreshDumpUi();
            RefreshFooterStatus();
        }

        /// <summary>
        /// Draws the fallback scene on a 1280 × 676 canvas inside a Viewbox set to UniformToFill.
        /// The scene covers the whole area, cropping any overflow, and stays anchored to the right
        /// edge. Shapes are added back to front: sky, clouds, flare rings, cliff layers, cacti,
        /// power lines, guardrails, road, car, then the striped post.
        /// </summary>
        private UIElement CreateDesertCanyonBackdrop() {
            Viewbox viewbox = new Viewbox { Stretch = Stretch.UniformToFill, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Stretch };
            Canvas art = new Canvas { Width = 1280, Height = 676, ClipToBounds = true };
            Rectangle skyRect = new Rectangle { Width = 1280, Height = 470, Fill = new LinearGradientBrush { StartPoint = new Point(0.5, 0), EndPoint = new Point(0.5, 1), GradientStops = { new GradientStop(C("#008EC4"), 0), new GradientStop(C("#0FB3DE"), 0.45), new GradientStop(C("#5DDDF5"), 0.85), new GradientStop(C("#B7F2FB"), 1) } } };
            art.Children.Add(skyRect);
            AddCloud(art, 500, 35, 220, 48, 0.28); AddCloud(art, 820, 62, 290, 56, 0.24); AddCloud(art, 1080, 28, 180, 42, 0.22);
            AddFlareRing(art, 920, 140, 150, 0.14); AddFlareRing(art, 985, 190, 55, 0.16); AddFlareRing(art, 835, 95, 36, 0.12);
            AddPoly(art, "640,380 760,310 910,305 1030,335 1120,380", "#E7A56B", 0.55);
            AddPoly(art, "660,18 920,40 1055,58 1190,15 1280,10 1280,355 1120,360 1050,285 900,280 785,285 710,220 670,130", "#E85B17");
            AddPoly(art, "660,18 920,40 1055,58 1015,92 850,82 670,65", "#F98827");
            AddPoly(art, "680,108 860,122 1035,112 1195,95 1280,100 1280,126 1195,120 1035,140 860,148 685,134", "#F49E3B", 0.85);
            AddPoly(art, "695,146 860,158 1040,148 1280,134 1280,152 1040,164 860,174 700,160", "#B93909", 0.8);
            AddPoly(art, "610,202 890,218 1110,210 1280,192 1280,248 1090,262 880,266 640,246", "#FA7C1D");
            AddPoly(art, "640,246 880,266 1090,262 1165,288 1030,304 865,294 740,305 630,270", "#9E2206");
            AddPoly(art, "440,175 615,205 680,260 725,355 440,355", "#DD4D12");
            AddPoly(art, "440,175 615,205 580,235 440,215", "#F78322");
            AddPoly(art, "440,255 565,270 635,355 440,355", "#B33208");
            AddPoly(art, "1075,260 1280,245 1280,415 1035,405 1020,335", "#C73E0B");
            AddPoly(art, "1075,260 1280,245 1280,280 1090,290", "#E96A1A");
            AddPoly(art, "730,355 990,348 1045,405 680,405", "#F09B4B");
            AddPoly(art, "790,352 945,350 970,385 755,385", "#F9C57B", 0.9);
            AddSaguaro(art, 650, 145, 0.95); AddSaguaro(art, 1020, 175, 0.52); AddSaguaro(art, 1185, 8, 0.48);
            AddPowerLine(art, 420, 118, 860, 128, 1280, 15); AddPowerLine(art, 420, 144, 880, 156, 1280, 58);
            AddGuardrail(art, 430, 386, 860, 392); AddGuardrail(art, 985, 392, 1280, 416);
            AddPoly(art, "410,400 1280,432 1280,468 410,432", "#6C6A67"); AddPoly(art, "410,432 1280,468 1280,478 410,440", "#B9B2A2");
            Polygon road = new Polygon { Points = PointCollection.Parse("390,438 1280,476 1280,676 390,676"), Fill = new LinearGradientBrush { StartPoint = new Point(0.5, 0), EndPoint = new Point(0.5, 1), GradientStops = { new GradientStop(C("#2878B8"), 0), new GradientStop(C("#1E5F96"), 0.55), new GradientStop(C("#164672"), 1) } } }; art.Children.Add(road);
            AddPoly(art, "410,515 990,676 820,676 410,560", "#B5ACA0", 0.95); AddPoly(art, "410,515 990,676 965,676 410,524", "#EFECE4", 0.95); AddPoly(art, "410,556 832,676 815,676 410,563", "#E8E4DA", 0.85);
            AddStylizedGarageCar(art, 740, 488);
            Rectangle signPost = new Rectangle { Width = 28, Height = 460, Fill = B("#613619") }; Canvas.SetLeft(signPost, 1252); Canvas.SetTop(signPost, 0); art.Children.Add(signPost);
            // Six stripes, 28 units apart, alternate between two colours down the post: i = 0
            // covers y 270–296 and i = 5 covers 410–436.
            for (int i=0; i<6; i++) AddPoly(art, $"1252,{270 + i*28} 1280,{282 + i*28} 1280,{296 + i*28} 1252,{284 + i*28}", i%2==0 ? "#F3C30F" : "#181818");
            AddPoly(art, "1255,445 1269,445 1277,472 1247,472", "#E65214"); AddPoly(art, "1253,456 1271,456 1273,463 1251,463", "#F4F4F4", 0.95);
            viewbox.Child = art;
            return viewbox;
        }

        /// <summary>
        /// Each cloud is a translucent white ellipse softened by a 24-radius blur.
        /// </summary>
        private void AddCloud(Canvas c, double x, double y, double w, double h, double opacity) {
            Ellipse e = new Ellipse { Width = w, Height = h, Fill = Brushes.White, Opacity = opacity };
            e.Effect = new BlurEffect { Radius = 24 }; Canvas.SetLeft(e, x); Canvas.SetTop(e, y); c.Children.Add(e);
        }
    }
}
