/*
 * Builds the Controls page of the builder window and keeps its keyboard and gamepad binding
 * editors in step with the _keyBinds and _padBinds maps. CreateControlsPage creates the pills once
 * and records them in _kbBindPills and _padBindPills. Click handlers and presets then change the
 * maps, call SaveControlsConfig and call RefreshControlsUi, which repaints every recorded pill
 * from the maps and the capture fields. Left-clicking a pill only arms a capture by setting
 * _capturingKeySetting/_capturingKeySlot or _capturingPadAction, and CancelControlCapture disarms
 * it before other changes. Keyboard binds drop the same key from other actions, while gamepad
 * binds swap tokens with whichever action already holds them.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace JoyRideTurboBuilder
{
    public partial class BuilderWindow : Window
    {
            /// <summary>
            /// Builds the page top to bottom: a header with the reset button and two tab pills, the
            /// keyboard panel, the gamepad panel and a footer. Only the keyboard panel starts
            /// visible, which matches the keyboard tab pill being created as active. Both pill
            /// dictionaries are cleared before they are refilled, so a rebuilt page keeps no
            /// handles to detached pills. RefreshControlsUi runs last to replace the placeholder
            /// pill texts with the current bindings.
            /// </summary>
            private FrameworkElement CreateControlsPage()
        {
            var root = new StackPanel();

            var headRow = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            var resetBtn = new Border
            {
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(10, 4, 10, 4),
                Cursor = Cursors.Hand,
                BorderThickness = new Thickness(1.4),
                Background = B("#EFE6CB"),
                BorderBrush = B("#B8A57B"),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = "Reset Defaults",
                    FontFamily = FontMenu,
                    FontSize = 14,
                    FontWeight = FontWeights.Bold,
                    FontStretch = System.Windows.FontStretches.Condensed,
                    Foreground = B("#6E1A12"),
                },
            };
            // Capture is cancelled first so no pill is left showing "Press...". Defaults are then
            // restored, persisted and repainted in that order, so the saved configuration and the
            // pills show the same bindings.
            resetBtn.MouseLeftButtonDown += delegate
            {
                CancelControlCapture();
                InitDefaultControls();
                SaveControlsConfig();
                RefreshControlsUi();
                SetControlsStatus("Restored default keyboard & controller bindings.");
            };
            // The reset button is docked right before the tab strip is added, so the tab strip, as
            // the DockPanel's last child, fills the remaining width.
            DockPanel.SetDock(resetBtn, Dock.Right);
            headRow.Children.Add(resetBtn);

            var subTabs = new StackPanel { Orientation = Orientation.Horizontal };
            _controlsKbTabBtn = MakeTabPill("Keyboard Controls", true, delegate { SwitchControlsTab(false); });
            _controlsPadTabBtn = MakeTabPill("Controller / Gamepad", false, delegate { SwitchControlsTab(true); });
            subTabs.Children.Add(_controlsKbTabBtn);
            subTabs.Children.Add(_controlsPadTabBtn);
            headRow.Children.Add(subTabs);
            root.Children.Add(headRow);

            // The preset row and the scrolling grid share one host, so a single Visibility change
            // hides or shows the whole keyboard editor.
            var kbHost = new StackPanel();
            var kbPresetRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            kbPresetRow.Children.Add(new TextBlock
            {
                Text = "Preset:",
                FontFamily = new FontFamily("Segoe UI Bold"),
                FontSize = 11.5,
                Foreground = B("#4A3D28"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
            });
            // Writes each keyboard action's third definition field into _keyBinds as its binding.
            // Gamepad bindings and any setting not listed in KeyboardActionDefs are left
            // untouched.
            kbPresetRow.Children.Add(MakeSmallPresetPill("WASD + Arrows (Default)", delegate
            {
                CancelControlCapture();
                foreach (var def in KeyboardActionDefs)
                {
                    _keyBinds[def[0]] = def[2];
                }
                SaveControlsConfig();
                RefreshControlsUi();
                SetControlsStatus("Applied WASD + Arrows keyboard preset.");
            }));
            // Overwrites nineteen named settings outright, and any other keyboard setting keeps
            // the binding it had. Some values carry two comma-separated keys and some only one.
            // Right trigger and left-stick up get the same keys, as do left trigger and left-stick
            // down, which is the sharing AreKeyboardActionsPaired allows.
            kbPresetRow.Children.Add(MakeSmallPresetPill("Arrows + Z/X/C Arcade", delegate
            {
                CancelControlCapture();
                _keyBinds["keybind_right_trigger"] = "Up,W";
                _keyBinds["keybind_left_trigger"] = "Down,S";
                _keyBinds["keybind_lstick_left"] = "Left,A";
                _keyBinds["keybind_lstick_right"] = "Right,D";
                _keyBinds["keybind_x"] = "Z,LShift";
                _keyBinds["keybind_b"] = "X,Space";
                _keyBinds["keybind_a"] = "C,Return";
                _keyBinds["keybind_y"] = "V";
                _keyBinds["keybind_left_shoulder"] = "Q";
                _keyBinds["keybind_right_shoulder"] = "F";
                _keyBinds["keybind_back"] = "R";
                _keyBinds["keybind_start"] = "Escape";
                _keyBinds["keybind_lstick_up"] = "Up,W";
                _keyBinds["keybind_lstick_down"] = "Down,S";
                _keyBinds["keybind_rstick_left"] = "J";
                _keyBinds["keybind_rstick_right"] = "L";
                _keyBinds["keybind_rstick_up"] = "I";
                _keyBinds["keybind_rstick_down"] = "K";
                _keyBinds["keybind_rstick_press"] = "H";
                SaveControlsConfig();
                RefreshControlsUi();
                SetControlsStatus("Applied Arrows + Z/X/C arcade keyboard preset.");
            }));
            kbHost.Children.Add(kbPresetRow);

            var kbScroll = new ScrollViewer
            {
                MaxHeight = 242,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            };
            // Two-column grid with one row per keyboard action; each row holds the action label
            // and two key slots.
            var kbGrid = new UniformGrid { Columns = 2 };
            _kbBindPills.Clear();
            foreach (var def in KeyboardActionDefs)
            {
                var setting = def[0];
                var actionLabel = def[1];
                var rowPanel = new Border
                {
                    Background = B("#F4EDD6"),
                    BorderBrush = B("#C9B78C"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(8, 3, 6, 3),
                    Margin = new Thickness(0, 0, 6, 3),
                };
                var rowDock = new DockPanel();
                var slotsPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                var slot1 = MakeBindSlotPill(setting, 0);
                var slot2 = MakeBindSlotPill(setting, 1);
                slot2.Margin = new Thickness(4, 0, 0, 0);
                slotsPanel.Children.Add(slot1);
                slotsPanel.Children.Add(slot2);
                // Both slot pills are stored per setting in slot order, so RefreshControlsUi can
                // index them as pills[0] and pills[1] to match the two slots returned by
                // SplitKeySlots.
                _kbBindPills[setting] = new[] { slot1, slot2 };
                // Docking the slots right before adding the label lets the label take only the
                // remaining width and be cut with an ellipsis instead of pushing the slots out of
                // the row.
                DockPanel.SetDock(slotsPanel, Dock.Right);
                rowDock.Children.Add(slotsPanel);
                rowDock.Children.Add(new TextBlock
                {
                    Text = actionLabel,
                    FontFamily = new FontFamily("Segoe UI Semibold"),
                    FontSize = 12,
                    Foreground = B("#241B10"),
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                });
                rowPanel.Child = rowDock;
                kbGrid.Children.Add(rowPanel);
            }
            kbScroll.Content = kbGrid;
            kbHost.Children.Add(kbScroll);
            _controlsKbPanel = kbHost;
            root.Children.Add(_controlsKbPanel);

            // The gamepad panel is built collapsed; only SwitchControlsTab makes it visible.
            var padHost = new StackPanel { Visibility = Visibility.Collapsed };
            var padPresetRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
            padPresetRow.Children.Add(new TextBlock
            {
                Text = "Preset:",
                FontFamily = new FontFamily("Segoe UI Bold"),
                FontSize = 11.5,
                Foreground = B("#4A3D28"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 4),
            });
            // Each preset pill passes an id to ApplyPadPreset. "default" matches none of the
            // override branches there, so it yields the plain per-action defaults.
            padPresetRow.Children.Add(MakeSmallPresetPill("Xbox 360 Default", delegate { ApplyPadPreset("default"); }));
            padPresetRow.Children.Add(MakeSmallPresetPill("LB=Drift / RB=Boost", delegate { ApplyPadPreset("shoulder_drift"); }));
            padPresetRow.Children.Add(MakeSmallPresetPill("Classic Arcade (A=Gas, X=Brake)", delegate { ApplyPadPreset("classic"); }));
            padPresetRow.Children.Add(MakeSmallPresetPill("Bumpers (RB=Gas, LB=Brake)", delegate { ApplyPadPreset("bumpers"); }));
            padHost.Children.Add(padPresetRow);

            var padScroll = new ScrollViewer
            {
                MaxHeight = 205,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            };
            var padGrid = new UniformGrid { Columns = 2 };
            _padBindPills.Clear();
            foreach (var def in PadActionDefs)
            {
                var logical = def[0];
                var actionLabel = def[1];
                var rowPanel = new Border
                {
                    Background = B("#F4EDD6"),
                    BorderBrush = B("#C9B78C"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(8, 3, 6, 3),
                    Margin = new Thickness(0, 0, 6, 3),
                };
                var rowDock = new DockPanel();
                // One pill per gamepad action, keyed by the action's logical name, which also
                // counts as its token while the action has no entry in _padBinds.
                var slot = MakePadBindPill(logical);
                _padBindPills[logical] = slot;
                DockPanel.SetDock(slot, Dock.Right);
                rowDock.Children.Add(slot);
                rowDock.Children.Add(new TextBlock
                {
                    Text = actionLabel,
                    FontFamily = new FontFamily("Segoe UI Semibold"),
                    FontSize = 12,
                    Foreground = B("#241B10"),
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                });
                rowPanel.Child = rowDock;
                padGrid.Children.Add(rowPanel);
            }
            padScroll.Content = padGrid;
            padHost.Children.Add(padScroll);

            // The tuning host must exist before RebuildPadTuningRow runs, because that method
            // returns at once while the field is null.
            _padTuningHost = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
            RebuildPadTuningRow();
            padHost.Children.Add(_padTuningHost);

            // Kept in a field so SwitchControlsTab can toggle its visibility against the keyboard
            // panel.
            _controlsPadPanel = padHost;
            root.Children.Add(_controlsPadPanel);

            var footer = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            var launchBtn = CreateActionButton("Launch Joy Ride Turbo", "#2E9A18", "#1C630C", LaunchBuiltGame);
            launchBtn.Padding = new Thickness(20, 8, 20, 8);
            launchBtn.FontSize = 15;
            launchBtn.Margin = new Thickness(12, 0, 0, 0);
            DockPanel.SetDock(launchBtn, Dock.Right);
            footer.Children.Add(launchBtn);
            // Stored in a field so SetControlsStatus can replace the text; until this assignment
            // SetControlsStatus has nothing to write to and does nothing.
            _controlsStatusText = new TextBlock
            {
                Text = "Click any key slot to rebind (right-click to clear). In-game F9 dumps 3D model/vertex glitch data.",
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 11.5,
                Foreground = B("#5A4C34"),
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
            };
            footer.Children.Add(_controlsStatusText);
            root.Children.Add(footer);

            // Replaces the placeholder pill texts ("-" and the logical names) with the actual
            // bindings and capture styling before the card is returned.
            RefreshControlsUi();
            return CreateThemedCard("Controls - Keyboard & Controller", root);
        }

        #region Controls (Keyboard & Controller)

        /// <summary>
        /// Creates a header tab pill whose look depends on active. StyleTabPill applies the same
        /// two looks later, so a style change here must be mirrored there. The click action runs on
        /// left mouse down, not on release.
        /// </summary>
        private Border MakeTabPill(string caption, bool active, Action onClick)
        {
            var pill = new Border
            {
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(14, 5, 14, 5),
                Margin = new Thickness(0, 0, 8, 0),
                Cursor = Cursors.Hand,
                BorderThickness = new Thickness(1.5),
                Background = active ? B("#DE8304") : B("#EFE6CB"),
                BorderBrush = active ? B("#8A4200") : B("#B8A57B"),
                Child = new TextBlock
                {
                    Text = caption,
                    FontFamily = FontMenu,
                    FontSize = 15.5,
                    FontWeight = FontWeights.Bold,
                    FontStretch = System.Windows.FontStretches.Condensed,
                    Foreground = active ? Brushes.White : B("#2A2216"),
                    Effect = active ? new DropShadowEffect
                    {
                        Color = Colors.Black,
                        BlurRadius = 2,
                        ShadowDepth = 1,
                        Opacity = 0.75,
                    } : null,
                },
            };
            pill.MouseLeftButtonDown += delegate { onClick(); };
            return pill;
        }

        /// <summary>
        /// A preset button that highlights on hover and restores its base background on leave; its
        /// action runs on left mouse down.
        /// </summary>
        private Border MakeSmallPresetPill(string caption, Action onClick)
        {
            var pill = new Border
            {
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(9, 2, 9, 2),
                Margin = new Thickness(0, 0, 6, 4),
                Cursor = Cursors.Hand,
                BorderThickness = new Thickness(1.2),
                Background = B("#EFE6CB"),
                BorderBrush = B("#B8A57B"),
                Child = new TextBlock
                {
                    Text = caption,
                    FontFamily = new FontFamily("Segoe UI Semibold"),
                    FontSize = 11,
                    Foreground = B("#322616"),
                },
            };
            pill.MouseEnter += delegate { pill.Background = B("#F5DCA0"); };
            pill.MouseLeave += delegate { pill.Background = B("#EFE6CB"); };
            pill.MouseLeftButtonDown += delegate { onClick(); };
            return pill;
        }

        // Just the bind pill itself (single key).
        private Border MakeBindSlotPill(string setting, int slot)
        {
            // slot is 0 or 1 and selects one of the two key slots of the setting's binding. The
            // text starts as "-" until RefreshControlsUi fills it.
            var pill = new Border
            {
                MinWidth = 62,
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(7, 2, 7, 2),
                Cursor = Cursors.Hand,
                BorderThickness = new Thickness(1.3),
                Background = B("#EFE6CB"),
                BorderBrush = B("#B8A57B"),
                Child = new TextBlock
                {
                    Text = "-",
                    FontFamily = new FontFamily("Consolas"),
                    FontSize = 11,
                    FontWeight = FontWeights.Bold,
                    Foreground = B("#241B10"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                },
            };
            // Only arms capture for this setting and slot and repaints, so the pill shows
            // "Press..."; no binding changes here. Marking the event handled keeps the click from
            // also reaching the enclosing row.
            pill.MouseLeftButtonDown += (s, e) =>
            {
                CancelControlCapture();
                _capturingKeySetting = setting;
                _capturingKeySlot = slot;
                RefreshControlsUi();
                SetControlsStatus("Press any keyboard key to bind (Esc to cancel)...");
                e.Handled = true;
            };
            // A setting with no entry is treated as an empty binding. Only the clicked slot is
            // blanked and the other keeps its key: with "Up" in slot 0 and "W" in slot 1,
            // right-clicking slot 1 leaves "Up" alone in slot 0.
            pill.MouseRightButtonDown += (s, e) =>
            {
                CancelControlCapture();
                // Right-click clears that key slot.
                var current = _keyBinds.ContainsKey(setting) ? _keyBinds[setting] : "";
                var slots = SplitKeySlots(current);
                slots[slot] = "";
                _keyBinds[setting] = JoinKeySlots(slots[0], slots[1]);
                SaveControlsConfig();
                RefreshControlsUi();
                SetControlsStatus("Cleared key slot.");
                e.Handled = true;
            };
            return pill;
        }

        // Single bind pill that can hold any one gamepad token.
        private Border MakePadBindPill(string logical)
        {
            // The pill starts out showing the logical name; RefreshControlsUi replaces it with the
            // formatted bound token.
            var pill = new Border
            {
                MinWidth = 108,
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(8, 2, 8, 2),
                Cursor = Cursors.Hand,
                BorderThickness = new Thickness(1.3),
                Background = B("#EFE6CB"),
                BorderBrush = B("#B8A57B"),
                Child = new TextBlock
                {
                    Text = logical,
                    FontFamily = new FontFamily("Consolas"),
                    FontSize = 11,
                    FontWeight = FontWeights.Bold,
                    Foreground = B("#241B10"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                },
            };
            // Arms gamepad capture for this action. Calling CancelControlCapture first clears any
            // keyboard or pad capture, so at most one capture is armed at a time.
            pill.MouseLeftButtonDown += (s, e) =>
            {
                CancelControlCapture();
                _capturingPadAction = logical;
                RefreshControlsUi();
                SetControlsStatus("Press any controller button/trigger (or right-click to cycle, Esc to cancel)...");
                e.Handled = true;
            };
            // Right-click cycles through every supported gamepad token.
            pill.MouseRightButtonDown += (s, e) =>
            {
                CancelControlCapture();
                // An action with no entry counts as holding its own logical name. If that token is
                // not in PadTokenOrder, IndexOf gives -1, and (-1 + 1) % Length selects the first
                // token. From the last token, the modulo wraps back to index 0.
                var current = _padBinds.ContainsKey(logical) ? _padBinds[logical] : logical;
                var idx = Array.IndexOf(PadTokenOrder, current);
                var next = PadTokenOrder[(idx + 1) % PadTokenOrder.Length];
                // Cycling goes through the same swap rule as any rebind, so stepping onto a token
                // another action holds hands that action this pill's previous token.
                var swapMsg = BindPadActionWithSwap(logical, next);
                SaveControlsConfig();
                RefreshControlsUi();
                SetControlsStatus(swapMsg);
                e.Handled = true;
            };
            return pill;
        }

        /// <summary>
        /// Recreates the vibration, deadzone and driver groups from the current _padVibration,
        /// _padDeadzone and _padDriver values, so the shown selection follows those fields.
        /// RefreshControlsUi calls it on every repaint, and it does no work until _padTuningHost
        /// exists.
        /// </summary>
        private void RebuildPadTuningRow()
        {
            if (_padTuningHost == null) return;
            _padTuningHost.Children.Clear();
            var tuneGrid = new Grid();
            // Star widths of 28, 44 and 28 give the deadzone group, which has the most options, 44
            // percent of the row and the other two groups 28 percent each.
            tuneGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28, GridUnitType.Star) });
            tuneGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44, GridUnitType.Star) });
            tuneGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28, GridUnitType.Star) });

            // Vibration is held as a bool. The current state is passed in as "on" or "off", and a
            // selected value of "on" maps to true while any other value maps to false.
            var vibrationGroup = MakeOptionGroup("Vibration", new[] { "on|On", "off|Off" }, _padVibration ? "on" : "off", delegate(string v)
            {
                _padVibration = v == "on";
                SaveControlsConfig();
                SetControlsStatus("Controller vibration " + (_padVibration ? "enabled." : "disabled."));
            });
            Grid.SetColumn(vibrationGroup, 0);
            tuneGrid.Children.Add(vibrationGroup);
            // The deadzone is kept as the option's string value, for example "0.10", and goes into
            // the status line unchanged.
            var deadzoneGroup = MakeOptionGroup("Stick Deadzone", new[] { "0.0|0%", "0.05|5%", "0.10|10%", "0.15|15%", "0.20|20%" }, _padDeadzone, delegate(string v)
            {
                _padDeadzone = v;
                SaveControlsConfig();
                SetControlsStatus("Controller stick deadzone set to " + v + ".");
            });
            Grid.SetColumn(deadzoneGroup, 1);
            tuneGrid.Children.Add(deadzoneGroup);
            // The driver value is stored as given and only upper-cased for the message, so "sdl3"
            // is shown as "SDL3".
            var driverGroup = MakeOptionGroup("Input Driver", new[] { "sdl3|SDL3", "xinput|XInput" }, _padDriver, delegate(string v)
            {
                _padDriver = v;
                SaveControlsConfig();
                SetControlsStatus("Controller driver set to " + v.ToUpperInvariant() + ".");
            });
            Grid.SetColumn(driverGroup, 2);
            tuneGrid.Children.Add(driverGroup);
            _padTuningHost.Children.Add(tuneGrid);
        }

        /// <summary>
        /// Linear search of PadActionDefs for the display label. A name with no definition comes
        /// back unchanged, so messages still show something readable.
        /// </summary>
        private string GetPadActionLabel(string logical)
        {
            foreach (var def in PadActionDefs)
            {
                if (def[0] != logical) continue;
                return def[1];
            }
            return logical;
        }

        /// <summary>
        /// The same search over KeyboardActionDefs; a setting key with no definition is returned as
        /// its own label.
        /// </summary>
        private string GetKeyboardActionLabel(string setting)
        {
            foreach (var def in KeyboardActionDefs)
            {
                if (def[0] != setting) continue;
                return def[1];
            }
            return setting;
        }

        // Swap-on-collision bind for gamepad actions (rebinding to a token
        // already owned by another action trades assignments instead of leaving two actions fighting over one button).
        private string BindPadActionWithSwap(string logical, string picked)
        {
            // An action with no entry holds its own logical name as its token. When the picked
            // token differs, the first other action holding it, in PadActionDefs order, receives
            // this action's old token, and the scan stops. Example: binding action X to "A" while
            // action A still holds "A" sets A to "X" and X to "A", and the message names A's label
            // as the swap partner.
            var oldToken = _padBinds.ContainsKey(logical) ? _padBinds[logical] : logical;
            string swappedWith = null;

            if (oldToken != picked)
            {
                foreach (var def in PadActionDefs)
                {
                    var otherLogical = def[0];
                    if (otherLogical == logical) continue;
                    var otherToken = _padBinds.ContainsKey(otherLogical) ? _padBinds[otherLogical] : otherLogical;
                    if (otherToken != picked) continue;
                    _padBinds[otherLogical] = oldToken;
                    swappedWith = def[1];
                    break;
                }
            }

            // The picked token is stored even when it equals the old one, which makes an implicit
            // binding explicit without changing how RefreshControlsUi draws it.
            _padBinds[logical] = picked;
            var actionLabel = GetPadActionLabel(logical);
            if (swappedWith == null)
            {
                return "Bound " + actionLabel + " -> " + FormatPadToken(picked) + ".";
            }
            return "Bound " + actionLabel + " -> " + FormatPadToken(picked) + " (swapped with " + swappedWith + ").";
        }

        // Keyboard action pairs which legitimately share a physical key,
        // so binding one does not clear the other.
        private static bool AreKeyboardActionsPaired(string a, string b)
        {
            // Each pair is listed in both orders so the answer does not depend on argument order.
            // Only these two pairs share keys; every other combination returns false.
            if (a == "keybind_right_trigger" && b == "keybind_lstick_up") return true;
            if (a == "keybind_lstick_up" && b == "keybind_right_trigger") return true;
            if (a == "keybind_left_trigger" && b == "keybind_lstick_down") return true;
            if (a == "keybind_lstick_down" && b == "keybind_left_trigger") return true;
            return false;
        }

        /// <summary>
        /// Removes rexKey, compared without case, from both slots of every other keyboard action
        /// except one paired with setting, and collects the labels of the actions that lost it. It
        /// then writes rexKey into the chosen slot. Example: binding Space to one action while
        /// another action has Space in slot 1 blanks that slot and names the other action in the
        /// message.
        /// </summary>
        private string BindKeyboardSlotClean(string setting, int slot, string rexKey)
        {
            var clearedFrom = new List<string>();
            foreach (var def in KeyboardActionDefs)
            {
                var other = def[0];
                if (other == setting) continue;
                // Paired actions keep the key, so binding W to the right trigger leaves W on
                // left-stick up.
                if (AreKeyboardActionsPaired(setting, other)) continue;
                var otherSlots = _keyBinds.ContainsKey(other) ? _keyBinds[other] : "";
                var arr = SplitKeySlots(otherSlots);
                var changed = false;
                for (int i = 0; i < 2; i++)
                {
                    if (!string.Equals(arr[i], rexKey, StringComparison.OrdinalIgnoreCase)) continue;
                    arr[i] = "";
                    changed = true;
                }
                if (!changed) continue;
                _keyBinds[other] = JoinKeySlots(arr[0], arr[1]);
                clearedFrom.Add(def[1]);
            }

            // Only the chosen slot of setting is overwritten. Its other slot is not compared with
            // rexKey, so one action can hold the same key in both slots.
            var currentSetting = _keyBinds.ContainsKey(setting) ? _keyBinds[setting] : "";
            var settingSlots = SplitKeySlots(currentSetting);
            settingSlots[slot] = rexKey;
            _keyBinds[setting] = JoinKeySlots(settingSlots[0], settingSlots[1]);

            var actionLabel = GetKeyboardActionLabel(setting);
            // The message lists every action the key was removed from, in KeyboardActionDefs
            // order.
            if (clearedFrom.Count > 0)
            {
                return "Bound " + actionLabel + " -> " + rexKey + " (cleared duplicate from " + string.Join(", ", clearedFrom.ToArray()) + ").";
            }
            return "Bound " + actionLabel + " -> " + rexKey + " (saved).";
        }

        /// <summary>
        /// Each preset starts from every action's default token in PadActionDefs and then overrides
        /// a few actions; ids that match no branch, such as "default", keep the defaults.
        /// "shoulder_drift" exchanges X with LB and B with RB, "bumpers" exchanges RT with RB and
        /// LT with LB, and "classic" swaps RT with A and rotates the tokens among LT, X, B and RB.
        /// </summary>
        private void ApplyPadPreset(string preset)
        {
            CancelControlCapture();
            foreach (var def in PadActionDefs)
            {
                _padBinds[def[0]] = def[2];
            }

            if (preset == "shoulder_drift")
            {
                // LB=Drift / RB=Boost, everything else left default.
                _padBinds["X"] = "LB";
                _padBinds["B"] = "RB";
                _padBinds["LB"] = "X";
                _padBinds["RB"] = "B";
            }
            else if (preset == "classic")
            {
                // A = Gas, X = Brake.
                _padBinds["RT"] = "A";
                _padBinds["LT"] = "X";
                _padBinds["X"] = "B";
                _padBinds["B"] = "RB";
                _padBinds["A"] = "RT";
                _padBinds["RB"] = "LT";
            }
            else if (preset == "bumpers")
            {
                _padBinds["RT"] = "RB";
                _padBinds["LT"] = "LB";
                _padBinds["LB"] = "LT";
                _padBinds["RB"] = "RT";
            }

            SaveControlsConfig();
            RefreshControlsUi();
            // The raw preset id, not the pill caption, goes into the status message.
            SetControlsStatus("Applied controller preset: " + preset + ".");
        }

        /// <summary>
        /// Shows exactly one of the two panels and restyles both tab pills. The null checks let it
        /// run before CreateControlsPage has built them. The status text is reset to the hint for
        /// the tab now visible.
        /// </summary>
        private void SwitchControlsTab(bool showPad)
        {
            CancelControlCapture();
            _controlsShowPadTab = showPad;
            if (_controlsKbPanel != null)
            {
                _controlsKbPanel.Visibility = showPad ? Visibility.Collapsed : Visibility.Visible;
            }
            if (_controlsPadPanel != null)
            {
                _controlsPadPanel.Visibility = showPad ? Visibility.Visible : Visibility.Collapsed;
            }

            StyleTabPill(_controlsKbTabBtn, !showPad);
            StyleTabPill(_controlsPadTabBtn, showPad);
            SetControlsStatus(showPad
                ? "Click a controller action and press any gamepad button/trigger (or right-click to cycle)."
                : "Click any key slot to rebind (right-click to clear). In-game F9 dumps 3D model/vertex glitch data.");
        }

        /// <summary>
        /// Restyles an existing tab pill in place with the same two looks MakeTabPill uses at
        /// creation. A null pill is ignored, and a child that is not a TextBlock keeps its text
        /// style.
        /// </summary>
        private void StyleTabPill(Border pill, bool active)
        {
            if (pill == null) return;
            pill.Background = active ? B("#DE8304") : B("#EFE6CB");
            pill.BorderBrush = active ? B("#8A4200") : B("#B8A57B");
            var text = pill.Child as TextBlock;
            if (text != null)
            {
                text.Foreground = active ? Brushes.White : B("#2A2216");
                text.Effect = active ? new DropShadowEffect
                {
                    Color = Colors.Black,
                    BlurRadius = 2,
                    ShadowDepth = 1,
                    Opacity = 0.75,
                } : null;
            }
        }

        /// <summary>
        /// Clears both capture targets so neither kind of pill stays armed, then repaints.
        /// _capturingKeySlot keeps its value, but it only matters while _capturingKeySetting is
        /// set.
        /// </summary>
        private void CancelControlCapture()
        {
            _capturingKeySetting = null;
            _capturingPadAction = null;
            RefreshControlsUi();
        }

        /// <summary>
        /// Does nothing until the footer status text has been created.
        /// </summary>
        private void SetControlsStatus(string msg)
        {
            if (_controlsStatusText != null)
            {
                _controlsStatusText.Text = msg;
            }
        }

        /// <summary>
        /// Repaints every recorded pill from the binding maps and capture fields without recreating
        /// pills, so it only reaches actions that CreateControlsPage built rows for.
        /// </summary>
        private void RefreshControlsUi()
        {
            foreach (var kv in _kbBindPills)
            {
                var setting = kv.Key;
                var pills = kv.Value;
                var slots = SplitKeySlots(_keyBinds.ContainsKey(setting) ? _keyBinds[setting] : "");
                for (int i = 0; i < 2; i++)
                {
                    // A keyboard pill has three looks: armed for capture, an empty slot shown as
                    // "-" in a muted style, and a filled slot showing its key text.
                    var capturing = _capturingKeySetting == setting && _capturingKeySlot == i;
                    pills[i].Background = capturing ? B("#DE8304") : (string.IsNullOrEmpty(slots[i]) ? B("#E5DEC3") : B("#EFE6CB"));
                    pills[i].BorderBrush = capturing ? B("#8A4200") : B("#B8A57B");
                    var tb = pills[i].Child as TextBlock;
                    if (tb != null)
                    {
                        tb.Text = capturing ? "Press..." : (string.IsNullOrEmpty(slots[i]) ? "-" : slots[i]);
                        tb.Foreground = capturing ? Brushes.White : (string.IsNullOrEmpty(slots[i]) ? B("#8D8166") : B("#241B10"));
                    }
                }
            }

            foreach (var kv in _padBindPills)
            {
                var logical = kv.Key;
                var pill = kv.Value;
                var capturing = _capturingPadAction == logical;
                // An action with no entry counts as bound to its own logical name. Any other token
                // marks it as rebound and gives it the highlighted look.
                var current = _padBinds.ContainsKey(logical) ? _padBinds[logical] : logical;
                var rebound = current != logical;
                pill.Background = capturing ? B("#DE8304") : (rebound ? B("#FCE1A8") : B("#EFE6CB"));
                pill.BorderBrush = capturing ? B("#8A4200") : (rebound ? B("#C47406") : B("#B8A57B"));
                var tb = pill.Child as TextBlock;
                if (tb != null)
                {
                    tb.Text = capturing ? "Press Pad..." : FormatPadToken(current);
                    tb.Foreground = capturing ? Brushes.White : (rebound ? B("#7A3900") : B("#241B10"));
                }
            }

            // The tuning row is rebuilt on every refresh, so its selections always follow
            // _padVibration, _padDeadzone and _padDriver.
            RebuildPadTuningRow();
        }

        #endregion
    }
}
