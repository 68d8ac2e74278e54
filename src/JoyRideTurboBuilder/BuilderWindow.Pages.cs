/*
 * Builds the builder window's avatar, launch and legal pages and switches which page the menu
 * shows. The avatar page edits two stored values, the racer name and an avatar Gamertag, and
 * persists them through SaveControlsConfig. A downloaded avatar manifest is written as a file
 * beside the controls ini. Any manifest, fresh or loaded from that file, goes through
 * RequestAvatarPreview to a lazily created SonaPreviewEngine, which hands rendered BGRA frames
 * back to OnSonaPreviewFrame for display. Camera turn, pitch, zoom, view preset, clip and clip
 * time live in shared fields that the buttons, mouse handlers and spin timer all change before
 * asking for a new render. SelectMenu swaps the hosted page and refreshes page-specific state each
 * time a page is shown, and ActivateMenu adds the browse and exit actions on top.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Diagnostics;
using System.Windows.Threading;
using System.Windows.Input;

namespace JoyRideTurboBuilder
{
    public partial class BuilderWindow : Window
    {
        /// <summary>
        /// Two-column layout, with the controls on the left and the 3D preview stage on the right.
        /// The text boxes, status line and preview parts are kept in fields so later handlers and
        /// RefreshAvatarStatusUi can reach them. The returned element is the themed card that wraps
        /// the grid.
        /// </summary>
        private FrameworkElement CreateAvatarPage()
        {
            var grid = new Grid();
            // The left column takes the remaining width, 14 px is a gap, and the fixed 248 px
            // column matches the preview stage's width.
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(14) });
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(248) });
            
            var leftPanel = new StackPanel();
            Grid.SetColumn(leftPanel, 0);
            
            leftPanel.Children.Add(new TextBlock
            {
                Text = "Set your in-game Xbox username and fetch your Xbox 360 Gamertag avatar (or roll a random driver via 360sona).",
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 11.8,
                Foreground = B("#3B3022"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8)
            });

            leftPanel.Children.Add(new TextBlock
            {
                Text = "Racer Name / Xbox Username (In-Game, max 15 chars)",
                FontFamily = new FontFamily("Segoe UI Bold"),
                FontSize = 12.2,
                Foreground = B("#2B2114"),
                Margin = new Thickness(0, 0, 0, 3)
            });
            // Shared by the Save button and the Return key. It reads _playerNameBox when it runs,
            // not when it is defined, so it works even though the box is created further down. The
            // literal User stands for the default: typing User stores an empty name, and the box
            // shows User again whenever the stored name is empty. Unlike the LostFocus handler, it
            // saves and reports even when nothing changed, and the status line says whether the
            // settings write succeeded.
            Action doSavePlayerName = delegate
            {
                string sanitized = SanitizePlayerName(_playerNameBox != null ? _playerNameBox.Text : "");
                _playerName = string.Equals(sanitized, "User", StringComparison.Ordinal) ? "" : sanitized;
                if (_playerNameBox != null)
                {
                    _playerNameBox.Text = string.IsNullOrEmpty(_playerName) ? "User" : _playerName;
                }
                bool saved = SaveControlsConfig();
                string msg = string.IsNullOrEmpty(_playerName) ? "User (default)" : "\"" + _playerName + "\"";
                RefreshAvatarStatusUi(saved
                    ? "Saved racer name: " + msg + " (saves stay linked to your profile)."
                    : "Racer name " + msg + " not saved - the settings files could not be written.");
            };
            var nameRow = new DockPanel { Margin = new Thickness(0, 0, 0, 9) };
            var btnSaveName = CreateActionButton("Save Name", "#2874A6", "#1B4F72", doSavePlayerName);
            btnSaveName.Padding = new Thickness(14, 5, 14, 5);
            btnSaveName.FontSize = 13.5;
            btnSaveName.Margin = new Thickness(8, 0, 0, 0);
            DockPanel.SetDock(btnSaveName, Dock.Right);
            nameRow.Children.Add(btnSaveName);

            // MaxLength caps typing at 15 characters; an empty or blank stored name is shown as
            // User.
            _playerNameBox = new TextBox
            {
                Text = string.IsNullOrWhiteSpace(_playerName) ? "User" : _playerName,
                MaxLength = 15,
                FontFamily = new FontFamily("Segoe UI Semibold"),
                FontSize = 13.8,
                Padding = new Thickness(8, 4, 8, 4),
                Background = B("#FBF7E8"),
                Foreground = B("#1E170F"),
                BorderBrush = B("#B8A57B"),
                BorderThickness = new Thickness(1.4),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            // Marking Return handled keeps the key from going further. After a save here, a later
            // LostFocus sees the same value and does not save again.
            _playerNameBox.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.Key == Key.Return)
                {
                    e.Handled = true;
                    doSavePlayerName();
                }
            };
            // Leaving the box commits quietly. The same User-to-empty mapping is applied, but the
            // config is written only when the stored name actually changes, and the status line
            // returns to its summary rather than a save message.
            _playerNameBox.LostFocus += delegate
            {
                string norm = SanitizePlayerName(_playerNameBox.Text);
                string stored = string.Equals(norm, "User", StringComparison.Ordinal) ? "" : norm;
                if (stored != (_playerName ?? ""))
                {
                    _playerName = stored;
                    _playerNameBox.Text = string.IsNullOrEmpty(_playerName) ? "User" : _playerName;
                    SaveControlsConfig();
                    RefreshAvatarStatusUi(null);
                }
            };
            nameRow.Children.Add(_playerNameBox);
            leftPanel.Children.Add(nameRow);

            leftPanel.Children.Add(new TextBlock
            {
                Text = "Xbox Gamertag (360sona 3D Avatar Lookup)",
                FontFamily = new FontFamily("Segoe UI Bold"),
                FontSize = 12.2,
                Foreground = B("#2B2114"),
                Margin = new Thickness(0, 0, 0, 3)
            });

            // Trims the input and refuses an empty tag before any request is made.
            // EscapeDataString percent-encodes the tag so spaces or symbols stay inside one path
            // segment. The stored Gamertag is not touched here; FetchAvatarFromUrlAsync updates it
            // only after a successful download and write.
            Action doFetchGamertag = delegate
            {
                string tag = (_avatarGamertagBox != null ? _avatarGamertagBox.Text : "").Trim();
                if (string.IsNullOrEmpty(tag))
                {
                    RefreshAvatarStatusUi("Enter an Xbox Gamertag first.");
                    return;
                }
                if (_avatarPreviewOverlayText != null)
                {
                    _avatarPreviewOverlayText.Text = "Fetching \"" + tag + "\"...";
                }
                string url = "https://360sona.com/sona/v1/gamertag/" + Uri.EscapeDataString(tag) + "?client=joy-ride-turbo-pc-port";
                FetchAvatarFromUrlAsync(url, tag, "Fetching avatar for \"" + tag + "\" from 360sona...");
            };
            var tagRow = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            var btnFetch = CreateActionButton("Fetch Gamertag", "#2E9A18", "#1C630C", doFetchGamertag);
            btnFetch.Padding = new Thickness(14, 5, 14, 5);
            btnFetch.FontSize = 13.5;
            btnFetch.Margin = new Thickness(8, 0, 0, 0);
            DockPanel.SetDock(btnFetch, Dock.Right);
            tagRow.Children.Add(btnFetch);

            // Starts from the Gamertag stored with the last saved avatar, or empty.
            _avatarGamertagBox = new TextBox
            {
                Text = _avatarGamertag ?? "",
                FontFamily = new FontFamily("Segoe UI Semibold"),
                FontSize = 13.8,
                Padding = new Thickness(8, 4, 8, 4),
                Background = B("#FBF7E8"),
                Foreground = B("#1E170F"),
                BorderBrush = B("#B8A57B"),
                BorderThickness = new Thickness(1.4),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            _avatarGamertagBox.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.Key == Key.Return)
                {
                    e.Handled = true;
                    doFetchGamertag();
                }
            };
            tagRow.Children.Add(_avatarGamertagBox);
            leftPanel.Children.Add(tagRow);

            var actionsRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            // The seed is jrt- plus the first 8 hex digits of a fresh GUID, so each click asks for
            // a different driver. Passing an empty Gamertag makes the saved avatar count as random
            // in the status messages.
            var btnRandom = CreateActionButton("Random Plain Avatar", "#E68A00", "#A85600", delegate
            {
                if (_avatarPreviewOverlayText != null)
                {
                    _avatarPreviewOverlayText.Text = "Rolling random avatar...";
                }
                string seed = "jrt-" + Guid.NewGuid().ToString("N").Substring(0, 8);
                string url = "https://360sona.com/sona/v1/avatar/random?seed=" + seed + "&gender=any&style=plain";
                FetchAvatarFromUrlAsync(url, "", "Generating random plain-clothes avatar via 360sona...");
            });
            btnRandom.Padding = new Thickness(13, 6, 13, 6);
            btnRandom.FontSize = 13.5;
            btnRandom.Margin = new Thickness(0, 0, 8, 0);
            actionsRow.Children.Add(btnRandom);

            // Deleting the manifest file is what makes the status read none yet. A failed delete
            // is swallowed, so the in-memory Gamertag, the config and the preview are reset
            // regardless.
            var btnReset = CreateActionButton("Reset Default", "#5E6673", "#3B424D", delegate
            {
                try
                {
                    string mPath = GetAvatarManifestPath();
                    if (File.Exists(mPath)) File.Delete(mPath);
                }
                catch { }
                _avatarGamertag = "";
                if (_avatarGamertagBox != null) _avatarGamertagBox.Text = "";
                SaveControlsConfig();
                RefreshAvatarStatusUi(null);
                ClearAvatarPreview();
            });
            btnReset.Padding = new Thickness(13, 6, 13, 6);
            btnReset.FontSize = 13.5;
            actionsRow.Children.Add(btnReset);
            leftPanel.Children.Add(actionsRow);

            var statusBox = new Border
            {
                Background = B("#F4EDD6"),
                BorderBrush = B("#B8A57B"),
                BorderThickness = new Thickness(1.2),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(10, 7, 10, 7),
                Margin = new Thickness(0, 0, 0, 10)
            };
            // Filled by RefreshAvatarStatusUi. It must exist before the call at the end of this
            // method, because that method returns early while this field is null.
            _avatarStatusText = new TextBlock
            {
                FontFamily = new FontFamily("Segoe UI Semibold"),
                FontSize = 11.8,
                Foreground = B("#2C2215"),
                TextWrapping = TextWrapping.Wrap
            };
            statusBox.Child = _avatarStatusText;
            leftPanel.Children.Add(statusBox);

            leftPanel.Children.Add(new TextBlock
            {
                Text = "3D Preview Controls",
                FontFamily = new FontFamily("Segoe UI Bold"),
                FontSize = 11.8,
                Foreground = B("#2B2114"),
                Margin = new Thickness(0, 0, 0, 5)
            });

            var previewControls = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
            
            // Switches between presets 0 and 2 only; no other preset value is set here. The
            // manifest is re-sent with resetView false so the current turn, pitch and zoom are
            // kept. Before any avatar is loaded only the label and the stored preset change, and
            // the next render picks them up.
            _avatarPresetBtn = CreateActionButton("View: Full Body", "#2874A6", "#1B4F72", delegate
            {
                _avatarPreviewPreset = (_avatarPreviewPreset == 0) ? 2 : 0; // Toggle between Full Body (0) and Bust (2)
                _avatarPresetBtn.Content = (_avatarPreviewPreset == 0) ? "View: Full Body" : "View: Bust";
                if (_avatarPreviewManifest != null) RequestAvatarPreview(_avatarPreviewManifest, false);
            });
            _avatarPresetBtn.Padding = new Thickness(10, 4, 10, 4);
            _avatarPresetBtn.FontSize = 12.0;
            _avatarPresetBtn.Margin = new Thickness(0, 0, 6, 4);
            previewControls.Children.Add(_avatarPresetBtn);

            // Toggles the animation clip and jumps to a fixed clip time for each one; auto-spin
            // then advances the time from that point. The label is set from the branch taken, so
            // after the first click it always matches the clip field.
            _avatarPoseBtn = CreateActionButton("Pose: Wave", "#7D3C98", "#512E5F", delegate
            {
                if (_avatarPreviewClip == "GenericWave")
                {
                    _avatarPreviewClip = "idle";
                    _avatarPreviewTime = 0.4f;
                    _avatarPoseBtn.Content = "Pose: Idle";
                }
                else
                {
                    _avatarPreviewClip = "GenericWave";
                    _avatarPreviewTime = 1.15f;
                    _avatarPoseBtn.Content = "Pose: Wave";
                }
                if (_avatarPreviewManifest != null) RequestAvatarPreview(_avatarPreviewManifest, false);
            });
            _avatarPoseBtn.Padding = new Thickness(10, 4, 10, 4);
            _avatarPoseBtn.FontSize = 12.0;
            _avatarPoseBtn.Margin = new Thickness(0, 0, 6, 4);
            previewControls.Children.Add(_avatarPoseBtn);

            // The timer is created on the first toggle and reused afterwards; later toggles only
            // start or stop it.
            _avatarSpinBtn = CreateActionButton("Auto-Spin: Off", "#4D5656", "#2C3E50", delegate
            {
                _avatarPreviewAutoSpin = !_avatarPreviewAutoSpin;
                _avatarSpinBtn.Content = _avatarPreviewAutoSpin ? "Auto-Spin: On" : "Auto-Spin: Off";
                if (_avatarSpinTimer == null)
                {
                    _avatarSpinTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(45) };
                    _avatarSpinTimer.Tick += delegate
                    {
                        // Ticks do nothing while spin is off, while no avatar is loaded, or while
                        // the user is dragging, so the spin never competes with a drag.
                        if (!_avatarPreviewAutoSpin || _avatarPreviewManifest == null || _avatarPreviewDragging) return;
                        // 3.2 degrees every 45 ms is about 71 degrees a second, a full turn in
                        // roughly 5 seconds (112.5 ticks). The clip time advances 0.045 per tick,
                        // the interval in seconds, so the animation plays while the model spins.
                        _avatarPreviewTurn = (_avatarPreviewTurn + 3.2f) % 360f;
                        _avatarPreviewTime += 0.045f;
                        if (_sonaPreview != null)
                        {
                            _sonaPreview.RequestRender(_avatarPreviewManifest, _avatarPreviewTurn, _avatarPreviewPitch, _avatarPreviewZoom, _avatarPreviewPreset, _avatarPreviewClip, _avatarPreviewTime);
                        }
                    };
                }
                if (_avatarPreviewAutoSpin) _avatarSpinTimer.Start();
                else _avatarSpinTimer.Stop();
            });
            _avatarSpinBtn.Padding = new Thickness(10, 4, 10, 4);
            _avatarSpinBtn.FontSize = 12.0;
            _avatarSpinBtn.Margin = new Thickness(0, 0, 0, 4);
            previewControls.Children.Add(_avatarSpinBtn);

            leftPanel.Children.Add(previewControls);

            var linkLabel = new TextBlock
            {
                Text = "Powered by 360sona - https://360sona.com (AI race drivers use plain stock outfits automatically)",
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 11.2,
                Foreground = B("#2A6B12"),
                TextDecorations = TextDecorations.Underline,
                TextWrapping = TextWrapping.Wrap,
                Cursor = Cursors.Hand
            };
            // UseShellExecute lets a bare web address open in the default browser; any failure to
            // launch is ignored.
            linkLabel.MouseLeftButtonDown += delegate
            {
                try { Process.Start(new ProcessStartInfo("https://360sona.com") { UseShellExecute = true }); } catch { }
            };
            leftPanel.Children.Add(linkLabel);
            grid.Children.Add(leftPanel);

            // Fixed 248 by 320 stage. ClipToBounds keeps the avatar and its floor shadow inside
            // the rounded frame, and the horizontal-resize cursor hints that dragging turns the
            // model.
            _avatarPreviewStage = new Border
            {
                Width = 248, Height = 320,
                CornerRadius = new CornerRadius(8),
                BorderBrush = B("#8C734B"), BorderThickness = new Thickness(1.6),
                ClipToBounds = true,
                Cursor = Cursors.SizeWE,
                VerticalAlignment = VerticalAlignment.Top,
                Background = new RadialGradientBrush
                {
                    GradientOrigin = new Point(0.5, 0.36),
                    Center = new Point(0.5, 0.42),
                    RadiusX = 0.72, RadiusY = 0.75,
                    GradientStops = new GradientStopCollection
                    {
                        new GradientStop(C("#3A88C8"), 0.0),
                        new GradientStop(C("#235D94"), 0.58),
                        new GradientStop(C("#16365A"), 1.0)
                    }
                },
                Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 8, ShadowDepth = 2, Opacity = 0.32 }
            };
            Grid.SetColumn(_avatarPreviewStage, 2);

            // Children are layered in the order they are added: floor shadow, then the avatar
            // image, then the text badge on top. The image's 24 px bottom margin keeps the figure
            // above the badge.
            var previewGrid = new Grid();
            
            var spot = new Ellipse { Width = 148, Height = 26, Fill = new RadialGradientBrush(Color.FromArgb(110, 8, 20, 38), Color.FromArgb(0, 8, 20, 38)), VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 28) };
            previewGrid.Children.Add(spot);

            _avatarPreviewImage = new Image { Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 4, 4, 24) };
            RenderOptions.SetBitmapScalingMode(_avatarPreviewImage, BitmapScalingMode.HighQuality);
            previewGrid.Children.Add(_avatarPreviewImage);

            var badge = new Border { Background = new SolidColorBrush(Color.FromArgb(155, 10, 22, 38)), Padding = new Thickness(8, 4, 8, 4), VerticalAlignment = VerticalAlignment.Bottom };
            _avatarPreviewOverlayText = new TextBlock { Text = "Fetch a Gamertag or Roll Random to preview in 3D", FontFamily = new FontFamily("Segoe UI Semibold"), FontSize = 10.6, Foreground = B("#DCE9F7"), TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap };
            badge.Child = _avatarPreviewOverlayText;
            previewGrid.Children.Add(badge);
            _avatarPreviewStage.Child = previewGrid;

            // Dragging starts only once an avatar is loaded. Capturing the mouse keeps MouseMove
            // and MouseLeftButtonUp arriving even if the pointer leaves the stage mid-drag.
            _avatarPreviewStage.MouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs e)
            {
                if (_avatarPreviewManifest == null) return;
                _avatarPreviewDragging = true;
                _avatarPreviewDragLast = e.GetPosition(_avatarPreviewStage);
                _avatarPreviewStage.CaptureMouse();
                e.Handled = true;
            };
            _avatarPreviewStage.MouseMove += delegate(object sender, MouseEventArgs e)
            {
                if (!_avatarPreviewDragging || _avatarPreviewManifest == null) return;
                Point cur = e.GetPosition(_avatarPreviewStage);
                // Deltas are measured from the previous move, not the drag start, so each event
                // applies only the new movement.
                double dx = cur.X - _avatarPreviewDragLast.X;
                double dy = cur.Y - _avatarPreviewDragLast.Y;
                _avatarPreviewDragLast = cur;
                // A move to the right subtracts 1.15 degrees per pixel, so a 10 px move takes off
                // 11.5 degrees. The C# remainder keeps the sign, so the turn stays between -360
                // and 360 rather than 0 to 360.
                _avatarPreviewTurn = (_avatarPreviewTurn - (float)(dx * 1.15)) % 360f;
                // Pitch moves 0.35 degrees per pixel and is clamped to -20..30. From 4, a 40 px
                // downward drag adds 14 to reach 18; a further 40 px would give 32 and stops at
                // 30.
                _avatarPreviewPitch = Math.Max(-20f, Math.Min(30f, _avatarPreviewPitch + (float)(dy * 0.35)));
                if (_sonaPreview != null)
                {
                    _sonaPreview.RequestRender(_avatarPreviewManifest, _avatarPreviewTurn, _avatarPreviewPitch, _avatarPreviewZoom, _avatarPreviewPreset, _avatarPreviewClip, _avatarPreviewTime);
                }
            };
            // Ends only a drag this stage started; otherwise the button release is left unhandled.
            _avatarPreviewStage.MouseLeftButtonUp += delegate(object sender, MouseButtonEventArgs e)
            {
                if (!_avatarPreviewDragging) return;
                _avatarPreviewDragging = false;
                _avatarPreviewStage.ReleaseMouseCapture();
                e.Handled = true;
            };
            _avatarPreviewStage.MouseWheel += delegate(object sender, MouseWheelEventArgs e)
            {
                if (_avatarPreviewManifest == null) return;
                // Each wheel event steps zoom by 0.1 whatever its delta size, clamped to
                // 0.75..1.75. From 1.7 a step up lands on 1.75 instead of 1.8.
                _avatarPreviewZoom = Math.Max(0.75f, Math.Min(1.75f, _avatarPreviewZoom + (e.Delta > 0 ? 0.1f : -0.1f)));
                if (_sonaPreview != null)
                {
                    _sonaPreview.RequestRender(_avatarPreviewManifest, _avatarPreviewTurn, _avatarPreviewPitch, _avatarPreviewZoom, _avatarPreviewPreset, _avatarPreviewClip, _avatarPreviewTime);
                }
                e.Handled = true;
            };
            
            grid.Children.Add(_avatarPreviewStage);
            // Fills the status line with the summary now that the status text exists.
            RefreshAvatarStatusUi(null);
            return CreateThemedCard("Xbox 360 Avatar (Powered by 360sona)", grid);
        }

        /// <summary>
        /// The manifest sits in the same directory as the controls ini, so it is written, deleted
        /// and reloaded alongside those settings.
        /// </summary>
        private string GetAvatarManifestPath()
        {
            return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(GetControlsIniPath()), "avatar_manifest.bin");
        }

        /// <summary>
        /// async void, so button handlers can start it without waiting. Every failure, whether
        /// network, timeout or file write, is caught and reported here because no caller can
        /// observe the task. Called from the UI thread, the code after the await resumes there, so
        /// it can touch fields and controls. The file is written before the Gamertag and config
        /// change, so a failed download leaves the previous saved avatar and Gamertag as they were.
        /// </summary>
        private async void FetchAvatarFromUrlAsync(string url, string gamertag, string busyMessage)
        {
            RefreshAvatarStatusUi(busyMessage);
            try
            {
                byte[] manifest;
                // A new client for each fetch, disposed once the download finishes; the 30 second
                // timeout bounds how long the busy message stays up.
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) })
                {
                    manifest = await http.GetByteArrayAsync(url);
                }
                File.WriteAllBytes(GetAvatarManifestPath(), manifest);
                _avatarGamertag = gamertag;
                SaveControlsConfig();
                // resetView true puts the camera back to its default angle for the new avatar.
                RequestAvatarPreview(manifest, true);
                RefreshAvatarStatusUi(string.IsNullOrEmpty(gamertag)
                    ? "Saved a random plain avatar - it will drive with you in-game."
                    : "Saved the avatar of \"" + gamertag + "\" - it will drive with you in-game.");
            }
            catch (Exception ex)
            {
                RefreshAvatarStatusUi("360sona fetch failed: " + ex.Message + " (your saved avatar is unchanged).");
                if (_avatarPreviewOverlayText != null)
                {
                    _avatarPreviewOverlayText.Text = "Fetch failed: " + ex.Message;
                }
            }
        }

        /// <summary>
        /// A non-null message is shown as is. Null builds a summary from the stored state: the
        /// racer name, then the avatar as none yet when no manifest file exists, otherwise the
        /// saved Gamertag, or random plain avatar when the Gamertag is empty. Calls made before the
        /// avatar page is built are ignored.
        /// </summary>
        private void RefreshAvatarStatusUi(string message)
        {
            if (_avatarStatusText == null) return;
            if (message == null)
            {
                string racer = string.IsNullOrEmpty(_playerName) ? "User (default)" : "\"" + _playerName + "\"";
                string avatar = !File.Exists(GetAvatarManifestPath()) ? "none yet"
                    : (string.IsNullOrEmpty(_avatarGamertag) ? "random plain avatar" : "Gamertag \"" + _avatarGamertag + "\"");
                message = "Racer name: " + racer + "  ·  Saved avatar: " + avatar;
            }
            _avatarStatusText.Text = message;
        }

        /// <summary>
        /// Stores the manifest so later camera changes and timer ticks can render it again.
        /// resetView true sets turn 14, pitch 4 and zoom 1, while preset, clip and clip time are
        /// kept either way. The engine is created on first use, with OnSonaPreviewFrame as its
        /// frame callback.
        /// </summary>
        private void RequestAvatarPreview(byte[] manifest, bool resetView)
        {
            _avatarPreviewManifest = manifest;
            if (resetView)
            {
                _avatarPreviewTurn = 14.0f;
                _avatarPreviewPitch = 4.0f;
                _avatarPreviewZoom = 1.0f;
            }
            if (_sonaPreview == null)
            {
                _sonaPreview = new SonaPreviewEngine(OnSonaPreviewFrame);
            }
            _sonaPreview.RequestRender(manifest, _avatarPreviewTurn, _avatarPreviewPitch, _avatarPreviewZoom, _avatarPreviewPreset, _avatarPreviewClip, _avatarPreviewTime);
        }

        /// <summary>
        /// Receives each rendered frame and queues the display work with BeginInvoke on the
        /// window's dispatcher, so the bitmap and overlay are touched only on the UI thread.
        /// </summary>
        private void OnSonaPreviewFrame(int width, int height, byte[] bgra)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // A frame that arrives after ClearAvatarPreview is dropped
                if (_avatarPreviewManifest == null || _avatarPreviewImage == null) return;
                // The WriteableBitmap is reused across frames and recreated only when the frame
                // size changes; Image.Source is rebound only then.
                if (_avatarPreviewBitmap == null || _avatarPreviewBitmap.PixelWidth != width || _avatarPreviewBitmap.PixelHeight != height)
                {
                    _avatarPreviewBitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgra32, null);
                    _avatarPreviewImage.Source = _avatarPreviewBitmap;
                }
                // Bgra32 uses 4 bytes per pixel, so one row is width * 4 bytes. A 200-pixel-wide
                // frame has a stride of 800 and needs 800 * height bytes in bgra.
                _avatarPreviewBitmap.WritePixels(new Int32Rect(0, 0, width, height), bgra, width * 4, 0);
                _avatarPreviewOverlayText.Text = "Drag to turn and tilt  ·  mouse wheel to zoom";
            }));
        }

        /// <summary>
        /// Clearing the manifest also stops auto-spin renders and makes the drag and wheel handlers
        /// inert, since each of them checks it first. Dropping the bitmap makes the next frame
        /// create a new one.
        /// </summary>
        private void ClearAvatarPreview()
        {
            _avatarPreviewManifest = null;
            _avatarPreviewBitmap = null;
            if (_avatarPreviewImage != null) _avatarPreviewImage.Source = null;
            if (_avatarPreviewOverlayText != null) _avatarPreviewOverlayText.Text = "Fetch a Gamertag or Roll Random to preview in 3D";
        }

        /// <summary>
        /// Runs every time the avatar page is shown. An avatar already in memory is kept, so
        /// returning to the page does not reset the camera. Otherwise the saved file is loaded with
        /// the default view, and a read failure leaves the preview empty.
        /// </summary>
        private void LoadSavedAvatarPreviewIfPresent()
        {
            string path = GetAvatarManifestPath();
            if (_avatarPreviewManifest != null || !File.Exists(path)) return;
            try { RequestAvatarPreview(File.ReadAllBytes(path), true); } catch { }
        }

        /// <summary>
        /// The status text starts empty; SelectMenu fills it from _outputExe each time the launch
        /// page is shown.
        /// </summary>
        private FrameworkElement CreateLaunchPage()
        {
            var panel = new StackPanel();
            _launchStatusText = new TextBlock
            {
                FontFamily = new FontFamily("Segoe UI Semibold"),
                FontSize = 13,
                Foreground = B("#2A2115"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 14)
            };
            panel.Children.Add(_launchStatusText);

            // LaunchBuiltGame is passed directly as the click action.
            _launchBigBtn = CreateActionButton("Launch Joy Ride Turbo", "#2E9A18", "#1C630C", LaunchBuiltGame);
            _launchBigBtn.Padding = new Thickness(34, 12, 34, 12);
            _launchBigBtn.FontSize = 24;
            _launchBigBtn.HorizontalAlignment = HorizontalAlignment.Left;
            panel.Children.Add(_launchBigBtn);
            return CreateThemedCard("Launch Game", panel);
        }

        /// <summary>
        /// Static notice text inside a themed card; nothing here changes after creation.
        /// </summary>
        private FrameworkElement CreateLegalPage()
        {
            var text = new TextBlock
            {
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 12.5,
                Foreground = B("#2A2115"),
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 19,
                Text = "100% Legal \"Bring Your Own Dump\" Architecture\n\n" +
                       "• This builder and GitHub repository contain ZERO copyrighted Microsoft / BigPark assets, textures, audio, or Xbox 360 executables.\n" +
                       "• You supply your own legally dumped copy of Joy Ride Turbo (Xbox 360 XBLA, Title ID 5841125E). Everything is extracted and statically recompiled strictly offline on your own PC.\n" +
                       "• Independent community project - not affiliated with or endorsed by Microsoft or 360sona.\n\n" +
                       "Credits & Licenses\n" +
                       "• Powered by 360sona (https://360sona.com) - Xbox 360 Avatars native SDK & gamertag lookup.\n" +
                       "• ReXGlue SDK & Xenia Xenos GPU Backend (BSD-3-Clause License)\n" +
                       "• Joy Ride Turbo: Recompiled hooks, 120+ FPS physics/VBlank fixes, and procedural UI builder."
            };
            return CreateThemedCard("Legal Notice & Credits", text);
        }

        /// <summary>
        /// Builds a button whose template replaces the default chrome. TemplateBindings tie the
        /// template's border and background to the button's own BorderBrush and Background. The
        /// button's Padding becomes the content margin, so callers that change Padding afterwards,
        /// as the avatar page does, change the inner spacing. onClick is invoked on each Click.
        /// </summary>
        private Button CreateActionButton(string label, string topHex, string botHex, Action onClick)
        {
            var btn = new Button
            {
                Content = label,
                FontFamily = FontMenu,
                FontSize = 18.0,
                FontWeight = FontWeights.Bold,
                FontStretch = FontStretches.Condensed,
                Foreground = Brushes.White,
                Padding = new Thickness(20, 7, 20, 7),
                Cursor = Cursors.Hand,
                Background = new LinearGradientBrush(C(topHex), C(botHex), 90),
                BorderBrush = B("#5A2900")
            };

            var template = new ControlTemplate(typeof(Button));
            var outerBd = new FrameworkElementFactory(typeof(Border));
            // The name lets the hover trigger below target this border.
            outerBd.Name = "outerBd";
            outerBd.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
            outerBd.SetValue(Border.BorderThicknessProperty, new Thickness(1.5));
            outerBd.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            outerBd.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            outerBd.SetValue(UIElement.EffectProperty, new DropShadowEffect { Color = Colors.Black, BlurRadius = 8, ShadowDepth = 2.5, Opacity = 0.45 });

            var innerGrid = new FrameworkElementFactory(typeof(Grid));
            // A 15 px translucent highlight across the top. The content presenter is appended to
            // the same Grid after it, so the label draws over the highlight.
            var gloss = new FrameworkElementFactory(typeof(Border));
            gloss.SetValue(FrameworkElement.HeightProperty, 15.0);
            gloss.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Top);
            gloss.SetValue(Border.CornerRadiusProperty, new CornerRadius(3, 3, 0, 0));
            gloss.SetValue(Border.BackgroundProperty, new LinearGradientBrush(Color.FromArgb(120, 255, 255, 240), Color.FromArgb(10, 255, 255, 240), 90));
            innerGrid.AppendChild(gloss);

            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            content.SetValue(FrameworkElement.MarginProperty, new TemplateBindingExtension(Control.PaddingProperty));
            content.SetValue(UIElement.EffectProperty, new DropShadowEffect { Color = Colors.Black, BlurRadius = 3, ShadowDepth = 1.2, Opacity = 0.8 });
            innerGrid.AppendChild(content);

            outerBd.AppendChild(innerGrid);
            template.VisualTree = outerBd;

            var trigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            // Hovering dims the whole border and its content to 92% opacity; the setter reaches
            // the border through its template name.
            trigger.Setters.Add(new Setter(UIElement.OpacityProperty, 0.92, "outerBd"));
            template.Triggers.Add(trigger);
            btn.Template = template;

            btn.Click += delegate { onClick(); };
            return btn;
        }

        /// <summary>
        /// Wraps the index into range: with 5 items, -1 becomes 4 and 5 becomes 0, so steps past
        /// either end cycle around. This holds for indexes down to minus the item count. Every row
        /// is restyled before the selected page is shown.
        /// </summary>
        private void SelectMenu(int index)
        {
            _selectedIndex = (index + _menuItems.Count) % _menuItems.Count;
            for (int i = 0; i < _menuItems.Count; i++)
            {
                bool selected = i == _selectedIndex;
                MenuItemEntry item = _menuItems[i];
                item.RibbonGrid.Visibility = selected ? Visibility.Visible : Visibility.Collapsed;
                // Hidden rather than Collapsed keeps the badge's space, so rows do not shift when
                // the selection or the controller state changes. The badge shows only on the
                // selected row while a controller is active.
                item.ButtonBadge.Visibility = selected && _controllerActive ? Visibility.Visible : Visibility.Hidden;
                item.LabelEmbossPath.Visibility = selected ? Visibility.Collapsed : Visibility.Visible;
                item.LabelShadowPath.Visibility = selected ? Visibility.Visible : Visibility.Collapsed;
                if (selected)
                {
                    item.LabelMainPath.Fill = CreateMenuSelectedFill();
                    item.LabelMainPath.Stroke = Brushes.White;
                    item.LabelMainPath.Effect = new DropShadowEffect { Color = C("#361100"), BlurRadius = 4.2, ShadowDepth = 2.1, Direction = 310, Opacity = 0.56 };
                }
                else
                {
                    item.LabelMainPath.Fill = CreateMenuUnselectedFill();
                    item.LabelMainPath.Stroke = B("#1E1A16");
                    item.LabelMainPath.Effect = null;
                }
                // Unselected rows alternate: even indexes get a tinted band and odd ones stay
                // transparent. The selected row is transparent so its ribbon shows.
                item.RowBorder.Background = selected ? Brushes.Transparent : (i % 2 == 0 ? B("#167A6E40") : Brushes.Transparent);
            }

            // A key with no page leaves the current page in place. The page-specific refreshes run
            // on every selection, so the toolchain view, the saved avatar and the launch message
            // reflect state changed elsewhere.
            string pageKey = _menuItems[_selectedIndex].PageKey;
            if (_pages.ContainsKey(pageKey))
            {
                _pageHost.Content = _pages[pageKey];
                if (pageKey == "toolchain")
                {
                    RefreshToolchainUi();
                }
                if (pageKey == "avatar")
                {
                    LoadSavedAvatarPreviewIfPresent();
                }
                if (pageKey == "launch" && _launchStatusText != null)
                {
                    _launchStatusText.Text = string.IsNullOrEmpty(_outputExe)
                        ? "No compiled joy_ride_turbo.exe found yet. Build the port first!"
                        : "Compiled PC port detected and ready to race:\n" + _outputExe;
                }
            }
        }

        /// <summary>
        /// Selecting first shows the row's page, if it has one; browse and exit then add their
        /// action on top of that.
        /// </summary>
        private void ActivateMenu(int index)
        {
            SelectMenu(index);
            string key = _menuItems[index].PageKey;
            if (key == "browse")
            {
                BrowseForDump();
            }
            else if (key == "exit")
            {
                Close();
            }
        }

    }
}
