/*
 * Starts a WPF application whose main window is a BuilderWindow given the command-line arguments,
 * and declares a holder for one menu row's visuals and the XInput controller-state structs used
 * for native interop.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace JoyRideTurboBuilder
{
    internal static class Program
    {
        /// <summary>
        /// WPF requires its UI thread to be a single-threaded apartment, so creating the
        /// Application without this attribute throws.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            var app = new Application();
            // Run shows the window and blocks until the application shuts down.
            app.Run(new BuilderWindow(args));
        }
    }

    // One row of the left paper menu (CreateLeftPaperMenuPanel builds it, SelectMenu restyles it).
    internal sealed class MenuItemEntry
    {
        public string Title { get; set; }
        public string PageKey { get; set; }
        public Border RowBorder { get; set; }
        public Grid RibbonGrid { get; set; }
        public Path LabelEmbossPath { get; set; }
        public Path LabelShadowPath { get; set; }
        public Path LabelMainPath { get; set; }
        public FrameworkElement ButtonBadge { get; set; }
    }

    // Win32 XInput layout for XInputGetState.
    [StructLayout(LayoutKind.Sequential)]
    internal struct XINPUT_GAMEPAD
    {
        /// <summary>
        /// Field order and types must match the native layout exactly, because sequential
        /// marshaling copies them by position.
        /// </summary>
        public ushort wButtons;
        public byte bLeftTrigger;
        public byte bRightTrigger;
        public short sThumbLX;
        public short sThumbLY;
        public short sThumbRX;
        public short sThumbRY;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct XINPUT_STATE
    {
        /// <summary>
        /// XInput increments this number whenever the controller state changes.
        /// </summary>
        public uint dwPacketNumber;
        public XINPUT_GAMEPAD Gamepad;
    }
}
