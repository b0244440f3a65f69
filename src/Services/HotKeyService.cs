/*
 * Registers a system-wide key combination on a given window handle and runs a callback when
 * Windows sends WM_HOTKEY for it. Each instance takes a unique ID from a shared counter, so
 * several shortcuts can share one window and each hook reacts only to its own ID. Dispose removes
 * the hook and the registration. The static probe registers a combination without a window and
 * releases it at once, to test whether another application holds it.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Input;
using System.Windows.Interop;

namespace VallaBex.Addin
{
    /// <summary>
    /// Windows düzeyinde (RegisterHotKey) bir kısayol: panelin penceresine kaydedilir, basılınca verilen işi çalıştırır.
    /// </summary>
    internal sealed class HotKeyService : IDisposable
    {
        private const int WM_HOTKEY = 0x0312;
        private const uint MOD_ALT = 0x0001;
        private const uint MOD_CONTROL = 0x0002;
        private const uint MOD_SHIFT = 0x0004;
        private const uint MOD_WIN = 0x0008;
        private const uint MOD_NOREPEAT = 0x4000;
        private const int ProbeId = 0xBFFF;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        /// <summary>
        /// This counter is shared by all instances and advanced with Interlocked, so the first
        /// instance gets 0xA001 and IDs are not reused within the process.
        /// </summary>
        private static int _lastId = 0xA000;
        private readonly HwndSource _source;
        private readonly int _id;
        private readonly Action _pressed;
        private bool _disposed;

        public HotKeyService(HwndSource source, Key key, ModifierKeys modifiers, Action pressed)
        {
            _source = source ?? throw new ArgumentNullException(nameof(source));
            _pressed = pressed;
            _id = Interlocked.Increment(ref _lastId);
            // MOD_NOREPEAT stops key auto-repeat from firing the callback repeatedly while the
            // keys are held. A failed registration throws with the Windows error code, and the
            // hook is added only after a success.
            if (!RegisterHotKey(source.Handle, _id, NativeModifiers(modifiers) | MOD_NOREPEAT, (uint)KeyInterop.VirtualKeyFromKey(key)))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            _source.AddHook(WndProc);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Hot keys with other IDs on the same window pass through with handled left false.
            if (msg == WM_HOTKEY && wParam.ToInt32() == _id)
            {
                handled = true;
                _pressed?.Invoke();
            }
            return IntPtr.Zero;
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // A destroyed window has already given its hot keys back.
            if (_source.IsDisposed) return;
            _source.RemoveHook(WndProc);
            // Unregistering uses the same window handle and ID as the registration.
            UnregisterHotKey(_source.Handle, _id);
        }

        /// <summary>
        /// Kısayolu geçici olarak kaydetmeyi dener; Windows kabul etmezse başka bir uygulama kullanıyordur.
        /// </summary>
        public static bool TryProbeGlobalConflict(Key key, ModifierKeys modifiers, out string message)
        {
            message = null;
            // With a null window handle the probe registration belongs to the calling thread
            // rather than to a panel window.
            if (RegisterHotKey(IntPtr.Zero, ProbeId, NativeModifiers(modifiers) | MOD_NOREPEAT, (uint)KeyInterop.VirtualKeyFromKey(key)))
            {
                UnregisterHotKey(IntPtr.Zero, ProbeId);
                // False means no conflict: the combination was free, and it is released at once.
                return false;
            }
            // The standard gesture text, such as "Ctrl+Shift+B", names the combination in the
            // message.
            message = new KeyGestureConverter().ConvertToString(new KeyGesture(key, modifiers))
                + " kısayolu Windows düzeyinde başka bir uygulama tarafından kullanılıyor; eklentide çalışmayabilir.";
            return true;
        }

        /// <summary>
        /// WPF modifier flags are translated one by one to their Windows flags; ModifierKeys.None
        /// yields 0.
        /// </summary>
        private static uint NativeModifiers(ModifierKeys modifiers)
        {
            uint result = 0;
            if ((modifiers & ModifierKeys.Alt) != 0) result |= MOD_ALT;
            if ((modifiers & ModifierKeys.Control) != 0) result |= MOD_CONTROL;
            if ((modifiers & ModifierKeys.Shift) != 0) result |= MOD_SHIFT;
            if ((modifiers & ModifierKeys.Windows) != 0) result |= MOD_WIN;
            return result;
        }
    }
}
