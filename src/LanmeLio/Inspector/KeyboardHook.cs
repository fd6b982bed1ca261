using System;
using System.Runtime.InteropServices;

namespace LanmeLio.Inspector
{
    /// <summary>
    /// A low-level keyboard hook. It sees every key before Windows acts on it, so the keyboard
    /// test can count keys such as Alt+Tab or the Windows key and keep them from switching away.
    /// Install and Dispose can alternate any number of times.
    /// </summary>
    internal sealed class KeyboardHook : IDisposable
    {
        const int WH_KEYBOARD_LL = 13;
        const int WM_KEYDOWN = 0x100;
        const int WM_SYSKEYDOWN = 0x104;

        delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

        // Held in a field: Windows keeps only a raw pointer to the callback, so a delegate
        // collected by the GC would crash the process on the next key.
        readonly HookProc proc;
        IntPtr hook;

        public KeyboardHook()
        {
            proc = Callback;
        }

        /// <summary>(vk, scan, flags, down) for each report; returning true swallows the key.</summary>
        public Func<int, int, int, bool, bool> Handler { get; set; }

        /// <summary>False where the hook can't be set (another OS, or Windows refused).</summary>
        public bool Install()
        {
            if (hook != IntPtr.Zero) return true;
            try
            {
                // Low-level hooks run in this process; the module handle only has to be valid.
                hook = SetWindowsHookEx(WH_KEYBOARD_LL, proc, GetModuleHandle(null), 0);
            }
            catch (DllNotFoundException) { hook = IntPtr.Zero; }
            catch (EntryPointNotFoundException) { hook = IntPtr.Zero; }
            return hook != IntPtr.Zero;
        }

        IntPtr Callback(int code, IntPtr wParam, IntPtr lParam)
        {
            Func<int, int, int, bool, bool> h = Handler;
            if (code >= 0 && h != null)
            {
                try
                {
                    // KBDLLHOOKSTRUCT starts with vkCode, scanCode and flags, each a DWORD.
                    int vk = Marshal.ReadInt32(lParam, 0);
                    int scan = Marshal.ReadInt32(lParam, 4);
                    int flags = Marshal.ReadInt32(lParam, 8);
                    int msg = (int)wParam.ToInt64();
                    if (h(vk, scan, flags, msg == WM_KEYDOWN || msg == WM_SYSKEYDOWN))
                        return new IntPtr(1);
                }
                catch (Exception ex)
                {
                    // An exception must not cross back into Windows; the key just passes on.
                    LanmeLio.Kit.KitProgram.LogError(ex);
                }
            }
            return CallNextHookEx(hook, code, wParam, lParam);
        }

        public void Dispose()
        {
            if (hook == IntPtr.Zero) return;
            UnhookWindowsHookEx(hook);
            hook = IntPtr.Zero;
        }

        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr SetWindowsHookEx(int idHook, HookProc callback, IntPtr module, uint threadId);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool UnhookWindowsHookEx(IntPtr hook);

        [DllImport("user32.dll")]
        static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr GetModuleHandle(string moduleName);
    }
}
