/*
 * Launches the system screen-clip tool and wires a global Alt+A shortcut to a window, and also
 * defines a data type for screenshot markup. EnsureHotkey first tries RegisterHotKey on the
 * window; if that fails, it installs a low-level keyboard hook whose HookProc posts WmAppShot to
 * the stored window and swallows the keystroke. The mode string it returns must be passed back to
 * ReleaseHotkey. The hook handle, its delegate and the target window live in static fields, so one
 * hook serves the whole process.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TelveVo.Client.Services
{
    public static class ScreenshotCapture
    {
        public const int WmHotKey = 0x0312; // 786
        public const uint WmAppShot = 0x8001; // 32769：键盘钩子抢到 Alt+A 后通知窗口截图

        public const int HotkeyId = 0xB401; // 46337
        public const uint ModAlt = 0x0001;
        public const uint VkA = 0x41;
        private const int VkMenu = 0x12;    // Alt

        // ---------------- 截图入口：调系统自带截图工具 ----------------

        /// <summary>调起系统自带截图（ms-screenclip）。
        /// 不用系统热键 Win+Shift+S（那只是 ms-screenclip 的键盘触发，且 Win 键易被 Windows 接手弹系统菜单）。</summary>
        public static bool TryStart(out string why)
        {
            why = "";
            // UseShellExecute lets the shell resolve the ms-screenclip: URI; any launch error
            // returns false with its message in why.
            try { Process.Start(new ProcessStartInfo("ms-screenclip:") { UseShellExecute = true }); return true; }
            catch (Exception ex) { why = ex.Message; return false; }
        }

        /// <summary>挂上 Alt+A 截图热键：先试 RegisterHotKey，不行再装低层键盘钩子。
        /// 返回 "register" / "hook" / "none"。</summary>
        public static string EnsureHotkey(IntPtr hwnd, out int err)
        {
            err = 0;
            if (hwnd == IntPtr.Zero) return "none";

            // 1) RegisterHotKey —— 不需要管理员权限
            try
            {
                if (RegisterHotKey(hwnd, HotkeyId, ModAlt, VkA)) return "register";
                // err stays 0 unless RegisterHotKey fails; then it holds that call's last Win32
                // error, even if the hook then succeeds.
                err = Marshal.GetLastWin32Error();
            }
            catch { }

            // 2) 低层键盘钩子
            try
            {
                // A second call while a hook is installed returns at once and keeps the earlier
                // target window.
                if (_hook != IntPtr.Zero) return "hook";
                _targetHwnd = hwnd;
                // The delegate is kept in a static field so it is not garbage-collected while
                // native code still holds its function pointer.
                _hookProc = HookProc;
                // Thread id 0 makes the hook global rather than tied to one thread;
                // GetModuleHandleW(null) passes this process's module handle.
                _hook = SetWindowsHookExW(WhKeyboardLl, _hookProc,
                    GetModuleHandleW(null), 0);
                return _hook != IntPtr.Zero ? "hook" : "none";
            }
            catch { return "none"; }
        }

        public static void ReleaseHotkey(IntPtr hwnd, string mode)
        {
            // mode must be the string EnsureHotkey returned; "none" or any other value does
            // nothing.
            if (string.Equals(mode, "register", StringComparison.Ordinal) && hwnd != IntPtr.Zero)
            {
                try { UnregisterHotKey(hwnd, HotkeyId); } catch { }
            }
            if (string.Equals(mode, "hook", StringComparison.Ordinal) && _hook != IntPtr.Zero)
            {
                try { UnhookWindowsHookEx(_hook); } catch { }
                // Clearing both fields lets a later EnsureHotkey install a fresh hook.
                _hook = IntPtr.Zero;
                _hookProc = null;
            }
        }

        // ---------------- 低层键盘钩子（全局按下 Alt+A） ----------------

        private delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Mirrors the native low-level keyboard structure field by field, so the order and types
        /// must stay as they are; HookProc reads only vkCode.
        /// </summary>
        private struct KbdLlHookStruct
        {
            public int vkCode;
            public int scanCode;
            public int flags;
            public int time;
            public IntPtr dwExtraInfo;
        }

        private static IntPtr _hook = IntPtr.Zero;
        private static LowLevelKeyboardProc? _hookProc = null;
        private static IntPtr _targetHwnd = IntPtr.Zero;

        private static IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam)
        {
            try
            {
                // Negative nCode values skip all checks and go straight on to the next hook.
                if (nCode >= 0)
                {
                    long msg = wParam.ToInt64();
                    if (msg == 0x0100 || msg == 0x0104)
                    {
                        var ks = (KbdLlHookStruct)Marshal.PtrToStructure(lParam, typeof(KbdLlHookStruct));
                        // The top bit of GetAsyncKeyState marks a key as currently down, so A
                        // counts only while Alt is held.
                        if (ks.vkCode == VkA && (GetAsyncKeyState(VkMenu) & 0x8000) != 0)
                        {
                            if (_targetHwnd != IntPtr.Zero)
                                PostMessageW(_targetHwnd, WmAppShot, IntPtr.Zero, IntPtr.Zero);
                            // Returning non-zero keeps the keystroke from reaching later hooks and
                            // the focused program, so Alt+A is consumed even when no target window
                            // is set.
                            return (IntPtr)1;
                        }
                    }
                }
            }
            catch { }
            // All other keys, and any case where reading the structure threw, pass through to the
            // next hook.
            return CallNextHookEx(_hook, nCode, wParam, lParam);
        }

        // ---------------- Win32 P/Invoke ----------------

        [DllImport("user32.dll", EntryPoint = "GetClipboardSequenceNumber")]
        public static extern int GetClipboardSequenceNumber();

        [DllImport("user32.dll", SetLastError = true, EntryPoint = "RegisterHotKey")]
        public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll", SetLastError = true, EntryPoint = "UnregisterHotKey")]
        public static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        [DllImport("user32.dll", SetLastError = true, EntryPoint = "SetWindowsHookExW")]
        private static extern IntPtr SetWindowsHookExW(int idHook, LowLevelKeyboardProc lpfn,
                                                      IntPtr hMod, uint dwThreadId);

        [DllImport("user32.dll", SetLastError = true, EntryPoint = "UnhookWindowsHookEx")]
        private static extern bool UnhookWindowsHookEx(IntPtr hhk);

        [DllImport("user32.dll", EntryPoint = "CallNextHookEx")]
        private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetModuleHandleW")]
        private static extern IntPtr GetModuleHandleW(string lpModuleName);

        [DllImport("user32.dll", EntryPoint = "GetAsyncKeyState")]
        private static extern short GetAsyncKeyState(int vKey);

        [DllImport("user32.dll", EntryPoint = "PostMessageW")]
        private static extern bool PostMessageW(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        private const int WhKeyboardLl = 13;
    }

    /// <summary>
    /// 一条截图标注。坐标一律是【源图像素】。text/arrow/rect/ellipse/pen 可多次叠加；
    /// patch 是像素化时预先采样的源图区域（不会随后续标注错位）。
    /// </summary>
    public sealed class ShotAnnotation
    {
        public ShotTool Tool { get; set; }
        public Rect Rect { get; set; }                // 矩形/椭圆/像素化
        /// <summary>
        /// Points has no setter, so callers add to the existing list rather than replacing it.
        /// </summary>
        public System.Collections.Generic.List<Point> Points { get; } = new System.Collections.Generic.List<Point>(); // 手绘折线
        public string Text { get; set; } = "";
        public System.Windows.Media.Color Color { get; set; } = System.Windows.Media.Color.FromRgb(0xE5, 0x3E, 0x3E);
        public double Thickness { get; set; } = 4.0;
        public BitmapSource? Patch { get; set; } // 仅像素化：采样好的块
    }
}
