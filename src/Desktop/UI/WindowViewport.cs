/*
 * Keeps a WPF window inside one monitor's work area through user32 calls. CenterOnPointerMonitor
 * picks the monitor under the cursor, moves the window onto it if needed, lets Clamp fit the size
 * and position, and then centers the window using its device-pixel rectangle. Clamp works in
 * layout units for sizing and in device pixels for placement. Both methods return early for
 * windows placed left of -10000 or not in the Normal state.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Runtime.CompilerServices;

namespace Garvira.Desktop.UI
{
    public static class WindowViewport
    {
        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromWindow(IntPtr window,int flags);
        /// <summary>
        /// Point in these signatures is the nested integer struct below, not System.Windows.Point,
        /// because the nested type takes precedence within this class.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromPoint(Point point,int flags);
        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out Point point);
        [DllImport("user32.dll",CharSet=CharSet.Unicode)]
        private static extern bool GetMonitorInfo(IntPtr monitor,ref MonitorInfo info);
        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr window,out Rect rect);
        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr window,IntPtr after,int x,int y,int width,int height,int flags);
        /// <summary>
        /// Holds the first size Clamp sees for each fixed-size window, so repeated clamps scale
        /// from that size and do not keep shrinking. The keys are weakly held and do not keep
        /// closed windows alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Window,StrongBox<Size>> DesignSizes=new();
        /// <summary>
        /// The work area is divided by the device scale, never below 1, to get layout units. For
        /// example, a 1920x1040 work area at 1.5 gives 1280x693.3; a 1400x800 design size then gets
        /// factor min(1264/1400, 677.3/800) ≈ 0.847, which floors to 1185x677. Math.Max keeps each
        /// clamp's upper bound at or above its lower bound when the window is larger than the work
        /// area.
        /// </summary>
        public static void Clamp(Window window){if(window.Left<-10000||window.WindowState!=WindowState.Normal)return;var handle=new WindowInteropHelper(window).Handle;var monitor=MonitorFromWindow(handle,2);var info=new MonitorInfo{Size=Marshal.SizeOf<MonitorInfo>()};if(monitor==IntPtr.Zero||!GetMonitorInfo(monitor,ref info))return;var transform=HwndSource.FromHwnd(handle)?.CompositionTarget?.TransformToDevice??Matrix.Identity;var scaleX=Math.Max(1,transform.M11);var scaleY=Math.Max(1,transform.M22);var width=(info.Work.Right-info.Work.Left)/scaleX;var height=(info.Work.Bottom-info.Work.Top)/scaleY;if(window.ResizeMode is ResizeMode.NoResize or ResizeMode.CanMinimize){var design=DesignSizes.GetValue(window,static w=>new StrongBox<Size>(new Size(w.Width,w.Height))).Value;var factor=Math.Min(1,Math.Min((width-16)/design.Width,(height-16)/design.Height));window.Width=Math.Floor(design.Width*factor);window.Height=Math.Floor(design.Height*factor);}else{window.MinWidth=Math.Min(window.MinWidth,Math.Max(320,width-16));window.MinHeight=Math.Min(window.MinHeight,Math.Max(240,height-16));window.Width=Math.Min(window.Width,width-16);window.Height=Math.Min(window.Height,height-16);}if(!GetWindowRect(handle,out var rect))return;var actualWidth=(int)Math.Ceiling(window.Width*scaleX);var actualHeight=(int)Math.Ceiling(window.Height*scaleY);var left=Math.Clamp(rect.Left,info.Work.Left,Math.Max(info.Work.Left,info.Work.Right-actualWidth));var top=Math.Clamp(rect.Top,info.Work.Top,Math.Max(info.Work.Top,info.Work.Bottom-actualHeight));SetWindowPos(handle,IntPtr.Zero,left,top,0,0,0x15);}

        public static void CenterOnPointerMonitor(Window window)
        {
            // Visual configuration must be able to place a real window deliberately
            // off-screen during fixed-size monitor verification.
            if (window.Left < -10000 || window.WindowState != WindowState.Normal || !GetCursorPos(out var point)) return;
            var handle = new WindowInteropHelper(window).Handle;
            var selected = MonitorFromPoint(point,1);
            var info = new MonitorInfo{Size=Marshal.SizeOf<MonitorInfo>()};
            if (handle == IntPtr.Zero || selected == IntPtr.Zero || !GetMonitorInfo(selected,ref info)) return;
            if (MonitorFromWindow(handle,2) != selected)
            {
                // Move onto the monitor with a small inset before Clamp measures it.
                // Measuring the previous monitor first could size the window for
                // the wrong display.
                SetWindowPos(handle,IntPtr.Zero,info.Work.Left+8,info.Work.Top+8,0,0,0x15);
            }
            Clamp(window);
            if (!GetWindowRect(handle,out var rect)) return;
            // Half the leftover space goes on each side; Math.Max pins an oversized window to the
            // work area's left or top edge. For example, 1920 minus 1200 gives an offset of 360.
            var left = info.Work.Left+Math.Max(0,(info.Work.Right-info.Work.Left-(rect.Right-rect.Left))/2);
            var top = info.Work.Top+Math.Max(0,(info.Work.Bottom-info.Work.Top-(rect.Bottom-rect.Top))/2);
            SetWindowPos(handle,IntPtr.Zero,left,top,0,0,0x15);
        }
        [StructLayout(LayoutKind.Sequential)]private struct Rect{public int Left,Top,Right,Bottom;}
        [StructLayout(LayoutKind.Sequential)]private struct Point{public int X,Y;}
        /// <summary>
        /// Size must hold the struct size before GetMonitorInfo is called. Work is the rectangle
        /// that both methods fit the window into.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]private struct MonitorInfo{public int Size;public Rect Monitor,Work;public int Flags;}
    }
}
