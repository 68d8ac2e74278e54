/*
 * Handles the window's keyboard, mouse and XInput gamepad input, the choice of a game dump, and a
 * build pipeline that turns the dump into a PC executable through a chain of child processes. Two
 * capture fields, _capturingKeySetting and _capturingPadAction, are checked before any menu
 * navigation, so a pending rebind takes the next key or button. SetInputMode switches
 * _controllerActive and the matching footer prompts and badges. StartBuildAsync hashes the dump,
 * then extracts, recompiles, configures and compiles, with each step's output streamed into the
 * log. While _isBuilding is set, Escape, pad B and the build button cancel through _buildCts
 * instead of navigating, and LaunchBuiltGame passes the chosen settings as flags, environment
 * variables and an ini file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace JoyRideTurboBuilder
{
    public partial class BuilderWindow : Window
    {
        /// <summary>
        /// Each family string is a comma-separated fallback list, and WPF draws with the first face
        /// that is installed, so the later names cover machines that lack the first.
        /// </summary>
        private static readonly FontFamily FontMenu = new FontFamily("Bahnschrift Condensed, Liberation Sans, Arial");
        private static readonly FontFamily FontMenuRow = new FontFamily("Franklin Gothic, Arial, Segoe UI");
        private static readonly FontFamily FontHeader = new FontFamily("DejaVu Serif, Georgia, Cambria, Times New Roman");
        private static readonly FontFamily FontGlyph = new FontFamily("Segoe UI Black, Arial Black, Arial");

        // Controller actions and their default keyboard bindings (rebindable)
        private static readonly string[][] KeyboardActionDefs = new string[][] {
            new[] { "keybind_right_trigger", "Accelerate (RT)", "W,Up" },
            new[] { "keybind_left_trigger", "Brake / Reverse (LT)", "S,Down" },
            new[] { "keybind_lstick_left", "Steer Left / Air Spin", "A,Left" },
            new[] { "keybind_lstick_right", "Steer Right / Air Spin", "D,Right" },
            new[] { "keybind_x", "Drift (X)", "LShift" },
            new[] { "keybind_b", "Boost / Menu Back (B)", "Space,Backspace" },
            new[] { "keybind_a", "Use Item / Select (A)", "Return,E" },
            new[] { "keybind_y", "Look Behind (Y)", "C" },
            new[] { "keybind_left_shoulder", "Look Behind / Prev Tab (LB)", "Q" },
            new[] { "keybind_right_shoulder", "Change Camera / Next Tab (RB)", "V" },
            new[] { "keybind_back", "Reset Car (Back)", "R" },
            new[] { "keybind_start", "Pause (Start)", "Escape" },
            new[] { "keybind_lstick_up", "Air Flip Up / Menu Up", "W,Up" },
            new[] { "keybind_lstick_down", "Air Flip Down / Menu Down", "S,Down" },
            new[] { "keybind_rstick_left", "Air Roll Left / Cam Left", "J" },
            new[] { "keybind_rstick_right", "Air Roll Right / Cam Right", "L" },
            new[] { "keybind_rstick_up", "Air Flip / Wheelie (RS Up)", "I" },
            new[] { "keybind_rstick_down", "Air Flip (RS Down)", "K" },
            new[] { "keybind_rstick_press", "Horn (RS Click)", "H" }
        };

        /// <summary>
        /// Each row holds a pad action token, a display label and a default pad token, and each
        /// default equals its own action token.
        /// </summary>
        private static readonly string[][] PadActionDefs = new string[][] {
            new[] { "RT",    "Accelerate",                "RT" },
            new[] { "LT",    "Brake / Reverse",           "LT" },
            new[] { "X",     "Drift",                     "X" },
            new[] { "B",     "Boost / Menu Back",         "B" },
            new[] { "A",     "Use Item / Select",         "A" },
            new[] { "Y",     "Look Behind",               "Y" },
            new[] { "LB",    "Look Behind / Prev Tab",    "LB" },
            new[] { "RB",    "Change Camera / Next Tab",  "RB" },
            new[] { "BACK",  "Reset Car",                 "BACK" },
            new[] { "RS",    "Horn (R-Stick Click)",      "RS" },
            new[] { "START", "Pause",                     "START" }
        };

        /// <summary>
        /// Lists the same sixteen tokens, in the same order, that the capture branch of
        /// PollController can produce.
        /// </summary>
        private static readonly string[] PadTokenOrder = new[] {
            "RT", "LT", "A", "B", "X", "Y", "LB", "RB", "LS", "RS", "START", "BACK",
            "DUP", "DDOWN", "DLEFT", "DRIGHT"
        };

        /// <summary>
        /// Any click inside the window returns the UI to mouse mode and hides the controller
        /// badges.
        /// </summary>
        private void OnWindowMouseDown(object sender, MouseButtonEventArgs e)
        {
            SetInputMode(false);
        }

        /// <summary>
        /// The UI scale is recomputed on every size change, including maximize and restore.
        /// </summary>
        private void OnWindowSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateUiScale();
        }

        private void OnWindowClosed(object sender, EventArgs e)
        {
            // Each cleanup step has its own try, so a failure while stopping the timer cannot skip
            // disposing the preview or the forced exit.
            try { if (_avatarSpinTimer != null) _avatarSpinTimer.Stop(); } catch { }
            try { if (_sonaPreview != null) { _sonaPreview.Dispose(); _sonaPreview = null; } } catch { }
            // Hard exit: the WPF dispatcher has unwound and a live render/manip thread can
            // otherwise keep the process alive after the window closes.
            try { Environment.Exit(0); } catch { }
        }

        /// <summary>
        /// Keys are handled in a fixed order: a pending keyboard rebind takes the key first, a
        /// pending pad rebind listens only for Escape, a focused TextBox keeps its typing, and only
        /// then do the keys navigate the menu.
        /// </summary>
        private void OnWindowKeyDown(object sender, KeyEventArgs e)
        {
            SetInputMode(false);

            if (_capturingKeySetting != null)
            {
                // With Alt held, and for F10, WPF reports Key.System and puts the real key in
                // SystemKey, so the key is unwrapped before it is mapped.
                Key k = e.Key == Key.System ? e.SystemKey : e.Key;
                if (k == Key.Escape) { CancelControlCapture(); SetControlsStatus("Rebind cancelled."); }
                else
                {
                    // An empty name means the key has no mapping, and capture stays open so the
                    // user can press another key or Esc.
                    string rexKey = WpfKeyToRexName(k);
                    if (!string.IsNullOrEmpty(rexKey))
                    {
                        // The binding is saved at once, and the string returned by the binder
                        // becomes the status text.
                        string res = BindKeyboardSlotClean(_capturingKeySetting, _capturingKeySlot, rexKey);
                        SaveControlsConfig();
                        SetControlsStatus(res);
                        CancelControlCapture();
                    }
                    else SetControlsStatus("Key '" + k.ToString() + "' is not supported; try another key or Esc.");
                }
                // Marking the key handled keeps it from also moving the menu selection or reaching
                // other controls.
                e.Handled = true;
                return;
            }
            // While a gamepad button is awaited, every key except Escape is ignored and left
            // unhandled; the button itself is caught in PollController.
            if (_capturingPadAction != null)
            {
                if (e.Key == Key.Escape) { CancelControlCapture(); SetControlsStatus("Controller rebind cancelled."); e.Handled = true; }
                return;
            }

            // A focused TextBox, such as the player name box, receives W, S and the arrow keys as
            // typing, not as menu moves.
            if (Keyboard.FocusedElement is System.Windows.Controls.TextBox) return;

            // The index passed can be one step past either end of the list, and SelectMenu
            // receives it unchanged.
            if (e.Key == Key.Up || e.Key == Key.W) { SelectMenu(_selectedIndex - 1); e.Handled = true; return; }
            if (e.Key == Key.Down || e.Key == Key.S) { SelectMenu(_selectedIndex + 1); e.Handled = true; return; }
            // The build and launch rows act immediately on Return, while other rows open their
            // page.
            if (e.Key == Key.Return)
            {
                string p = _menuItems[_selectedIndex].PageKey;
                if (p == "build") StartBuildAsync();
                else if (p == "launch") LaunchBuiltGame();
                else ActivateMenu(_selectedIndex);
                e.Handled = true;
                return;
            }
            // Escape cancels a running build or returns to the first menu row.
            if (e.Key == Key.Escape) { OnBackOrCancel(); e.Handled = true; return; }
        }

        // ---- Dual Input Mode logic (Mouse + Controller hover badges) ----

        private void OnWindowMouseMove(object sender, MouseEventArgs e)
        {
            // Only real mouse travel leaves controller mode, so a mouse that shifts slightly while
            // the pad is in use does not switch modes.
            Point pos = e.GetPosition(this);
            // A negative X marks that there is no earlier sample, so the first move only records
            // its position.
            if (_lastMousePos.X >= 0)
            {
                double dx = pos.X - _lastMousePos.X;
                double dy = pos.Y - _lastMousePos.Y;
                // The squared distance is compared with 64 to avoid a square root. A move of 6,6
                // gives 72 and switches modes, while a move of 5,5 gives 50 and does not.
                if (dx * dx + dy * dy > 64) // Deadzone > 8 px
                {
                    SetInputMode(false);
                }
            }
            // The reference point is updated on every event, so the 8 px threshold applies to each
            // event: a slow drift of a few pixels per event never switches modes.
            _lastMousePos = pos;
        }

        /// <summary>
        /// Called on every mouse move, key press and controller tick, so the early return keeps
        /// repeated calls to a single comparison.
        /// </summary>
        private void SetInputMode(bool controllerActive)
        {
            if (_controllerActive == controllerActive) return;
            _controllerActive = controllerActive;

            // Footer Prompts
            if (_footerControllerPrompts != null)
                _footerControllerPrompts.Visibility = _controllerActive ? Visibility.Visible : Visibility.Collapsed;
            if (_footerMousePrompts != null)
                _footerMousePrompts.Visibility = _controllerActive ? Visibility.Collapsed : Visibility.Visible;

            // Refresh menu item badges on mode switch
            for (int i = 0; i < _menuItems.Count; i++)
            {
                bool isSel = (i == _selectedIndex);
                // Only the selected row shows its badge, and only in controller mode. Hidden,
                // unlike Collapsed, keeps the badge's space so the rows do not shift.
                _menuItems[i].ButtonBadge.Visibility = (isSel && _controllerActive) ? Visibility.Visible : Visibility.Hidden;
            }
        }

        /// <summary>
        /// Slots 0 to 3 are tried in turn, and the first call that returns 0 wins. If the first
        /// entry point throws, the second is tried, and if that throws too the search ends with
        /// false.
        /// </summary>
        private static bool TryGetControllerState(out XINPUT_STATE activeState)
        {
            activeState = new XINPUT_STATE();
            for (uint i = 0; i < 4; i++) // Try all 4 controller slots for first active pad
            {
                // Every path that reaches the check below overwrites this value, so it only
                // satisfies definite assignment.
                uint res = 1167;
                try { res = XInputGetState14(i, out activeState); }
                catch
                {
                    try { res = XInputGetState13(i, out activeState); }
                    catch { return false; }
                }
                if (res == 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A DispatcherTimer ticks on the UI thread, so PollController can change controls
        /// directly. The 33 ms interval gives about 30 polls a second, and the timer stops when the
        /// window closes.
        /// </summary>
        private void StartControllerPolling()
        {
            _xinputTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
            _xinputTimer.Tick += (s, e) => PollController();
            _xinputTimer.Start();
            Closed += (s, e) => { if (_xinputTimer != null) _xinputTimer.Stop(); };
        }

        private void PollController()
        {
            XINPUT_STATE state;
            if (!TryGetControllerState(out state))
            {
                // Resetting the previous button and stick state means a button still held when a
                // pad reconnects counts as a new press.
                if (_controllerActive) SetInputMode(false);
                _prevPadButtons = 0;
                _prevStickDir = 0;
                return;
            }

            var gp = state.Gamepad;
            ushort pressed = gp.wButtons;
            // XInput's Y axis is positive upward, and up maps to -1 so it matches a decreasing
            // menu index. With the dead zone of 12000 out of ±32767, 20000 gives -1, -15000 gives
            // 1 and 5000 gives 0.
            int stickUp = gp.sThumbLY > 12000 ? -1 : (gp.sThumbLY < -12000 ? 1 : 0);

            // Switch to controller mode if any input active
            bool anyActive = pressed != 0 || stickUp != 0 || Math.Abs(gp.sThumbLX) > 12000 ||
                             gp.bLeftTrigger > 40 || gp.bRightTrigger > 40;
            // Triggers count as input above 40 out of 255. The switch to controller mode happens
            // even when the window is inactive.
            if (anyActive && !_controllerActive) SetInputMode(true);

            // Edge holds only the buttons that went down since the last tick: previous 0x1000 and
            // current 0x1010 give 0x0010, so a held button fires once.
            ushort edge = (ushort)(pressed & ~_prevPadButtons);
            // The stored state is updated before the IsActive check, so presses made while the
            // window lacks focus do not fire when focus returns.
            _prevPadButtons = pressed;

            if (!IsActive) return;

            // Handle controller capture for re-binding mode
            if (_capturingPadAction != null)
            {
                // Triggers are read by level above 120, not by edge, so a trigger already held
                // when capture starts binds at once. When several inputs are present, the first
                // match in this chain wins.
                string captureToken = null;
                if (gp.bRightTrigger > 120) captureToken = "RT";
                else if (gp.bLeftTrigger > 120) captureToken = "LT";
                else if ((edge & 0x1000) != 0) captureToken = "A";
                else if ((edge & 0x2000) != 0) captureToken = "B";
                else if ((edge & 0x4000) != 0) captureToken = "X";
                else if ((edge & 0x8000) != 0) captureToken = "Y";
                else if ((edge & 0x0100) != 0) captureToken = "LB";
                else if ((edge & 0x0200) != 0) captureToken = "RB";
                else if ((edge & 0x0040) != 0) captureToken = "LS";
                else if ((edge & 0x0080) != 0) captureToken = "RS";
                else if ((edge & 0x0010) != 0) captureToken = "START";
                else if ((edge & 0x0020) != 0) captureToken = "BACK";
                else if ((edge & 0x0001) != 0) captureToken = "DUP";
                else if ((edge & 0x0002) != 0) captureToken = "DDOWN";
                else if ((edge & 0x0004) != 0) captureToken = "DLEFT";
                else if ((edge & 0x0008) != 0) captureToken = "DRIGHT";

                // With no recognised input this tick, capture stays pending, and the return below
                // still blocks menu navigation.
                if (captureToken != null)
                {
                    // The binder's result message is shown after capture has been cleared and the
                    // controls saved.
                    string res = BindPadActionWithSwap(_capturingPadAction, captureToken);
                    SaveControlsConfig();
                    CancelControlCapture();
                    SetControlsStatus(res);
                }
                return;
            }

            // Menu navigation (D-pad or Left Stick with 220ms throttling)
            DateTime now = DateTime.UtcNow;
            // A D-pad press always moves. The stick moves when it first enters a direction, then
            // repeats once more than 220 ms have passed since the last move. At 33 ms ticks, the
            // seventh tick (231 ms) is the first to qualify, so a held stick steps about every 231
            // ms.
            bool navUp = (edge & 0x0001) != 0 || (stickUp == -1 && (_prevStickDir != -1 || (now - _lastPadNavTime).TotalMilliseconds > 220));
            bool navDown = (edge & 0x0002) != 0 || (stickUp == 1 && (_prevStickDir != 1 || (now - _lastPadNavTime).TotalMilliseconds > 220));
            // Stored after both checks so that they compare against the previous tick's direction.
            _prevStickDir = stickUp;

            // A navigation move ends the tick, so button edges from the same tick are not acted
            // on, because _prevPadButtons already records them.
            if (navUp)
            {
                SelectMenu(_selectedIndex - 1);
                _lastPadNavTime = now;
                return;
            }
            if (navDown)
            {
                SelectMenu(_selectedIndex + 1);
                _lastPadNavTime = now;
                return;
            }

            // Button Edges
            if ((edge & 0x1000) != 0) // A
            {
                // Only one button action runs per tick, in the priority A, B, X, Y. A mirrors
                // Return on the keyboard.
                string p = _menuItems[_selectedIndex].PageKey;
                if (p == "build") StartBuildAsync();
                else if (p == "launch") LaunchBuiltGame();
                else ActivateMenu(_selectedIndex);
            }
            else if ((edge & 0x2000) != 0) // B
            {
                OnBackOrCancel();
            }
            else if ((edge & 0x4000) != 0) // X
            {
                BrowseForDump();
            }
            else if ((edge & 0x8000) != 0) // Y
            {
                OpenOutputFolder();
            }
        }

        private void OnBackOrCancel()
        {
            // Both fields are required, so the disposed and nulled source after a build is never
            // cancelled.
            if (_isBuilding && _buildCts != null)
            {
                _buildCts.Cancel();
                AppendLog("[Builder] Build cancellation requested...");
            }
            else if (_selectedIndex != 0)
            {
                // At row 0 with no build running, back does nothing.
                SelectMenu(0);
            }
        }

        /// <summary>
        /// Only file drops show the copy cursor, and any other data shows the no-drop cursor.
        /// </summary>
        private void OnWindowDragOver(object sender, DragEventArgs e)
        {
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void OnWindowDrop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
            if (files != null && files.Length > 0)
            {
                // When several files are dropped, only the first is used.
                SetDumpPath(files[0]);
            }
        }

        private void BrowseForDump()
        {
            OpenFileDialog dlg = new OpenFileDialog
            {
                Title = "Select Legally Dumped Joy Ride Turbo Package or default.xex",
                Filter = "Xbox 360 Dumps (default.xex; STFS Package)|default.xex;*.xex;*.*|All Files|*.*"
            };
            // ShowDialog returns a nullable bool, and comparing with true rejects both cancel and
            // null.
            if (dlg.ShowDialog(this) == true)
            {
                SetDumpPath(dlg.FileName);
            }
        }

        private void SetDumpPath(string path)
        {
            if (Directory.Exists(path))
            {
                // A dropped folder is replaced by the default.xex inside it when one exists. A
                // folder without one then fails the File.Exists check below.
                string innerXex = Path.Combine(path, "default.xex");
                if (File.Exists(innerXex)) path = innerXex;
            }

            // Paths that do not exist are ignored silently and leave the previous selection
            // unchanged.
            if (File.Exists(path))
            {
                _dumpPath = path;
                _dumpKind = InspectDumpHeader(path);
                SelectMenu(0); // Auto-navigate back to Build Selection
                RefreshDumpUi();
                AppendLog($"[Dump] Selected: {path} (format: {_dumpKind})");
            }
        }
        /// <summary>
        /// Classifies a file by its first four bytes read as ASCII. "XEX2" gives XEX2, "LIVE",
        /// "PIRS" or "CON " (with a trailing space) give STFS, and StartBuildAsync accepts only
        /// those two results.
        /// </summary>
        private string InspectDumpHeader(string path)
        {
            try
            {
                byte[] header = new byte[4];
                using (FileStream fs = File.OpenRead(path))
                {
                    // A file shorter than four bytes is Unknown, and any I/O failure yields
                    // "Error", which also blocks the build.
                    if (fs.Read(header, 0, 4) < 4) return "Unknown";
                }
                string asc = Encoding.ASCII.GetString(header);
                if (asc == "XEX2") return "XEX2";
                if (asc == "LIVE" || asc == "PIRS" || asc == "CON ") return "STFS";
                return "Unknown";
            }
            catch { return "Error"; }
        }

        private void RefreshDumpUi()
        {
            // Returns early until CreateBuildPage has created the text blocks.
            if (_dumpTitleText == null) return;
            if (string.IsNullOrEmpty(_dumpPath))
            {
                _dumpTitleText.Text = "Drop your Xbox 360 Joy Ride Turbo dump here (or click to browse)";
                _dumpDetailText.Text = "Accepts legally dumped STFS XBLA package (5841125E) or extracted default.xex - stays 100% offline on your PC.";
                _dumpBadge.Background = B("#7A1A1A");
                _dumpBadgeText.Text = "NO DUMP";
            }
            else
            {
                // There are three display states: no dump, a recognised XEX2 or STFS dump, and
                // anything else, including "Unknown" and "Error".
                if (_dumpKind == "XEX2" || _dumpKind == "STFS")
                {
                    _dumpTitleText.Text = System.IO.Path.GetFileName(_dumpPath) + "  (" + (_dumpKind == "XEX2" ? "Extracted XEX2" : "XBLA STFS Package") + ")";
                    _dumpDetailText.Text = _dumpPath;
                    _dumpBadge.Background = B("#2E7D32");
                    _dumpBadgeText.Text = "VALID " + _dumpKind;
                }
                else
                {
                    _dumpTitleText.Text = "Unrecognized file: " + System.IO.Path.GetFileName(_dumpPath);
                    _dumpDetailText.Text = "Expected Xbox 360 XEX2 or STFS (LIVE/PIRS/CON) dump of Joy Ride Turbo (Title ID 5841125E).";
                    _dumpBadge.Background = B("#B03018");
                    _dumpBadgeText.Text = "INVALID";
                }
            }
        }
        private void RefreshFooterStatus()
        {
            if (_footerStatus == null) return;
            // "0" means no frame cap. Otherwise every ".0" is removed, so "60.0" becomes "60 FPS".
            string fps = _targetFps == "0" ? "Uncapped" : _targetFps.Replace(".0", "") + " FPS";
            // "3" and "1" have their own labels, and any other value, including an unset one,
            // shows as the 2× label.
            string res = _resScale == "3" ? "4K (3×)" : (_resScale == "1" ? "720p (1×)" : "1440p (2×)");
            var aa = new List<string>();
            if (_keepMsaa) aa.Add("4× MSAA");
            if (_fxaaMode == "fxaa") aa.Add("FXAA");
            else if (_fxaaMode == "fxaa_extreme") aa.Add("FXAA Extreme");
            // The active AA modes are joined with "+", for example "4× MSAA+FXAA", and an empty
            // list shows "No AA".
            string aaStr = aa.Count > 0 ? string.Join("+", aa) : "No AA";
            _footerStatus.Text = string.Format("{0}  ·  {1}  ·  {2}  ·  {3}", fps, res, aaStr, _gpuBackend.ToUpperInvariant());
        }

        private void LaunchBuiltGame()
        {
            // With no executable built, the launch is refused and the menu returns to the build
            // row.
            if (string.IsNullOrEmpty(_outputExe) || !File.Exists(_outputExe))
            {
                AppendLog("[Launch] Build joy_ride_turbo.exe first.");
                SelectMenu(0);
                return;
            }

            var args = new StringBuilder();
            // The resolution scale is passed for both axes through the repeated {1} placeholder.
            args.AppendFormat("--gpu.frame_limit={0} --gpu.resolution_scale_x={1} --gpu.resolution_scale_y={1} --gpu.driver={2} --gpu.xenos.swap_post_effect={3}",
                _targetFps, _resScale, _gpuBackend, _fxaaMode);
            args.AppendFormat(" --hid.drivers={0} --hid.vibration={1} --hid.left_stick_deadzone={2} --hid.right_stick_deadzone={2}",
                _padDriver, _padVibration ? "true" : "false", _padDeadzone);
            foreach (string[] def in KeyboardActionDefs)
            {
                // A saved binding wins over the default column. With nothing saved for keybind_x,
                // this appends " --hid.keybind_x=LShift".
                string bind = _keyBinds.ContainsKey(def[0]) ? _keyBinds[def[0]] : def[2];
                args.AppendFormat(" --hid.{0}={1}", def[0], bind);
            }
            // The D-pad always maps to numpad keys, and the left-stick press is passed with an
            // empty value.
            args.Append(" --hid.keybind_dpad_up=Numpad8 --hid.keybind_dpad_down=Numpad2 --hid.keybind_dpad_left=Numpad4 --hid.keybind_dpad_right=Numpad6 --hid.keybind_lstick_press=");
            string argLine = args.ToString();
            // The pad map can be empty, and in that case JRT_PAD_MAP is not set.
            string padMap = BuildPadMapString();

            // UseShellExecute must be false for the EnvironmentVariables set below to reach the
            // child process.
            var psi = new ProcessStartInfo
            {
                FileName = _outputExe,
                Arguments = argLine,
                WorkingDirectory = Path.GetDirectoryName(_outputExe),
                UseShellExecute = false
            };
            psi.EnvironmentVariables["JRT_KEEP_MSAA"] = _keepMsaa ? "1" : "0";
            string modelDir = GetEffectiveModelDataDir();
            psi.EnvironmentVariables["JRT_VERTEX_DUMP_OUT"] = modelDir;
            if (!string.IsNullOrEmpty(padMap)) psi.EnvironmentVariables["JRT_PAD_MAP"] = padMap;

            if (_playerNameBox != null)
            {
                string name = SanitizePlayerName(_playerNameBox.Text);
                // The name is sanitized first, and a name equal to "User" counts as no name, so
                // JRT_PLAYER_NAME is then left unset.
                _playerName = string.Equals(name, "User", StringComparison.Ordinal) ? "" : name;
            }
            if (!string.IsNullOrEmpty(_playerName)) psi.EnvironmentVariables["JRT_PLAYER_NAME"] = _playerName;

            try
            {
                // The ini file is written next to the executable. A write failure is ignored, and
                // the launch goes ahead with the flags and environment variables.
                string iniPath = Path.Combine(Path.GetDirectoryName(_outputExe), "jrt_controls.ini");
                File.WriteAllText(iniPath, BuildExeControlsIniText(padMap, modelDir));
            }
            catch { }

            AppendLog("[Launch] Starting: " + _outputExe + " " + argLine + (_keepMsaa ? " [JRT_KEEP_MSAA=1]" : "") + (!string.IsNullOrEmpty(padMap) ? " [JRT_PAD_MAP=" + padMap + "]" : ""));
            // The game is started without waiting for it, and the builder keeps running.
            Process.Start(psi);
        }

        private void OpenOutputFolder()
        {
            // Opens the built executable's folder when one exists, otherwise the port root. If
            // neither folder exists, nothing opens.
            string dir = !string.IsNullOrEmpty(_outputExe) && File.Exists(_outputExe) ? Path.GetDirectoryName(_outputExe) : _portRoot;
            if (Directory.Exists(dir))
            {
                Process.Start("explorer.exe", dir);
            }
        }

        /// <summary>
        /// Returns all five step markers to their neutral colours before the build's first step
        /// lights up.
        /// </summary>
        private void ResetSteps()
        {
            for (int i = 0; i < _stepDots.Count; i++)
            {
                _stepDots[i].Background = B("#323842");
                _stepDots[i].BorderBrush = B("#596270");
                _stepLabels[i].Foreground = B("#9CA6B2");
            }
            SetProgress(0, "Starting build...");
        }

        private void SetStepState(int idx, string state, double pct, string msg)
        {
            try
            {
                // The work is queued with BeginInvoke, so the method can be called from any
                // thread. Any other state string leaves the marker unchanged but still updates the
                // progress.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // An index outside the marker list is ignored.
                    if (idx >= 0 && idx < _stepDots.Count)
                    {
                        if (state == "active")
                        {
                            // amber active marker
                            _stepDots[idx].Background = B("#E88B00");
                            _stepDots[idx].BorderBrush = B("#FFE17D");
                            _stepLabels[idx].Foreground = B("#8C4800");
                        }
                        else if (state == "done")
                        {
                            // green done marker
                            _stepDots[idx].Background = B("#38A81E");
                            _stepDots[idx].BorderBrush = B("#8BF06A");
                            _stepLabels[idx].Foreground = B("#216A12");
                        }
                    }
                    SetProgress(pct, msg);
                }));
            }
            catch { }
        }

        /// <summary>
        /// The bar is two star columns with weights p and 100-p, so 45 gives 45*:55* and fills 45%
        /// of the width.
        /// </summary>
        private void SetProgress(double pct, string msg)
        {
            try
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Out-of-range values are clamped: -5 becomes 0 and 130 becomes 100.
                    double p = Math.Max(0, Math.Min(100, pct));
                    if (_progressFillCol != null && _progressRestCol != null)
                    {
                        _progressFillCol.Width = new GridLength(p, GridUnitType.Star);
                        _progressRestCol.Width = new GridLength(Math.Max(0, 100 - p), GridUnitType.Star);
                    }
                    _progressPctText.Text = $"{p:0}%";
                    _progressLabel.Text = msg;
                }));
            }
            catch { }
        }

        private void AppendLog(string line)
        {
            try
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Lines logged before the log box exists are dropped.
                    if (_logBox == null) return;
                    _logBox.AppendText(line + "\r\n");
                    _logBox.ScrollToEnd();
                }));
            }
            catch { }
        }

        /// <summary>
        /// Runs a tool with its stdout and stderr forwarded line by line to the log, and returns
        /// its exit code. Cancelling ct kills the process tree and faults the awaited task with a
        /// cancellation, which StartBuildAsync catches.
        /// </summary>
        private async Task<int> RunProcessAsync(string file, string args, string workDir, CancellationToken ct)
        {
            var tcs = new TaskCompletionSource<int>();
            using var p = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = file,
                    Arguments = args,
                    WorkingDirectory = workDir,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                },
                EnableRaisingEvents = true
            };
            // The handlers run on pipe reader threads, which is why AppendLog dispatches. Empty
            // lines, including the null that marks end of stream, are skipped.
            p.OutputDataReceived += (s, e) => { if (!string.IsNullOrEmpty(e.Data)) AppendLog(e.Data); };
            p.ErrorDataReceived += (s, e) => { if (!string.IsNullOrEmpty(e.Data)) AppendLog(e.Data); };
            // Exited fires only because EnableRaisingEvents is set. TrySetResult keeps a cancel
            // that races with it from throwing.
            p.Exited += (s, e) => tcs.TrySetResult(p.ExitCode);
            // Kill(true) ends the whole process tree, such as cmake's compiler children. The
            // registration is disposed on return, so a later cancel cannot touch the disposed
            // process.
            using var cancelRegistration = ct.Register(() => { try { if (!p.HasExited) p.Kill(true); } catch { } tcs.TrySetCanceled(); });
            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            // Completes with the exit code, or throws TaskCanceledException when the registration
            // above cancels the task.
            int exitCode = await tcs.Task;
            // Let the last output lines reach the log before the process and its pipes are disposed
            await p.WaitForExitAsync(ct);
            return exitCode;
        }

        private string CurrentDumpShortHash()
        {
            return ComputeShortSha256(_dumpPath);
        }

        /// <summary>
        /// Keeps the first 8 bytes of the SHA-256 digest. BitConverter gives "1F-A0-…", and
        /// removing dashes and lowercasing yields 16 hex characters such as "1fa0…".
        /// </summary>
        private static string ComputeShortSha256(string path)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                using (FileStream stream = File.OpenRead(path))
                {
                    byte[] hash = sha256.ComputeHash(stream);
                    return BitConverter.ToString(hash, 0, 8).Replace("-", "").ToLowerInvariant();
                }
            }
        }

        /// <summary>
        /// Creates the controls that the progress, log and dump methods update. The five step
        /// markers are added in the same order as the step indexes 0 to 4 that StartBuildAsync
        /// passes to SetStepState.
        /// </summary>
        private FrameworkElement CreateBuildPage()
        {
            var panel = new StackPanel();

            _dumpBadgeText = new TextBlock { FontFamily = FontMenu, FontSize = 15, FontWeight = FontWeights.Bold, FontStretch = FontStretches.Condensed, Foreground = Brushes.White };
            _dumpBadge = new Border { CornerRadius = new CornerRadius(3), Padding = new Thickness(9, 2, 9, 2), Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center, Child = _dumpBadgeText };
            _dumpTitleText = new TextBlock { FontFamily = new FontFamily("Segoe UI Bold"), FontSize = 13, Foreground = B("#2B2114"), TextTrimming = TextTrimming.CharacterEllipsis };
            _dumpDetailText = new TextBlock { FontFamily = new FontFamily("Segoe UI"), FontSize = 11.5, Foreground = B("#5A4C34"), TextWrapping = TextWrapping.Wrap };
            var dumpDock = new DockPanel();
            DockPanel.SetDock(_dumpBadge, Dock.Left);
            dumpDock.Children.Add(_dumpBadge);
            dumpDock.Children.Add(new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { _dumpTitleText, _dumpDetailText } });
            _dumpDropZone = new Border
            {
                Background = B("#FBF7E8"),
                BorderBrush = B("#B8A57B"),
                BorderThickness = new Thickness(1.6),
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(12, 10, 12, 10),
                Cursor = Cursors.Hand,
                Child = dumpDock
            };
            // A click opens the file dialog, and dropped files are handled by the window's drop
            // handler.
            _dumpDropZone.MouseLeftButtonDown += delegate { BrowseForDump(); };
            panel.Children.Add(_dumpDropZone);

            var stepsRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 8) };
            foreach (string step in new[] { "Verify Dump", "Extract", "Recompile", "Configure", "Compile" })
            {
                var dot = new Border { Width = 13, Height = 13, CornerRadius = new CornerRadius(6.5), BorderThickness = new Thickness(2), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
                var label = new TextBlock { Text = step, FontFamily = FontMenu, FontSize = 15, FontWeight = FontWeights.Bold, FontStretch = FontStretches.Condensed, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 18, 0) };
                _stepDots.Add(dot);
                _stepLabels.Add(label);
                stepsRow.Children.Add(dot);
                stepsRow.Children.Add(label);
            }
            panel.Children.Add(stepsRow);

            _progressLabel = new TextBlock { FontFamily = new FontFamily("Segoe UI Semibold"), FontSize = 11.8, Foreground = B("#2C2215") };
            _progressPctText = new TextBlock { FontFamily = FontMenu, FontSize = 15, FontWeight = FontWeights.Bold, Foreground = B("#6E1A12") };
            var progressRow = new DockPanel { Margin = new Thickness(0, 0, 0, 3) };
            DockPanel.SetDock(_progressPctText, Dock.Right);
            progressRow.Children.Add(_progressPctText);
            progressRow.Children.Add(_progressLabel);
            panel.Children.Add(progressRow);

            // Weights of 0* and 100* start the bar empty, and SetProgress adjusts them later.
            _progressFillCol = new ColumnDefinition { Width = new GridLength(0, GridUnitType.Star) };
            _progressRestCol = new ColumnDefinition { Width = new GridLength(100, GridUnitType.Star) };
            var bar = new Grid { Height = 14 };
            bar.ColumnDefinitions.Add(_progressFillCol);
            bar.ColumnDefinitions.Add(_progressRestCol);
            _progressFill = new Border { CornerRadius = new CornerRadius(2), Background = new LinearGradientBrush(C("#8BF06A"), C("#2E9A18"), 90) };
            bar.Children.Add(_progressFill);
            panel.Children.Add(new Border { Background = B("#E5DEC3"), BorderBrush = B("#B8A57B"), BorderThickness = new Thickness(1.3), CornerRadius = new CornerRadius(3), Padding = new Thickness(1), Child = bar });
            // Both calls queue work with BeginInvoke and run in order, so "Ready to build."
            // replaces the "Starting build..." text set by ResetSteps.
            ResetSteps();
            SetProgress(0, "Ready to build.");

            // The log is not focusable, so clicking it never gives a TextBox focus, which would
            // otherwise stop the keyboard menu navigation.
            _logBox = new TextBox
            {
                IsReadOnly = true,
                Focusable = false,
                Height = 150,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 11,
                Background = B("#FBF7E8"),
                Foreground = B("#241B10"),
                BorderBrush = B("#B8A57B"),
                BorderThickness = new Thickness(1.3),
                Padding = new Thickness(6, 4, 6, 4),
                Margin = new Thickness(0, 10, 0, 10)
            };
            panel.Children.Add(_logBox);

            var actions = new StackPanel { Orientation = Orientation.Horizontal };
            // The button starts a build, or cancels the one in progress.
            _buildActionBtn = CreateActionButton("Build PC Port", "#2E9A18", "#1C630C", delegate
            {
                if (_isBuilding) OnBackOrCancel();
                else StartBuildAsync();
            });
            actions.Children.Add(_buildActionBtn);
            _launchQuickBtn = CreateActionButton("Launch Game", "#2874A6", "#1B4F72", LaunchBuiltGame);
            _launchQuickBtn.Margin = new Thickness(10, 0, 0, 0);
            // Enabled only if an executable already exists when the page is created. A successful
            // build enables it later.
            _launchQuickBtn.IsEnabled = File.Exists(_outputExe);
            actions.Children.Add(_launchQuickBtn);
            panel.Children.Add(actions);

            return CreateThemedCard("Build PC Port", panel);
        }

        private async void StartBuildAsync()
        {
            // Each check returns with a log line and leaves no state changed.
            if (_isBuilding) return;
            if (_dumpKind != "XEX2" && _dumpKind != "STFS")
            {
                AppendLog("[Build] Select a valid Joy Ride Turbo dump (STFS package or default.xex) first.");
                return;
            }
            if (string.IsNullOrEmpty(_sdkRoot))
            {
                AppendLog("[Build] ReXGlue SDK not found (rexglue-sdk\\win-amd64\\bin\\rexglue.exe) - see Installed Requirements.");
                return;
            }
            // Either Visual Studio or cmake.exe on PATH is enough, and RunCMakeAsync uses Visual
            // Studio's environment when it is found.
            string vsPath = FindVisualStudioPath();
            string cmakeExe = FindOnPath("cmake.exe");
            if (string.IsNullOrEmpty(vsPath) && string.IsNullOrEmpty(cmakeExe))
            {
                AppendLog("[Build] Neither Visual Studio nor cmake.exe was found - see Installed Requirements.");
                return;
            }

            // _isBuilding is set before the first await, so a second start from the button, Return
            // or pad A is rejected.
            _isBuilding = true;
            _buildCts = new CancellationTokenSource();
            CancellationToken ct = _buildCts.Token;
            _buildActionBtn.Content = "Cancel Build";
            ResetSteps();
            try
            {
                string dump = _dumpPath;
                SetStepState(0, "active", 2, "Verifying dump...");
                // Hashing runs on the thread pool to keep the UI responsive, and the hash is only
                // logged.
                string hash = await Task.Run(() => CurrentDumpShortHash());
                AppendLog("[Verify] " + _dumpKind + " dump " + dump + " (sha256 " + hash + ")");
                SetStepState(0, "done", 10, "Dump verified.");

                // Cancellation is checked between steps and inside every tool run, but the hashing
                // above cannot be interrupted.
                ct.ThrowIfCancellationRequested();
                SetStepState(1, "active", 12, "Extracting default.xex...");
                string extractDir = Path.Combine(_portRoot, "extracted");
                string xexTarget = Path.Combine(extractDir, "default.xex");
                if (_dumpKind == "STFS")
                {
                    int count = await Task.Run(() => StfsPackage.ExtractAll(dump, extractDir));
                    AppendLog("[Extract] " + count + " files extracted from the STFS package to " + extractDir);
                }
                else if (!string.Equals(Path.GetFullPath(dump), Path.GetFullPath(xexTarget), StringComparison.OrdinalIgnoreCase))
                {
                    Directory.CreateDirectory(extractDir);
                    await Task.Run(() => File.Copy(dump, xexTarget, true));
                    AppendLog("[Extract] Copied " + dump + " to " + xexTarget);
                }
                else
                {
                    AppendLog("[Extract] The dump already is " + xexTarget);
                }
                SetStepState(1, "done", 20, "default.xex ready.");

                SetStepState(2, "active", 22, "Recompiling PowerPC code with ReXGlue...");
                // Runs from the port root, so the manifest name is resolved relative to that
                // folder.
                await RunBuildToolAsync("Recompile", Path.Combine(_sdkRoot, "bin", "rexglue.exe"), "codegen joy_ride_turbo_manifest.toml", ct);
                SetStepState(2, "done", 45, "Recompiled.");

                // ReXGlue projects find the SDK through REXSDK; child processes inherit it
                Environment.SetEnvironmentVariable("REXSDK", _sdkRoot);
                SetStepState(3, "active", 47, "Configuring CMake (win-amd64)...");
                await RunCMakeAsync("Configure", "--preset win-amd64", vsPath, cmakeExe, ct);
                SetStepState(3, "done", 55, "Configured.");

                SetStepState(4, "active", 57, "Compiling joy_ride_turbo.exe...");
                await RunCMakeAsync("Compile", "--build out/build/win-amd64 --config Release", vsPath, cmakeExe, ct);
                SetStepState(4, "done", 100, "Build complete.");

                // The executable is looked for where the win-amd64 Release build places it. A zero
                // exit code without this file is logged but does not count as a failure.
                string exe = Path.Combine(_portRoot, "out", "build", "win-amd64", "Release", "joy_ride_turbo.exe");
                if (File.Exists(exe))
                {
                    _outputExe = exe;
                    SaveControlsConfig();
                    _launchQuickBtn.IsEnabled = true;
                    AppendLog("[Build] Done: " + exe);
                }
                else
                {
                    AppendLog("[Build] The build finished but " + exe + " was not found.");
                }
            }
            catch (OperationCanceledException)
            {
                // This also catches the TaskCanceledException raised by RunProcessAsync, because
                // it derives from OperationCanceledException.
                AppendLog("[Build] Build cancelled.");
                SetProgress(0, "Build cancelled.");
            }
            catch (Exception ex)
            {
                // A non-zero tool exit reaches this handler as the InvalidOperationException
                // thrown by RunBuildToolAsync.
                AppendLog("[Build] Build failed: " + ex.Message);
                SetProgress(0, "Build failed: " + ex.Message);
            }
            finally
            {
                _isBuilding = false;
                // Disposing and nulling here makes OnBackOrCancel skip cancellation once the build
                // has ended.
                _buildCts.Dispose();
                _buildCts = null;
                _buildActionBtn.Content = "Build PC Port";
            }
        }

        private async Task RunBuildToolAsync(string step, string file, string args, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            AppendLog("[" + step + "] " + file + " " + args);
            int code = await RunProcessAsync(file, args, _portRoot, ct);
            // Any non-zero exit code is turned into an exception, which stops the remaining steps.
            if (code != 0)
            {
                throw new InvalidOperationException(step + " step exited with code " + code + ".");
            }
        }

        // Inside Visual Studio's developer environment (its CMake, Ninja and clang-cl on PATH) when there is one
        private Task RunCMakeAsync(string step, string cmakeArgs, string vsPath, string cmakeExe, CancellationToken ct)
        {
            // Without Visual Studio, cmake.exe from PATH runs directly with the current
            // environment.
            if (string.IsNullOrEmpty(vsPath))
            {
                return RunBuildToolAsync(step, cmakeExe, cmakeArgs, ct);
            }
            string devCmd = Path.Combine(vsPath, "Common7", "Tools", "VsDevCmd.bat");
            // /s makes cmd strip only the outermost quotes, which keeps the quoted batch path
            // intact. The && runs cmake only if VsDevCmd succeeds, inside the environment it set
            // up.
            return RunBuildToolAsync(step, "cmd.exe", "/s /c \"\"" + devCmd + "\" -arch=amd64 -host_arch=amd64 && cmake " + cmakeArgs + "\"", ct);
        }

        /// <summary>
        /// The card starts empty, and RefreshToolchainUi fills it.
        /// </summary>
        private FrameworkElement CreateToolchainPage()
        {
            _toolchainList = new StackPanel();
            return CreateThemedCard("Installed Requirements", _toolchainList);
        }

        private void RefreshToolchainUi()
        {
            string vsPath = FindVisualStudioPath();
            string manifest = Path.Combine(_portRoot, "joy_ride_turbo_manifest.toml");
            // The rows are rebuilt from scratch on each call, so repeated refreshes do not pile up
            // duplicates.
            _toolchainList.Children.Clear();
            AddRequirementRow("ReXGlue SDK", _sdkRoot, "Put the ReXGlue SDK in rexglue-sdk\\win-amd64 (with bin\\rexglue.exe) inside the port folder.");
            AddRequirementRow("Port workspace", File.Exists(manifest) ? manifest : "", "Run the builder from the port folder that holds joy_ride_turbo_manifest.toml.");
            AddRequirementRow("Visual Studio", vsPath, "Install Visual Studio 2022 with the \"Desktop development with C++\" workload.");
            AddRequirementRow("CMake", FindBuildTool("cmake.exe", vsPath, @"Common7\IDE\CommonExtensions\Microsoft\CMake\CMake\bin"), "Install CMake, or Visual Studio's \"C++ CMake tools for Windows\".");
            AddRequirementRow("Ninja", FindBuildTool("ninja.exe", vsPath, @"Common7\IDE\CommonExtensions\Microsoft\CMake\Ninja"), "Install Ninja, or Visual Studio's \"C++ CMake tools for Windows\".");
            AddRequirementRow("clang-cl", FindBuildTool("clang-cl.exe", vsPath, @"VC\Tools\Llvm\x64\bin"), "Install Visual Studio's \"C++ Clang Compiler for Windows\" (or LLVM).");
        }

        private void AddRequirementRow(string name, string foundPath, string installHint)
        {
            // An empty path means missing. The row then shows the install hint instead of the
            // path.
            bool found = !string.IsNullOrEmpty(foundPath);
            var dock = new DockPanel();
            var badge = new Border
            {
                Width = 78,
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(0, 2, 0, 2),
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Background = found ? B("#2E7D32") : B("#7A1A1A"),
                Child = new TextBlock { Text = found ? "FOUND" : "MISSING", FontFamily = FontMenu, FontSize = 14, FontWeight = FontWeights.Bold, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center }
            };
            DockPanel.SetDock(badge, Dock.Left);
            dock.Children.Add(badge);
            dock.Children.Add(new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = name, FontFamily = new FontFamily("Segoe UI Bold"), FontSize = 12.5, Foreground = B("#2B2114") },
                    new TextBlock { Text = found ? foundPath : installHint, FontFamily = new FontFamily("Segoe UI"), FontSize = 11.2, Foreground = found ? B("#322616") : B("#8A4200"), TextWrapping = TextWrapping.Wrap }
                }
            });
            _toolchainList.Children.Add(new Border
            {
                Background = B("#F4EDD6"),
                BorderBrush = B("#C9B78C"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 4, 8, 4),
                Margin = new Thickness(0, 0, 0, 5),
                Child = dock
            });
        }

        // On PATH, else bundled under the Visual Studio found
        private static string FindBuildTool(string exe, string vsPath, string vsSubDir)
        {
            string onPath = FindOnPath(exe);
            // A PATH hit returns at once. When nothing is on PATH and Visual Studio is absent, the
            // empty miss is returned.
            if (onPath != "" || string.IsNullOrEmpty(vsPath)) return onPath;
            string bundled = Path.Combine(vsPath, vsSubDir, exe);
            return File.Exists(bundled) ? bundled : "";
        }

        private static string FindOnPath(string exe)
        {
            string p = Environment.GetEnvironmentVariable("PATH") ?? "";
            foreach (string s in p.Split(';'))
            {
                // Empty entries, such as one from a trailing ';', are skipped, and the others are
                // trimmed.
                if (string.IsNullOrWhiteSpace(s)) continue;
                // Entries that Path.Combine rejects throw and are skipped.
                try { string c = Path.Combine(s.Trim(), exe); if (File.Exists(c)) return c; } catch { }
            }
            // Returns an empty string rather than null, which FindBuildTool compares against.
            return "";
        }

        private static string FindVisualStudioPath()
        {
            string vswhereExe = @"C:\Program Files (x86)\Microsoft Visual Studio\Installer\vswhere.exe";
            // vswhere is expected only at its fixed installer location, and without it Visual
            // Studio counts as absent.
            if (!File.Exists(vswhereExe)) return "";
            try
            {
                // -latest picks the newest installation and prints only its folder. Each call
                // starts vswhere again.
                using var p = Process.Start(new ProcessStartInfo
                {
                    FileName = vswhereExe,
                    Arguments = "-latest -property installationPath",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                });
                // Output is read to the end before waiting, so a full pipe cannot stall vswhere.
                // Empty output means no installation was found.
                string path = p.StandardOutput.ReadToEnd().Trim();
                p.WaitForExit(3000);
                return path;
            }
            catch { return ""; }
        }
    }
}
