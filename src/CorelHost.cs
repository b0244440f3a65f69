/*
 * Finds a top-level window handle for the host application and uses it as the owner for Win32
 * message boxes and WPF windows. Initialize stores a handle-provider delegate and a visual.
 * MainWindowHandle tries three sources in turn: the provider, then the process main window, then
 * the visual's root window. It swallows any failure and yields IntPtr.Zero when none works. Attach
 * makes an unpositioned Window owned by that handle, and CenterOnOwner then places it once it has
 * loaded. Message maps WPF message-box options to MessageBoxW flags and maps the result back,
 * using the WPF MessageBox when there is no owner.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace VallaBex.Addin
{
    /// <summary>
    /// Corel'in ana penceresini MessageBox ve WPF pencerelerine owner olarak vermek için
    /// küçük bir P/Invoke katmanı.
    /// </summary>
    internal static class CorelHost
    {
        /// <summary>
        /// Eklenti açılırken verilen handle sağlayıcısı.
        /// </summary>
        static Func<IntPtr> _handleProvider;

        /// <summary>
        /// Ribbon'ın içindeki HwndSource'a ulaşmak için geri-dönüş kaynağı.
        /// </summary>
        static Visual _hostVisual;

        /// <summary>
        /// MessageBox bayrakları.
        /// </summary>
        private const uint MB_OKCANCEL = 0x00000001;
        /// <summary>
        /// These bits are OR-ed into the MessageBoxW type argument in Message. MessageBoxButton.OK
        /// and MessageBoxImage.None add no bit, so a plain OK box is type 0.
        /// </summary>
        private const uint MB_YESNOCANCEL = 0x00000003;
        private const uint MB_YESNO = 0x00000004;
        private const uint MB_ICONERROR = 0x00000010;
        private const uint MB_ICONQUESTION = 0x00000020;
        private const uint MB_ICONWARNING = 0x00000030;
        private const uint MB_ICONINFORMATION = 0x00000040;
        private const uint MB_DEFBUTTON2 = 0x00000100;
        private const uint MB_DEFBUTTON3 = 0x00000200;
        private const uint MB_RIGHT = 0x00080000;
        private const uint MB_RTLREADING = 0x00100000;

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// GetMonitorInfo requires cbSize to be set before the call, which TryGetWorkArea does.
        /// rcWork is the monitor area without taskbars.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MONITORINFO
        {
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public uint dwFlags;
        }

        /// <summary>
        /// Message maps these MessageBoxW return codes back to MessageBoxResult. GA_ROOT asks
        /// GetAncestor for the top-level window, and MONITOR_DEFAULTTONEAREST still returns a
        /// monitor when the window is off every screen.
        /// </summary>
        private const int IDOK = 1;
        private const int IDCANCEL = 2;
        private const int IDYES = 6;
        private const int IDNO = 7;
        private const uint GA_ROOT = 2;
        private const uint MONITOR_DEFAULTTONEAREST = 2;

        /// <summary>
        /// user32!MessageBoxW — owner olarak ilk parametreye Corel'in ana handle'ı.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "MessageBoxW", CharSet = CharSet.Unicode)]
        private static extern int MessageBoxW(
            IntPtr hWnd,
            string text,
            string caption,
            uint type);

        [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

        [DllImport("user32.dll", EntryPoint = "IsWindow")]
        private static extern bool IsWindow(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "IsIconic")]
        private static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "GetAncestor")]
        private static extern IntPtr GetAncestor(IntPtr hWnd, uint flags);

        [DllImport("user32.dll", EntryPoint = "MonitorFromWindow")]
        private static extern IntPtr MonitorFromWindow(IntPtr hWnd, uint flags);

        [DllImport("user32.dll", EntryPoint = "GetMonitorInfo", CharSet = CharSet.Auto)]
        private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO info);

        /// <summary>
        /// Each call overwrites the stored values. Either argument may be null, and
        /// MainWindowHandle then skips that source.
        /// </summary>
        public static void Initialize(Func<IntPtr> handleProvider, Visual hostVisual)
        {
            _handleProvider = handleProvider;
            _hostVisual = hostVisual;
        }

        /// <summary>
        /// Corel ana pencere handle'ı: önce sağlayıcı, sonra sürecin ana penceresi,
        /// en son ribbon görselinin kök penceresi denenir. Bulunamazsa IntPtr.Zero.
        /// </summary>
        public static IntPtr MainWindowHandle
        {
            get
            {
                try
                {
                    if (_handleProvider != null)
                    {
                        // If the provider throws, the empty catch treats it like a provider that
                        // returned zero, and the next source is tried.
                        var provided = _handleProvider();
                        // IsWindow rejects handles of windows that have since been destroyed.
                        if (provided != IntPtr.Zero && IsWindow(provided))
                            return provided;
                    }
                }
                catch
                {
                }

                try
                {
                    // This is zero when the process has no visible main window.
                    var processHandle = Process.GetCurrentProcess().MainWindowHandle;
                    if (processHandle != IntPtr.Zero && IsWindow(processHandle))
                        return processHandle;
                }
                catch
                {
                }

                try
                {
                    // The visual yields a handle only once it is shown inside an HwndSource.
                    // Before that, or when no visual was given, source is null.
                    var source = _hostVisual == null ? null : PresentationSource.FromVisual(_hostVisual) as HwndSource;
                    if (source != null)
                    {
                        // GetAncestor walks up from the child window that hosts the visual to its
                        // top-level window. Unlike the other two sources, this result is not
                        // checked with IsWindow.
                        var root = GetAncestor(source.Handle, GA_ROOT);
                        if (root != IntPtr.Zero)
                            return root;
                    }
                }
                catch
                {
                }

                return IntPtr.Zero;
            }
        }

        /// <summary>
        /// Açık bir konumu olmayan WPF penceresini Corel ana penceresine owned yapar ve
        /// yüklendiğinde ana pencerenin ortasına, monitörün çalışma alanı içinde kalacak
        /// şekilde yerleştirir.
        /// </summary>
        public static void Attach(Window window)
        {
            // A window that already has a WPF owner is left unchanged.
            if (window == null || window.Owner != null)
                return;

            // Only windows meant to center on screen, or manual windows whose Left and Top are
            // both unset (NaN), are handled. Explicit coordinates are kept.
            var noExplicitLocation = window.WindowStartupLocation == WindowStartupLocation.CenterScreen
                || (window.WindowStartupLocation == WindowStartupLocation.Manual
                    && double.IsNaN(window.Left) && double.IsNaN(window.Top));
            if (!noExplicitLocation)
                return;

            var ownerHandle = MainWindowHandle;
            if (ownerHandle == IntPtr.Zero)
                return;

            try
            {
                // WindowInteropHelper lets a WPF window take a native owner handle. A native owner
                // that is already set is not replaced.
                var helper = new WindowInteropHelper(window);
                if (helper.Owner == IntPtr.Zero)
                    helper.Owner = ownerHandle;
                // Once the window has loaded, the Loaded handler sets the final position itself
                // with CenterOnOwner.
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;

                // Mevcut boyutla ana pencerenin ortasına, ekranın çalışma alanı içinde kalacak şekilde yerleştir.
                window.Loaded += (s, e) => CenterOnOwner(window, ownerHandle);
            }
            catch
            {
                // Corel'de dahi owner ataması başarısız olursa diyalog işlevi korunmalı.
            }
        }

        private static void CenterOnOwner(Window window, IntPtr owner)
        {
            try
            {
                // A minimized owner has no useful rectangle to center on, so the window keeps the
                // position WPF gave it.
                if (!GetWindowRect(owner, out RECT ownerRect) || IsIconic(owner))
                    return;

                // Converting device pixels needs the window's composition target. That exists only
                // after the HwndSource is created, which is why this runs on Loaded.
                var source = PresentationSource.FromVisual(window) as HwndSource;
                if (source?.CompositionTarget == null)
                    return;

                // At 150% scaling this transform divides by 1.5, so an owner 1500 device pixels
                // wide becomes 1000 units wide.
                var fromDevice = source.CompositionTarget.TransformFromDevice;
                var topLeft = fromDevice.Transform(new Point(ownerRect.Left, ownerRect.Top));
                var bottomRight = fromDevice.Transform(new Point(ownerRect.Right, ownerRect.Bottom));
                // A positive ActualWidth is preferred; otherwise Width is used. For an auto-sized
                // window Width can be NaN, and then the window is not moved.
                var width = double.IsNaN(window.ActualWidth) || window.ActualWidth <= 0
                    ? window.Width
                    : window.ActualWidth;
                var height = double.IsNaN(window.ActualHeight) || window.ActualHeight <= 0
                    ? window.Height
                    : window.ActualHeight;
                if (double.IsNaN(width) || double.IsNaN(height))
                    return;

                // For an owner spanning 100 to 1100 units and a window 400 wide, left = 100 +
                // (1000 - 400) / 2 = 400.
                var left = topLeft.X + (bottomRight.X - topLeft.X - width) / 2;
                var top = topLeft.Y + (bottomRight.Y - topLeft.Y - height) / 2;

                if (TryGetWorkArea(owner, out RECT work))
                {
                    var workTopLeft = fromDevice.Transform(new Point(work.Left, work.Top));
                    var workBottomRight = fromDevice.Transform(new Point(work.Right, work.Bottom));
                    // Min keeps the right edge inside the work area, and Max then keeps the left
                    // edge visible even when the window is wider than the area. With a work area
                    // of 0 to 1000, width 400 and left 800, Min(800, 600) gives 600.
                    left = Math.Max(workTopLeft.X, Math.Min(left, workBottomRight.X - width));
                    top = Math.Max(workTopLeft.Y, Math.Min(top, workBottomRight.Y - height));
                }

                // The window moves only when it is off by more than one unit, so small rounding
                // differences cause no reassignment.
                if (Math.Abs(window.Left - left) > 1 || Math.Abs(window.Top - top) > 1)
                {
                    window.Left = left;
                    window.Top = top;
                }
            }
            catch
            {
                // Owner doğrulandıktan sonra taşıma başarısız olsa da diyalog işlevi korunmalı.
            }
        }

        /// <summary>
        /// Ana pencereyle köklü (Corel'e owned) MessageBox. Owner handle'ı bulunamazsa
        /// yerel MessageBox'a sessizce düşer.
        /// </summary>
        public static MessageBoxResult Message(
            string text,
            string caption = "",
            MessageBoxButton button = MessageBoxButton.OK,
            MessageBoxImage icon = MessageBoxImage.None,
            MessageBoxResult defaultResult = MessageBoxResult.None)
        {
            // The handle is looked up again on every call, never cached.
            var hwnd = MainWindowHandle;
            if (hwnd == IntPtr.Zero)
            {
                // Without an owner, the WPF MessageBox is shown unowned, and the overload taking
                // defaultResult is used only when one was requested.
                return defaultResult == MessageBoxResult.None
                    ? MessageBox.Show(text, caption, button, icon)
                    : MessageBox.Show(text, caption, button, icon, defaultResult);
            }

            // The WPF aliases Hand, Stop, Asterisk and Exclamation share values with Error,
            // Information and Warning, so they hit the same cases.
            uint type = 0;
            switch (button)
            {
                case MessageBoxButton.OKCancel: type |= MB_OKCANCEL; break;
                case MessageBoxButton.YesNo: type |= MB_YESNO; break;
                case MessageBoxButton.YesNoCancel: type |= MB_YESNOCANCEL; break;
            }

            switch (icon)
            {
                case MessageBoxImage.Error:
                    type |= MB_ICONERROR; break;
                case MessageBoxImage.Question: type |= MB_ICONQUESTION; break;
                case MessageBoxImage.Warning:
                    type |= MB_ICONWARNING; break;
                case MessageBoxImage.Information:
                    type |= MB_ICONINFORMATION; break;
            }

            type |= DefaultButtonFlag(button, defaultResult);

            // For right-to-left UI cultures, the box text is right-aligned and laid out
            // right-to-left.
            if (Thread.CurrentThread.CurrentUICulture.TextInfo.IsRightToLeft)
                type |= MB_RIGHT | MB_RTLREADING;

            // A null text or caption is passed as an empty string.
            switch (MessageBoxW(hwnd, text ?? string.Empty, caption ?? string.Empty, type))
            {
                case IDOK: return MessageBoxResult.OK;
                case IDCANCEL: return MessageBoxResult.Cancel;
                case IDYES: return MessageBoxResult.Yes;
                case IDNO: return MessageBoxResult.No;
                // Any other code, including 0 when the call fails, becomes None.
                default: return MessageBoxResult.None;
            }
        }

        /// <summary>
        /// Turns the requested default result into a button position. For example, YesNoCancel with
        /// Cancel gives the third button. A result that names the first button, or is not in the
        /// set, returns 0, which leaves the first button as the default.
        /// </summary>
        static uint DefaultButtonFlag(MessageBoxButton button, MessageBoxResult defaultResult)
        {
            switch (button)
            {
                case MessageBoxButton.OKCancel:
                    return defaultResult == MessageBoxResult.Cancel ? MB_DEFBUTTON2 : 0;
                case MessageBoxButton.YesNo:
                    return defaultResult == MessageBoxResult.No ? MB_DEFBUTTON2 : 0;
                case MessageBoxButton.YesNoCancel:
                    if (defaultResult == MessageBoxResult.No) return MB_DEFBUTTON2;
                    if (defaultResult == MessageBoxResult.Cancel) return MB_DEFBUTTON3;
                    return 0;
            }

            return 0;
        }

        /// <summary>
        /// Returns false with work zeroed when no monitor is found or the info call fails, and
        /// CenterOnOwner then skips clamping.
        /// </summary>
        static bool TryGetWorkArea(IntPtr hwnd, out RECT work)
        {
            work = default;
            var monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
            if (monitor == IntPtr.Zero)
                return false;

            // The sequential layout is 4 + 16 + 16 + 4 = 40 bytes, which is the cbSize value the
            // call expects.
            var info = new MONITORINFO { cbSize = Marshal.SizeOf(typeof(MONITORINFO)) };
            if (!GetMonitorInfo(monitor, ref info))
                return false;

            // rcWork is in device pixels; CenterOnOwner converts it with the same transform it
            // used for the owner.
            work = info.rcWork;
            return true;
        }
    }
}
