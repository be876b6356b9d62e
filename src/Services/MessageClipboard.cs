/*
 * Puts message files on the Windows clipboard and reads back what the clipboard holds.
 * PackImageFile and PackFile each build a WinForms DataObject with a one-path FileDrop list, and
 * the image variant also attaches the decoded picture. Both pass it to SetDataWithRetry, which
 * throws when ClipboardFast reports failure. InspectImageClipboard retries on access errors, then
 * tries three routes to get pixel dimensions and records a trace of each attempt.
 */
using System;

namespace TelveVo.Client.Services
{
    // 不写自定义剪贴板格式，只走标准格式：FileDrop + CF_DIB（SetImage），
    // 系统会为 CF_DIB 自动合成带 alpha 的 CF_DIBV5。
    public static class MessageClipboard
    {
        /// <summary>
        /// 按消息图所在的真实路径构造剪贴板 payload。
        /// <para>直接放原图本体的路径（FileDrop），粘贴到资源管理器或聊天程序时拿到的就是消息原图。</para>
        /// <para>仍附 CF_DIB，便于粘贴到不识别 FileDrop 的程序（贴成图片本体）。</para>
        /// </summary>
        public static void PackImageFile(string path)
        {
            var data = new System.Windows.Forms.DataObject();
            data.SetData(System.Windows.Forms.DataFormats.FileDrop, new[] { path });
            System.Drawing.Image? img = null;
            try
            {
                // Image.FromFile keeps the file open until the image is disposed. For that reason,
                // disposal waits in the finally block until after the clipboard has been set.
                img = System.Drawing.Image.FromFile(path);
                data.SetImage(img); // → CF_DIB + 系统自动合成 CF_DIBV5（带 alpha）
            }
            catch
            {
                // 图读不开就只有 FileDrop；消息图应当本来就存在，这里不再兜底「生成一张」。
            }
            try
            {
                SetDataWithRetry(data);
            }
            finally
            {
                // This runs whether or not setting the clipboard threw, so the source file is not
                // left open.
                img?.Dispose();
            }
        }

        /// <summary>
        /// 只放文件路径清单（CF_HDROP / FileDrop），<b>不带 CF_DIB</b>。给文件类消息用：
        /// 粘到资源管理器或聊天程序的输入框就是一个真实可「发送文件」的路径，
        /// 不会被接收端当成图片发出去。
        /// </summary>
        public static void PackFile(string path)
        {
            var data = new System.Windows.Forms.DataObject();
            data.SetData(System.Windows.Forms.DataFormats.FileDrop, new[] { path });
            SetDataWithRetry(data);
        }

        /// <summary>
        /// A false result becomes an InvalidOperationException carrying the error text, so callers
        /// of PackImageFile and PackFile see clipboard failures as exceptions.
        /// </summary>
        static void SetDataWithRetry(System.Windows.Forms.DataObject data)
        {
            // 走 ClipboardFast 的快速路径；失败时把原因抛给调用方。
            if (!ClipboardFast.TrySetDataObject(data, out string err))
                throw new InvalidOperationException(err);
        }

        /// <summary>
        /// 诊断用：返回此刻剪贴板里 Image / FileDrop 各有没有、第一个文件路径，
        /// 以及能不能真正读出像素（宽高）和读取过程的调试信息。
        /// <para>取剪贴板失败时最多重试 10 次，每次间隔 60ms。</para>
        /// </summary>
        public static (bool Bitmap, bool FileDrop, string FirstPath, int imgW, int imgH, string Detail) InspectImageClipboard()
        {
            System.Windows.Forms.IDataObject? d = null;
            System.Exception? lastEx = null;
            // Each thrown access error is recorded, followed by a 60 ms pause. The loop stops at
            // the first call that does not throw, even if that call returns null. After ten
            // failures d stays null, and lastEx's type and message become the Detail.
            for (int attempt = 0; attempt < 10; attempt++)
            {
                try { d = System.Windows.Forms.Clipboard.GetDataObject(); }
                catch (System.Exception ex) { lastEx = ex; System.Threading.Thread.Sleep(60); continue; }
                break;
            }
            if (d == null)
                return (false, false, "", 0, 0, lastEx == null ? "剪贴板是空的" : lastEx.GetType().Name + ": " + lastEx.Message);
            try
            {
                bool hasFile = d.GetDataPresent(System.Windows.Forms.DataFormats.FileDrop);
                bool hasBitmap = d.GetDataPresent(System.Windows.Forms.DataFormats.Bitmap);
                string file = "";
                if (hasFile)
                {
                    // The path list comes from the static Clipboard call rather than from d, so
                    // this is a second read of the clipboard.
                    var fl = System.Windows.Forms.Clipboard.GetFileDropList();
                    if (fl != null && fl.Count > 0) file = fl[0] ?? "";
                }
                int iw = 0, ih = 0;
                string dbg = "";
                // Up to three reads run in turn. While iw stays 0, no route has yielded a size
                // yet, and each route appends its outcome to dbg.
                if (hasBitmap)
                {
                    try
                    {
                        using (var img = System.Windows.Forms.Clipboard.GetImage())
                            if (img != null) { iw = img.Width; ih = img.Height; }
                            else dbg += "GetImage=null;";
                    }
                    catch (System.Exception e) { dbg += "GetImage=" + e.GetType().Name + ";"; }
                    // 再试一遍 IDataObject，直接取 Bitmap 格式的数据
                    if (iw == 0) { try { var any = d.GetData(System.Windows.Forms.DataFormats.Bitmap); dbg += "GetData=" + (any == null ? "null" : any.GetType().FullName) + ";"; if (any is System.Drawing.Image ai2) { iw = ai2.Width; ih = ai2.Height; } } catch (System.Exception e) { dbg += "GetDataErr=" + e.GetType().Name + ";"; } }
                    // 第三轮：按格式名 "Bitmap" 取，看看是不是 BitmapSource
                    if (iw == 0) { try { var w = d.GetData("Bitmap"); dbg += "GetData2=" + (w == null ? "null" : w.GetType().FullName) + ";"; if (w is System.Windows.Media.Imaging.BitmapSource bs) { iw = bs.PixelWidth; ih = bs.PixelHeight; } } catch (System.Exception e) { dbg += "GetData2Err=" + e.GetType().Name + ";"; } }
                }
                // Bitmap means the format was present, not that its pixels were readable. imgW and
                // imgH stay 0 when all three routes fail.
                return (hasBitmap, hasFile, file, iw, ih, "ok " + dbg);
            }
            catch (System.Exception e) { return (false, false, "", 0, 0, e.GetType().Name + ": " + e.Message); }
        }
    }
}
