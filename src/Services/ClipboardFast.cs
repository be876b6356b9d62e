/*
 * Puts text on the Windows clipboard through raw Win32 calls, and wraps the WinForms clipboard
 * call for data objects, with both using the same retry count and delay. TrySetText allocates a
 * movable global block and copies the UTF-16 text plus a terminator into it. It then opens the
 * clipboard under a hidden message-only window and hands the block over. If every attempt fails,
 * its finally block frees the memory; the window is destroyed whether or not the handover worked.
 * Failures come back as false with a short reason in err, and TrySetDataObject maps any exception
 * to the same busy message.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace TelveVo.Client.Services
{
    // 复制到剪贴板：直接拿 Win32 剪贴板，失败会短重试，真的被占着就如实报告。
    public static class ClipboardFast
    {
        /// <summary>
        /// With 3 attempts and 25 ms between them, a held clipboard costs at most about 50 ms of
        /// sleeping before the busy message is returned, because no sleep follows the last attempt.
        /// </summary>
        public const int Retries = 3;    // 总共 3 次
        public const int RetryDelayMs = 25;

        /// <summary>
        /// These are the Win32 format id for null-terminated UTF-16 text and the GlobalAlloc flag
        /// for a movable block, which is the kind of memory SetClipboardData takes.
        /// </summary>
        private const uint CF_UNICODETEXT = 13;
        private const uint GMEM_MOVEABLE = 0x0002;

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool OpenClipboard(nint hWndNewOwner);
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool CloseClipboard();
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool EmptyClipboard();
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern nint SetClipboardData(uint uFormat, nint hMem);
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern nint GlobalAlloc(uint uFlags, nuint dwBytes);
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern nint GlobalLock(nint hMem);
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool GlobalUnlock(nint hMem);
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern nint GlobalFree(nint hMem);
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern nint CreateWindowExW(uint dwExStyle, string lpClassName,
            string lpWindowName, uint dwStyle, int x, int y, int w, int h,
            nint hWndParent, nint hMenu, nint hInstance, nint lpParam);
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool DestroyWindow(nint hWnd);
        /// <summary>
        /// Both setters return this text, so a busy clipboard reads the same to the user whichever
        /// path failed.
        /// </summary>
        public static string BusyMessage
        {
            get { return "剪贴板被占用，再点一次"; }
        }

        /// <summary>
        /// Returns true only once SetClipboardData accepts the block. An empty or null string is
        /// rejected before any memory is allocated.
        /// </summary>
        public static bool TrySetText(string text, out string err)
        {
            err = "";
            if (string.IsNullOrEmpty(text)) { err = "内容为空"; return false; }

            // Size in bytes is 2 per UTF-16 char plus a 2-byte terminator; for example, "abc"
            // takes (3+1)*2 = 8 bytes.
            nint hMem = GlobalAlloc(GMEM_MOVEABLE, (nuint)((text.Length + 1) * 2));
            if (hMem == IntPtr.Zero) { err = "内存分配失败"; return false; }
            // 交给系统之后这块内存归剪贴板所有，不能再释放
            bool handedOver = false;
            nint owner = IntPtr.Zero;
            try
            {
                nint ptr = GlobalLock(hMem);
                if (ptr == IntPtr.Zero) { err = "内存锁定失败"; return false; }
                try
                {
                    // Copies only the characters. The next line writes the zero terminator at byte
                    // offset Length*2, which is the last two bytes of the block.
                    Marshal.Copy(text.ToCharArray(), 0, ptr, text.Length);
                    Marshal.WriteInt16(ptr, text.Length * 2, 0);
                }
                finally { GlobalUnlock(hMem); }

                // 隐藏的消息窗口当剪贴板所有者，EmptyClipboard 之后 SetClipboardData 才能成功
                owner = CreateWindowExW(0, "STATIC", "", 0, 0, 0, 0, 0,
                    new nint(-3), IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                // Each attempt opens, empties and sets the clipboard. CloseClipboard sits in
                // finally, so it also runs when the return inside the try succeeds.
                for (int attempt = 0; attempt < Retries; attempt++)
                {
                    if (OpenClipboard(owner))
                    {
                        try
                        {
                            EmptyClipboard();
                            if (SetClipboardData(CF_UNICODETEXT, hMem) != IntPtr.Zero)
                            {
                                // Set before returning so the outer finally knows the block now
                                // belongs to the clipboard and skips GlobalFree.
                                handedOver = true;
                                return true;
                            }
                        }
                        finally { CloseClipboard(); }
                    }
                    // No sleep follows the final attempt.
                    if (attempt < Retries - 1) Thread.Sleep(RetryDelayMs);
                }
                err = BusyMessage;
                return false;
            }
            finally
            {
                // Frees the block on every path that did not hand it over, including a failed lock
                // and exhausted retries.
                if (!handedOver && hMem != IntPtr.Zero) GlobalFree(hMem);
                if (owner != IntPtr.Zero) DestroyWindow(owner);
            }
        }

        // WinForms 高级 API，带同样的重试次数和间隔。
        public static bool TrySetDataObject(DataObject data, out string err)
        {
            err = "";
            try
            {
                // The true argument keeps the data on the clipboard after the process exits; the
                // retry count and delay come from the same constants as TrySetText.
                Clipboard.SetDataObject(data, true, Retries, RetryDelayMs);
                return true;
            }
            catch (Exception)
            {
                err = BusyMessage;
                return false;
            }
        }
    }
}
