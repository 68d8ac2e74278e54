/*
 * Builds the "Graphics & Frame Rate" settings card, and loads and saves the builder's own ini file
 * of keyboard binds, pad binds, pad options, profile fields and graphics choices. Each pill group
 * writes its pick straight into a field through a callback and only marks the page as unsaved.
 * Nothing is written to disk until Save Settings, or a model-data button, calls
 * SaveControlsConfig. That call also writes a shorter jrt_controls.ini beside the built game
 * executable. LoadControlsConfig only overwrites kb. and pad. actions already in the bind
 * dictionaries, so InitDefaultControls has to fill them first. The remaining helpers turn WPF keys
 * and pad tokens into stored names and split or join two-slot key binds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace JoyRideTurboBuilder
{
    public partial class BuilderWindow : Window
    {
        /// <summary>
        /// Assembles the card top to bottom: frame rate, resolution and API side by side, the two
        /// anti-aliasing groups, the model-data folder row, then the action row with Launch, Save
        /// and a status line.
        /// </summary>
        private FrameworkElement CreateOptionsPage()
        {
            var panel = new StackPanel();
            // Shared by every graphics pill callback. It only flags the page as unsaved, because
            // the picks live in fields until SaveControlsConfig persists them. _gfxStatusText is
            // assigned near the end of this method, so the null check covers any call made before
            // it exists.
            Action markGfxDirty = delegate()
            {
                RefreshFooterStatus();
                if (_gfxStatusText != null)
                {
                    _gfxStatusText.Text = "Unsaved graphics changes - click Save Settings to keep them for future launches.";
                    _gfxStatusText.Foreground = B("#8A4200");
                }
            };

            // Each choice is "value|label". The value is what gets stored and compared, so "0"
            // stands for Uncapped. If _targetFps matches no value exactly, no pill starts
            // highlighted.
            panel.Children.Add(MakeOptionGroup("Target Frame Rate (Physics & Race Clock 1.0× Synced)", new string[]{"120.0|120 FPS (Default)", "144.0|144 FPS", "165.0|165 FPS", "240.0|240 FPS", "60.0|60 FPS", "30.0|30 FPS (Xbox 360)", "0|Uncapped"}, _targetFps, delegate(string val)
            {
                _targetFps = val;
                markGfxDirty();
            }));

            var gfxGrid = new Grid();
            gfxGrid.Margin = new Thickness(0, 0, 0, 2);
            // Star widths 60 and 40 split the row 60%/40%, with resolution on the left and API on
            // the right.
            gfxGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60, GridUnitType.Star) });
            gfxGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40, GridUnitType.Star) });

            var gfxRes = MakeOptionGroup("Internal Render Resolution", new string[]{"2|1440p (2×)", "3|2160p (3× 4K)", "1|720p (1×)"}, _resScale, delegate(string val)
            {
                _resScale = val;
                markGfxDirty();
            });
            Grid.SetColumn(gfxRes, 0);
            gfxGrid.Children.Add(gfxRes);

            var gfxBackend = MakeOptionGroup("Graphics API", new string[]{"d3d12|Direct3D 12", "vulkan|Vulkan"}, _gpuBackend, delegate(string val)
            {
                _gpuBackend = val;
                markGfxDirty();
            });
            Grid.SetColumn(gfxBackend, 1);
            gfxGrid.Children.Add(gfxBackend);

            panel.Children.Add(gfxGrid);

            var antiAliasingGrid = new Grid();
            antiAliasingGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50, GridUnitType.Star) });
            antiAliasingGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50, GridUnitType.Star) });

            var fxaaOpt = MakeOptionGroup("FXAA Post-Process AA", new string[]{"fxaa|FXAA", "fxaa_extreme|FXAA Extreme", "none|Off"}, _fxaaMode, delegate(string val)
            {
                _fxaaMode = val;
                markGfxDirty();
            });
            Grid.SetColumn(fxaaOpt, 0);
            antiAliasingGrid.Children.Add(fxaaOpt);

            // MSAA is kept as a bool, so it is mapped to the pill values "4x"/"off" here and
            // mapped back in the callback.
            var msaaOpt = MakeOptionGroup("Hardware MSAA", new string[]{"off|Off (1× · Fast)", "4x|4× MSAA (Heavy)"}, _keepMsaa ? "4x" : "off", delegate(string val)
            {
                _keepMsaa = val == "4x";
                markGfxDirty();
            });
            Grid.SetColumn(msaaOpt, 1);
            antiAliasingGrid.Children.Add(msaaOpt);

            panel.Children.Add(antiAliasingGrid);

            var modelDataPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            modelDataPanel.Children.Add(new TextBlock
            {
                Text = "Model Data Save Location (In-Game F9 Start / Stop Recorder)",
                FontFamily = new FontFamily("Segoe UI Bold"),
                FontSize = 12.5,
                Foreground = B("#2B2114"),
                Margin = new Thickness(0, 0, 0, 4)
            });

            var modelDataBorder = new Border
            {
                Background = B("#F4EDD6"),
                BorderBrush = B("#B8A57B"),
                BorderThickness = new Thickness(1.3),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 4, 6, 4)
            };
            var modelDataDock = new DockPanel();
            var modelDataButtons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            modelDataButtons.Children.Add(MakeSmallPresetPill("Browse...", BrowseModelDataDir));
            modelDataButtons.Children.Add(MakeSmallPresetPill("Open", OpenModelDataDir));
            // Clearing _modelDataDir makes GetEffectiveModelDataDir fall back to the derived
            // folder. Unlike the graphics pills, this change is saved at once.
            modelDataButtons.Children.Add(MakeSmallPresetPill("Default", delegate()
            {
                _modelDataDir = "";
                SaveControlsConfig();
                RefreshModelDataDirUi();
            }));
            // The buttons are docked right and added before the path text, so the text, as the
            // last child, fills the remaining width and trims with an ellipsis.
            DockPanel.SetDock(modelDataButtons, Dock.Right);
            modelDataDock.Children.Add(modelDataButtons);

            // Kept in a field so that RefreshModelDataDirUi can update the shown path after Browse
            // or Default.
            _modelDataDirText = new TextBlock
            {
                Text = GetEffectiveModelDataDir(),
                FontFamily = new FontFamily("Consolas"),
                FontSize = 11,
                Foreground = B("#322616"),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 0, 8, 0)
            };
            modelDataDock.Children.Add(_modelDataDirText);

            modelDataBorder.Child = modelDataDock;
            modelDataPanel.Children.Add(modelDataBorder);
            panel.Children.Add(modelDataPanel);

            var actionRow = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
            var launchButton = CreateActionButton("Launch Joy Ride Turbo", "#2E9A18", "#1C630C", LaunchBuiltGame);
            launchButton.Padding = new Thickness(20, 10, 20, 10);
            launchButton.FontSize = 15;
            launchButton.VerticalAlignment = VerticalAlignment.Center;
            launchButton.Margin = new Thickness(10, 0, 0, 0);
            // Right-docked children stack inward in the order they are added, so Launch sits at
            // the far right, Save to its left, and the status text fills what is left.
            DockPanel.SetDock(launchButton, Dock.Right);
            actionRow.Children.Add(launchButton);

            var applyGfxButton = CreateActionButton("Save Settings", "#2874A6", "#1B4F72", delegate()
            {
                // The result is false when SaveControlsConfig hit any exception, and that picks
                // which message and colour are shown below.
                bool saved = SaveControlsConfig();
                if (_gfxStatusText != null)
                {
                    // Builds a short summary from the stored values. For example, _targetFps
                    // "144.0" loses ".0" and becomes "144 FPS", and _resScale "3" becomes "4K".
                    // Any resolution value other than "3" or "1" is shown as 1440p.
                    string resMode = _resScale == "3" ? "4K" : (_resScale == "1" ? "720p" : "1440p");
                    string fpsMode = _targetFps == "0" ? "Uncapped" : (_targetFps.Replace(".0", "") + " FPS");
                    string apiMode = _gpuBackend == "vulkan" ? "Vulkan" : "D3D12";
                    string aaMode = _fxaaMode == "fxaa_extreme" ? "FXAA Extreme" : (_fxaaMode == "none" ? "FXAA Off" : "FXAA");
                    string msaaMode = _keepMsaa ? "4x MSAA" : "1x MSAA";
                    _gfxStatusText.Text = saved
                        ? "Saved! (" + resMode + ", " + fpsMode + ", " + apiMode + ", " + aaMode + ", " + msaaMode + ") - applies to Builder & direct launches."
                        : "Not saved - builder_controls.ini or the game's jrt_controls.ini could not be written (read-only folder or file in use?).";
                    _gfxStatusText.Foreground = B(saved ? "#1C630C" : "#8A4200");
                }
            });
            applyGfxButton.Padding = new Thickness(16, 10, 16, 10);
            applyGfxButton.FontSize = 14.5;
            applyGfxButton.VerticalAlignment = VerticalAlignment.Center;
            applyGfxButton.Margin = new Thickness(12, 0, 0, 0);
            DockPanel.SetDock(applyGfxButton, Dock.Right);
            actionRow.Children.Add(applyGfxButton);
            _gfxStatusText = new TextBlock
            {
                Text = "Tip: Click Save Settings to keep your resolution, FPS, API, and AA preferences across restarts and direct launches.",
                FontFamily = new FontFamily("Segoe UI Semibold"),
                FontSize = 11.4,
                Foreground = B("#5A4C34"),
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            actionRow.Children.Add(_gfxStatusText);

            panel.Children.Add(actionRow);

            return CreateThemedCard("Graphics & Frame Rate", panel);
        }

        /// <summary>
        /// Returns a labelled WrapPanel of pills that behaves like a radio group. Every choice must
        /// contain a '|', because parts[1] is read without a check. The picked value goes to
        /// onPick, and the caller decides what to store.
        /// </summary>
        private UIElement MakeOptionGroup(string label, string[] choices, string current, Action<string> onPick)
        {
            var group = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
            group.Children.Add(new TextBlock
            {
                Text = label,
                FontFamily = new FontFamily("Segoe UI Bold"),
                FontSize = 13,
                Foreground = B("#2B2114"),
                Margin = new Thickness(0, 0, 0, 6)
            });

            var wrap = new WrapPanel();
            // Every pill's click handler shares this list, so each click can restyle all the pills
            // in the group.
            var pills = new List<Border>();

            foreach (string item in choices)
            {
                var parts = item.Split('|');
                string itemValue = parts[0];
                string itemLabel = parts[1];
                // An exact, case-sensitive string match decides which pill starts selected.
                bool isSelected = itemValue == current;

                var pill = new Border
                {
                    Tag = itemValue,
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(11, 5, 11, 5),
                    Margin = new Thickness(0, 0, 7, 6),
                    Cursor = Cursors.Hand,
                    BorderThickness = new Thickness(1.5),
                    Background = isSelected ? B("#DE8304") : B("#EFE6CB"),
                    BorderBrush = isSelected ? B("#8A4200") : B("#B8A57B"),
                    Child = new TextBlock
                    {
                        Text = itemLabel,
                        FontFamily = FontMenu,
                        FontSize = 15.0,
                        FontWeight = FontWeights.Bold,
                        FontStretch = FontStretches.Condensed,
                        Foreground = isSelected ? Brushes.White : B("#2A2216"),
                        Effect = isSelected ? new DropShadowEffect { Color = Colors.Black, BlurRadius = 2, ShadowDepth = 1, Opacity = 0.75 } : null
                    }
                };

                pills.Add(pill);

                // Restyles every pill, highlighting only the clicked one, then reports the value
                // this pill's closure captured. Clicking the pill that is already selected still
                // calls onPick.
                pill.MouseLeftButtonDown += delegate
                {
                    foreach (var opt in pills)
                    {
                        bool isChosen = opt == pill;
                        opt.Background = isChosen ? B("#DE8304") : B("#EFE6CB");
                        opt.BorderBrush = isChosen ? B("#8A4200") : B("#B8A57B");
                        TextBlock txt = opt.Child as TextBlock;
                        if (txt != null)
                        {
                            txt.Foreground = isChosen ? Brushes.White : B("#2A2216");
                            txt.Effect = isChosen ? new DropShadowEffect { Color = Colors.Black, BlurRadius = 2.0, ShadowDepth = 1.0, Opacity = 0.75 } : null;
                        }
                    }
                    onPick(itemValue);
                };

                wrap.Children.Add(pill);
            }

            group.Children.Add(wrap);
            return group;
        }

        /// <summary>
        /// Turns a stored pad token into a display label. Tokens not listed here, such as the face
        /// buttons, are shown unchanged.
        /// </summary>
        private static string FormatPadToken(string tok)
        {
            switch (tok)
            {
                case "RT": return "RT (Right Trigger)";
                case "LT": return "LT (Left Trigger)";
                case "LB": return "LB";
                case "RB": return "RB";
                case "LS": return "L-Stick Click";
                case "RS": return "R-Stick Click";
                case "START": return "Start";
                case "BACK": return "Back";
                case "DUP": return "D-Pad Up";
                case "DDOWN": return "D-Pad Down";
                case "DLEFT": return "D-Pad Left";
                case "DRIGHT": return "D-Pad Right";
                default: return tok;
            }
        }

        /// <summary>
        /// The builder ini sits in the builder application's base folder, not beside the built
        /// game.
        /// </summary>
        private string GetControlsIniPath()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "builder_controls.ini");
        }

        /// <summary>
        /// Resets all binds and pad options to defaults. Element 0 of each definition is the action
        /// key and element 2 its default value. This must run before LoadControlsConfig, which only
        /// overwrites actions that are already present.
        /// </summary>
        private void InitDefaultControls()
        {
            _keyBinds.Clear();
            foreach (var def in KeyboardActionDefs)
                _keyBinds[def[0]] = def[2];

            _padBinds.Clear();
            foreach (var def in PadActionDefs)
                _padBinds[def[0]] = def[2];

            _padVibration = true;
            _padDeadzone = "0.05";
            _padDriver = "sdl3";
        }

        /// <summary>
        /// The path is chosen in order: an explicit _modelDataDir, then the built executable's
        /// folder, then the port root's Release build folder, with "vertex_dumps" added to the last
        /// two. For example, _outputExe "C:\g\jrt.exe" gives "C:\g\vertex_dumps". A whitespace-only
        /// _modelDataDir counts as unset.
        /// </summary>
        private string GetEffectiveModelDataDir()
        {
            if (!string.IsNullOrWhiteSpace(_modelDataDir))
                return _modelDataDir;

            string baseDir = !string.IsNullOrEmpty(_outputExe)
                ? Path.GetDirectoryName(_outputExe)
                : Path.Combine(_portRoot, "out", "build", "win-amd64", "Release");

            return Path.Combine(baseDir, "vertex_dumps");
        }

        private void RefreshModelDataDirUi()
        {
            if (_modelDataDirText != null)
                _modelDataDirText.Text = GetEffectiveModelDataDir();
        }

        private void BrowseModelDataDir()
        {
            // Uses the Windows Forms folder dialog. The current folder is preselected only when it
            // exists, and cancelling or an empty pick leaves the setting unchanged.
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                dialog.Description = "Choose where F9 Model / Vertex Glitch Data files are saved:";
                string current = GetEffectiveModelDataDir();
                if (System.IO.Directory.Exists(current))
                    dialog.SelectedPath = current;

                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(dialog.SelectedPath))
                {
                    _modelDataDir = dialog.SelectedPath;
                    // Saved at once, so jrt_controls.ini beside the built exe also gets the new
                    // folder.
                    SaveControlsConfig();
                    RefreshModelDataDirUi();
                    AppendLog("[ModelData] Save location set to: " + _modelDataDir);
                }
            }
        }

        private void OpenModelDataDir()
        {
            string dir = GetEffectiveModelDataDir();
            try
            {
                // Creating the folder first lets Explorer open a folder that has not been written
                // yet. Any failure is swallowed, so the button simply does nothing.
                System.IO.Directory.CreateDirectory(dir);
                Process.Start("explorer.exe", dir);
            }
            catch { }
        }

        /// <summary>
        /// Applies a builder ini over the current in-memory values. A missing file keeps them as
        /// they are. Unknown keys and rejected values are ignored. An exception stops the loop but
        /// keeps the lines already applied.
        /// </summary>
        private void LoadControlsConfig()
        {
            string path = GetControlsIniPath();
            if (!File.Exists(path))
                return;

            try
            {
                string[] lines = File.ReadAllLines(path);
                foreach (string raw in lines)
                {
                    string line = raw.Trim();
                    if (string.IsNullOrEmpty(line) || line.StartsWith("#"))
                        continue;

                    int eq = line.IndexOf('=');
                    // Skips lines that have no '=' or that begin with one. Only the first '='
                    // splits the line, so "kb.X=W,Up" gives action "X" and value "W,Up".
                    if (eq <= 0)
                        continue;

                    string key = line.Substring(0, eq).Trim();
                    string val = line.Substring(eq + 1).Trim();

                    if (key.StartsWith("kb."))
                    {
                        string action = key.Substring(3);
                        if (_keyBinds.ContainsKey(action))
                            _keyBinds[action] = val;
                    }
                    else if (key.StartsWith("pad."))
                    {
                        string action = key.Substring(4);
                        // A pad bind is accepted only if the action already exists and the token
                        // is listed in PadTokenOrder.
                        if (_padBinds.ContainsKey(action) && Array.IndexOf(PadTokenOrder, val) >= 0)
                            _padBinds[action] = val;
                    }
                    else if (key == "vibration")
                    {
                        // Any value other than "false" or "0" turns vibration on, including an
                        // empty one.
                        _padVibration = !(val == "false" || val == "0");
                    }
                    else if (key == "deadzone")
                    {
                        // The deadzone string is stored exactly as written in the file.
                        _padDeadzone = val;
                    }
                    else if (key == "driver")
                    {
                        if (val == "sdl3" || val == "xinput")
                            _padDriver = val;
                    }
                    else if (key == "model_data_dir")
                    {
                        _modelDataDir = val;
                    }
                    else if (key == "avatar_gamertag")
                    {
                        _avatarGamertag = val;
                    }
                    else if (key == "player_name")
                    {
                        _playerName = SanitizePlayerName(val);
                    }
                    else if (key == "target_fps")
                    {
                        // These whitelists match the pill values in CreateOptionsPage, so every
                        // loaded value has a pill to highlight.
                        if (val == "120.0" || val == "144.0" || val == "165.0" || val == "240.0" || val == "60.0" || val == "30.0" || val == "0")
                            _targetFps = val;
                    }
                    else if (key == "res_scale")
                    {
                        if (val == "1" || val == "2" || val == "3")
                            _resScale = val;
                    }
                    else if (key == "gpu_backend")
                    {
                        if (val == "d3d12" || val == "vulkan")
                            _gpuBackend = val;
                    }
                    else if (key == "fxaa_mode")
                    {
                        if (val == "fxaa" || val == "fxaa_extreme" || val == "none")
                            _fxaaMode = val;
                    }
                    else if (key == "keep_msaa")
                    {
                        // Unlike vibration, only "true" or "1" enables this, and anything else
                        // turns it off.
                        _keepMsaa = (val == "true" || val == "1");
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Text for the game-side jrt_controls.ini, with CRLF line ends. It holds the compact pad
        /// map, the resolved model-data folder, the profile fields and the graphics values. Null
        /// fields fall back to the same defaults that SaveControlsConfig writes.
        /// </summary>
        private string BuildExeControlsIniText(string padMap, string modelDataDir)
        {
            return "pad_map=" + (padMap ?? "") + "\r\n" +
                   "model_data_dir=" + (modelDataDir ?? "") + "\r\n" +
                   "avatar_gamertag=" + (_avatarGamertag ?? "") + "\r\n" +
                   "player_name=" + (_playerName ?? "") + "\r\n" +
                   "target_fps=" + (_targetFps ?? "120.0") + "\r\n" +
                   "res_scale=" + (_resScale ?? "2") + "\r\n" +
                   "gpu_backend=" + (_gpuBackend ?? "d3d12") + "\r\n" +
                   "fxaa_mode=" + (_fxaaMode ?? "fxaa") + "\r\n" +
                   "keep_msaa=" + (_keepMsaa ? "true" : "false") + "\r\n";
        }

        /// <summary>
        /// Keeps only printable ASCII (codes 32 to 126) and stops at 15 kept characters. Dropped
        /// characters do not count toward the limit. The final Trim removes a space left at the
        /// cut. For example, "  Ann\tB " becomes "AnnB", and whitespace-only input gives "".
        /// </summary>
        private static string SanitizePlayerName(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return "";

            string trimmed = raw.Trim();
            var sb = new System.Text.StringBuilder(15);
            foreach (char c in trimmed)
            {
                if (c >= 32 && c <= 126)
                {
                    sb.Append(c);
                    if (sb.Length >= 15)
                        break;
                }
            }

            return sb.ToString().Trim();
        }

        /// <summary>
        /// Writes every keyboard and pad action in definition order, using the default when a bind
        /// is missing, followed by the options. When the built executable exists, it also writes
        /// jrt_controls.ini beside it. Any exception returns false, even if the builder ini was
        /// already written.
        /// </summary>
        private bool SaveControlsConfig()
        {
            try
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("# Joy Ride Turbo PC Port - Controls Configuration");

                foreach (var def in KeyboardActionDefs)
                {
                    string current = _keyBinds.ContainsKey(def[0]) ? _keyBinds[def[0]] : def[2];
                    sb.AppendLine("kb." + def[0] + "=" + current);
                }

                foreach (var def in PadActionDefs)
                {
                    string current = _padBinds.ContainsKey(def[0]) ? _padBinds[def[0]] : def[2];
                    sb.AppendLine("pad." + def[0] + "=" + current);
                }

                sb.AppendLine("vibration=" + (_padVibration ? "true" : "false"));
                sb.AppendLine("deadzone=" + _padDeadzone);
                sb.AppendLine("driver=" + _padDriver);
                sb.AppendLine("model_data_dir=" + (_modelDataDir ?? ""));
                sb.AppendLine("avatar_gamertag=" + (_avatarGamertag ?? ""));
                sb.AppendLine("player_name=" + (_playerName ?? ""));
                sb.AppendLine("target_fps=" + (_targetFps ?? "120.0"));
                sb.AppendLine("res_scale=" + (_resScale ?? "2"));
                sb.AppendLine("gpu_backend=" + (_gpuBackend ?? "d3d12"));
                sb.AppendLine("fxaa_mode=" + (_fxaaMode ?? "fxaa"));
                sb.AppendLine("keep_msaa=" + (_keepMsaa ? "true" : "false"));

                File.WriteAllText(GetControlsIniPath(), sb.ToString());

                // jrt_controls.ini stores the resolved folder from GetEffectiveModelDataDir rather
                // than the raw _modelDataDir, which may be empty.
                if (!string.IsNullOrEmpty(_outputExe) && File.Exists(_outputExe))
                {
                    string exeCtrl = Path.Combine(Path.GetDirectoryName(_outputExe), "jrt_controls.ini");
                    File.WriteAllText(exeCtrl, BuildExeControlsIniText(BuildPadMapString(), GetEffectiveModelDataDir()));
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Lists only the pad actions bound to something other than their own name, as comma-joined
        /// "action=token" pairs. For example, A bound to B gives "A=B". An action bound to itself,
        /// or a missing action, is left out, and with no such binds the result is "".
        /// </summary>
        private string BuildPadMapString()
        {
            var parts = new List<string>();
            foreach (var def in PadActionDefs)
            {
                string action = def[0];
                string current = _padBinds.ContainsKey(action) ? _padBinds[action] : action;
                if (current != action)
                    parts.Add(action + "=" + current);
            }
            return string.Join(",", parts.ToArray());
        }

        /// <summary>
        /// Always returns exactly two slots, primary and alternate, with "" for missing ones. Empty
        /// entries are skipped and entries past the second are dropped. For example, " W , ,Up,X"
        /// gives ["W", "Up"].
        /// </summary>
        private static string[] SplitKeySlots(string csv)
        {
            var items = new List<string>();
            if (!string.IsNullOrWhiteSpace(csv))
            {
                foreach (string p in csv.Split(','))
                {
                    string t = p.Trim();
                    if (!string.IsNullOrEmpty(t))
                        items.Add(t);
                }
            }

            return new string[]
            {
                items.Count > 0 ? items[0] : "",
                items.Count > 1 ? items[1] : ""
            };
        }

        /// <summary>
        /// The reverse of SplitKeySlots. The alternate is dropped when it equals the primary,
        /// ignoring case, so ("w", "W") gives "w". With no primary, the alternate is stored alone.
        /// </summary>
        private static string JoinKeySlots(string primary, string alt)
        {
            var items = new List<string>();
            if (!string.IsNullOrWhiteSpace(primary))
                items.Add(primary.Trim());
            if (!string.IsNullOrWhiteSpace(alt))
            {
                if (!string.Equals(alt.Trim(), (primary != null ? primary.Trim() : ""), StringComparison.OrdinalIgnoreCase))
                    items.Add(alt.Trim());
            }
            return string.Join(",", items.ToArray());
        }

        /// <summary>
        /// Maps a WPF key to the name stored in binds, or returns null when the key cannot be
        /// bound. Key.System is reported for Alt-modified presses, so it is rejected rather than
        /// guessed.
        /// </summary>
        private static string WpfKeyToRexName(Key key)
        {
            if (key == Key.System)
                return null;

            if (key >= Key.A && key <= Key.Z)
                return key.ToString();

            // Digit keys use their numeric offset, so D7 becomes "7" rather than the enum name
            // "D7".
            if (key >= Key.D0 && key <= Key.D9)
                return (key - Key.D0).ToString();

            if (key >= Key.F1 && key <= Key.F12)
                return key.ToString();

            // NumPad3 becomes "Numpad3", by adding the offset as a number.
            if (key >= Key.NumPad0 && key <= Key.NumPad9)
                return "Numpad" + (key - Key.NumPad0);

            switch (key)
            {
                case Key.Space: return "Space";
                case Key.Enter: return "Return";
                case Key.Tab: return "Tab";
                case Key.Back: return "Backspace";
                case Key.Escape: return "Escape";
                case Key.Delete: return "Delete";
                case Key.Insert: return "Insert";
                case Key.Home: return "Home";
                case Key.End: return "End";
                case Key.PageUp: return "PageUp";
                case Key.PageDown: return "PageDown";
                case Key.Left: return "Left";
                case Key.Right: return "Right";
                case Key.Up: return "Up";
                case Key.Down: return "Down";
                case Key.LeftShift: return "LShift";
                case Key.RightShift: return "RShift";
                case Key.LeftCtrl: return "LControl";
                case Key.RightCtrl: return "RControl";
                case Key.LeftAlt: return "LAlt";
                case Key.RightAlt: return "RAlt";
                // These Oem names follow the US keyboard layout: Oem3 is the backtick key, Oem1
                // the semicolon, and so on.
                case Key.Oem3: return "Backtick";
                case Key.OemMinus: return "Minus";
                case Key.OemPlus: return "Plus";
                case Key.OemComma: return "Comma";
                case Key.OemPeriod: return "Period";
                case Key.Oem1: return "Semicolon";
                case Key.Oem2: return "Slash";
                case Key.Oem5: return "Backslash";
                case Key.Oem4: return "LBracket";
                case Key.Oem6: return "RBracket";
                case Key.Oem7: return "Quote";
                case Key.Add: return "NumpadPlus";
                case Key.Subtract: return "NumpadMinus";
                case Key.Multiply: return "NumpadStar";
                case Key.Divide: return "NumpadSlash";
                default: return null;
            }
        }
    }
}
