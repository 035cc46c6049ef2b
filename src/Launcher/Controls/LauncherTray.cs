/*
 * Registers a Shell notification icon through P/Invoke, with a hidden HwndSource window receiving
 * its callbacks. The constructor loads the small icon and adds it; Hook sends a left button
 * release or double click to the open action, shows a context menu with open and exit items on a
 * right button release, and adds the icon again when the TaskbarCreated message arrives after the
 * taskbar is rebuilt. Dispose removes the icon only if adding it succeeded, then frees the icon
 * handle and the window.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Cursors = System.Windows.Input.Cursors;

namespace Garvira.Launcher.Controls
{
    /// <summary>
    /// Native Shell notification icon (system tray) for the launcher's background mode.
    /// A left click opens the launcher, a right click shows a small menu. No WinForms
    /// dependency; the context menu renders in the app's own theme.
    /// </summary>
    public sealed class LauncherTray : IDisposable
    {
        /// <summary>
        /// The Shell posts mouse events to the hidden window with this message id, and Hook accepts
        /// only this id.
        /// </summary>
        private const int CallbackMessage = 0x8001;
        private const int WmLButtonUp = 0x0202;
        private const int WmLButtonDblClk = 0x0203;
        private const int WmRButtonUp = 0x0205;
        private const int NimAdd = 0;
        private const int NimDelete = 2;
        private const int NifMessage = 0x1;
        private const int NifIcon = 0x2;
        private const int NifTip = 0x4;
        /// <summary>
        /// This and the next constants are the LoadImage type and flag and the GetSystemMetrics
        /// indices for small icon width and height.
        /// </summary>
        private const int ImageIcon = 1;
        private const int SmCxSmIcon = 49;
        private const int SmCySmIcon = 50;
        private const int LrLoadFromFile = 0x10;

        private readonly HwndSource _messages;
        private readonly IntPtr _icon;
        private readonly Action _open;
        private readonly Action _exit;
        /// <summary>
        /// The taskbar broadcasts this registered message when it is recreated, and the icon must
        /// then be added again.
        /// </summary>
        private readonly int _taskbarCreated = RegisterWindowMessage("TaskbarCreated");
        /// <summary>
        /// True only while a NimAdd call has succeeded, so Dispose deletes only an icon that was
        /// added.
        /// </summary>
        private bool _shown;

        public LauncherTray(Action open, Action exit)
        {
            _open = open;
            _exit = exit;
            // A hidden zero-size window receives the tray callbacks; the icon is
            // loaded from the file beside the executable at the small-icon size.
            _messages = new HwndSource(new HwndSourceParameters("GARVIRA Launcher tray")
            { Width = 0, Height = 0, WindowStyle = 0 });
            _messages.AddHook(Hook);
            string iconPath = Path.Combine(AppContext.BaseDirectory, "garvira-launcher.ico");
            // With no icon file the handle stays zero and the icon is added without an image.
            _icon = File.Exists(iconPath)
                ? LoadImage(IntPtr.Zero, iconPath, ImageIcon, GetSystemMetrics(SmCxSmIcon), GetSystemMetrics(SmCySmIcon), LrLoadFromFile)
                : IntPtr.Zero;
            Add();
        }

        /// <summary>
        /// Runs from the constructor and again on TaskbarCreated, and _shown records whether the
        /// Shell accepted it.
        /// </summary>
        private void Add()
        {
            var data = Data();
            data.uFlags = NifIcon | NifMessage | NifTip;
            data.uCallbackMessage = CallbackMessage;
            data.hIcon = _icon;
            data.szTip = "GARVIRA";
            _shown = Shell_NotifyIcon(NimAdd, ref data);
        }

        /// <summary>
        /// hWnd and uID 1 identify the icon, so NimAdd and NimDelete refer to the same entry; szTip
        /// starts empty because the fixed-length string field is marshalled by value.
        /// </summary>
        private NotifyIconData Data() => new()
        {
            cbSize = Marshal.SizeOf<NotifyIconData>(),
            hWnd = _messages.Handle,
            uID = 1,
            szTip = ""
        };

        private nint Hook(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
        {
            if (message == _taskbarCreated)
            {
                Add();
                return IntPtr.Zero;
            }
            if (message != CallbackMessage)
                return IntPtr.Zero;

            // In this callback mode the low word of lParam carries the mouse message, so 0x0205
            // there means a right button release.
            int callback = (int)(lParam.ToInt64() & 0xffff);
            bool primary = callback == WmLButtonUp || callback == WmLButtonDblClk;
            if (primary)
            {
                _open();
                handled = true;
            }
            else if (callback == WmRButtonUp)
            {
                ShowMenu();
                handled = true;
            }
            return IntPtr.Zero;
        }

        private void ShowMenu()
        {
            var open = new MenuItem { Header = "Открыть GARVIRA", FontWeight = FontWeights.SemiBold };
            open.Click += (_, _) => _open();
            var exit = new MenuItem { Header = "Выход" };
            exit.Click += (_, _) => _exit();
            var menu = new ContextMenu { Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint };
            menu.Items.Add(open);
            menu.Items.Add(new Separator());
            menu.Items.Add(exit);
            // Bringing the hidden window to the foreground first lets the menu take focus and
            // close when the user clicks elsewhere.
            SetForegroundWindow(_messages.Handle);
            menu.IsOpen = true;
        }

        /// <summary>
        /// Deletes the icon before the window closes, because the Shell identifies it by that
        /// window handle.
        /// </summary>
        public void Dispose()
        {
            if (_shown)
            {
                var data = Data();
                Shell_NotifyIcon(NimDelete, ref data);
                _shown = false;
            }
            if (_icon != IntPtr.Zero)
                DestroyIcon(_icon);
            _messages.Dispose();
        }

        /// <summary>
        /// The layout follows the Shell notify icon structure, and cbSize tells the Shell which
        /// fields are present.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NotifyIconData
        {
            public int cbSize;
            public IntPtr hWnd;
            public int uID;
            public int uFlags;
            public int uCallbackMessage;
            public IntPtr hIcon;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
            public int dwState, dwStateMask;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
            public int uVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
            public int dwInfoFlags;
            public Guid guidItem;
            public IntPtr hBalloonIcon;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern bool Shell_NotifyIcon(int message, ref NotifyIconData data);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegisterWindowMessage(string name);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadImage(IntPtr instance, string name, int type, int width, int height, int flags);
        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int index);
        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr icon);
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr window);
    }
}
