/*
 * Handles outgoing attachments and the media parts of chat bubbles: file and image uploads,
 * client-side JPEG thumbnails, loading a thumbnail before the original, push-to-talk voice
 * recording, photos from the Windows Camera app, and person cards sent as card messages. A file
 * send first shows a pending bubble under a negative fake id whose local path sits in
 * _pendingLocalFiles. It then uploads the file (plus a thumbnail for large images), sends a
 * message referencing the uploaded ids, and swaps the pending bubble for the real one. The camera
 * path polls the camera roll folders and passes the newest new photo into the same send routine.
 * Three self-tests return a text report ending in PASS or FAIL.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.AspNetCore.SignalR.Client;
using TelveVo.Shared;

namespace TelveVo.Client;

public partial class MainWindow : Window
{
    // ---------- 自测：群成员列表的头像壳----------
    internal string MemberAvatarSelfTest()
    {
        // ok is combined with &=, so every check still runs and appends its line, but one failure
        // turns the whole report into FAIL.
        bool ok = true;
        var sb = new System.Text.StringBuilder();
        // A check passes only when the first text found equals wantText and an Image exists and is
        // not Visible; a cell with no Image at all fails.
        void Check(string label, UIElement el, string wantText)
        {
            string got = FindFirstText(el)?.Text ?? "(null)";
            var img = FindFirstImage(el);
            bool imgHidden = img != null && img.Visibility != Visibility.Visible;
            bool pass = got == wantText && imgHidden;
            ok &= pass;
            sb.Append($"{label}='{got}'(want '{wantText}') imgHidden={imgHidden} {(pass ? "PASS" : "FAIL")}; ");
        }
        // For a name with a prefix before the hyphen, the test expects the first character after
        // the hyphen, not the first character of the whole name.
        Check("首字", MemberAvatarCell(101, null, "东湖-小北", false), "小");
        Check("机器人", MemberAvatarCell(102, null, "东湖-小北", true), "🤖");
        Check("emoji", MemberAvatarCell(103, "🙂", "老张", false), "🙂");
        // The check runs right after the cell is built, so even with an image URL the test expects
        // the letter layer to show and the Image to stay hidden.
        Check("图片", MemberAvatarCell(104, "/api/files/515", "老张", false), "老");
        // 尺寸：40×40 圆角胶囊
        var card = MemberAvatarCell(105, null, "阿木", false) as Border;
        // The double comparison allows 0.01 of slack, and the corner radius must be positive; if
        // the cell is not a Border, the cast yields null and the check fails.
        bool sizeOk = card != null && Math.Abs(card.Width - 40) < 0.01 && Math.Abs(card.Height - 40) < 0.01
                      && card.CornerRadius.TopLeft > 0;
        ok &= sizeOk;
        sb.Append($"尺寸40x40+圆角={sizeOk}");
        // Concatenating the StringBuilder with a string calls its ToString.
        return sb + (ok ? " => PASS" : " => FAIL");
    }

    /// <summary>在成员列表项里找头像壳里的 Image（用来证明字母那层是藏起来的）。</summary>
    private static Image? FindFirstImage(DependencyObject root)
    {
        // Depth-first, pre-order search that includes the root itself and returns the first Image
        // it meets.
        if (root is Image img) return img;
        int n = VisualChildCount(root);
        for (int i = 0; i < n; i++)
        {
            var hit = FindFirstImage(VisualChildAt(root, i));
            if (hit != null) return hit;
        }
        return null;
    }

    internal string PendingSendSelfTest()
    {
        // 造一条带本地文件的假待发消息：确认「传到图片成功」那一步能显示预览图
        string tmp = Path.Combine(Path.GetTempPath(), "obderel-pending-selftest.png");
        // Draws a 200×120 steel-blue rectangle at 96 DPI and saves it as PNG, so a real decodable
        // image sits on disk for the preview.
        var vis = new System.Windows.Media.DrawingVisual();
        using (var dc = vis.RenderOpen())
            dc.DrawRectangle(System.Windows.Media.Brushes.SteelBlue, null,
                new Rect(0, 0, 200, 120));
        var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(200, 120, 96, 96,
            System.Windows.Media.PixelFormats.Pbgra32);
        rtb.Render(vis);
        var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
        using (var fs = File.Create(tmp)) enc.Save(fs);

        // The id is negative, like the pending ids SendFilesAsync makes, and the same value goes
        // into the payload's FileId.
        long fakeId = -424242;
        // Registered before Bubble is called, so the bubble can find the local file when it
        // builds.
        _pendingLocalFiles[fakeId] = tmp;
        var pend = Bubble(new TelveVo.Shared.MessageDto
        {
            Id = fakeId, ConversationId = -1, Kind = TelveVo.Shared.MessageKind.Image,
            SenderUserId = App.Api.Me?.Id ?? 1, SenderName = "自测",
            Content = System.Text.Json.JsonSerializer.Serialize(new TelveVo.Shared.FileRefPayload {
                Name = "自测图.png", Size = new System.IO.FileInfo(tmp).Length, FileId = fakeId, Url = "" }),
            CreatedAt = DateTime.Now,
        });
        // 现在「发送中」立刻显示是正确的（光污染 fix）——自测要区分的是：
        // (1) 没传完时灰字仍是「发送中」、(2) 传失败立刻变「发送失败」、(3) 已叠本地预览。
        var hintBefore = FindSendHint(pend);
        string mid = hintBefore?.Text ?? "(null)";
        bool imageLoadedFromLocal = false;
        // 同步路径直接抛预览图 BitmapSource；异步路径靠 _pendingLocalFiles——等一会儿看图到没
        var f = new System.Windows.Threading.DispatcherFrame();
        var t = new System.Windows.Threading.DispatcherTimer(
            System.TimeSpan.FromMilliseconds(500), System.Windows.Threading.DispatcherPriority.Background,
            (_, _) => f.Continue = false, System.Windows.Threading.Dispatcher.CurrentDispatcher);
        t.Start();
        System.Windows.Threading.Dispatcher.PushFrame(f);
        t.Stop();
        // The local preview counts as loaded only if the first Image in the bubble has a Source by
        // now.
        imageLoadedFromLocal = FindFirstImage(pend)?.Source != null;
        MarkPendingFailed(pend, "自测失败原因");          // 模拟上传失败：灰字变醒目
        string afterFail = FindSendHint(pend)?.Text ?? "(null)";
        // Cleanup ignores delete errors, for example when the file is still open.
        _pendingLocalFiles.Remove(fakeId);
        try { File.Delete(tmp); } catch { }
        // The pending hint must match exactly, and the failed hint only needs to contain the
        // failure phrase.
        bool ok = mid == "发送中…" && imageLoadedFromLocal
            && afterFail.Contains("发送失败");
        return $"hintBefore='{mid}' imageLoadedFromLocal={imageLoadedFromLocal} " +
               $"hintAfterFail='{afterFail}' => {(ok ? "PASS" : "FAIL")}";
    }

    /// <summary>发送失败时把灰小label换成红字「发送失败 + 原因」。</summary>
    private void MarkPendingFailed(UIElement pendingBubble, string reason)
    {
        var hint = FindSendHint(pendingBubble);
        // A bubble without a send hint is left unchanged.
        if (hint == null) return;
        hint.Text = "⚠ 发送失败：" + reason;
        hint.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D9534F"));
        // Made Visible in case the hint was hidden before the failure.
        hint.Visibility = Visibility.Visible;
    }

    /// <summary>逐个上传文件：先贴本地待发气泡，上传成功后发消息并换成正式气泡。</summary>
    private async Task SendFilesAsync(string[] paths)
    {
        // An empty array returns before the button is disabled, so nothing needs restoring.
        if (paths.Length == 0) return;
        BtnAttach.IsEnabled = false;
        // Captured once, so files keep going to the conversation that was open when sending began,
        // even if the user switches mid-batch.
        long convId = _currentConvId;
        int okCount = 0;
        try
        {
            for (int i = 0; i < paths.Length; i++)
            {
                string path = paths[i];
                var fi = new FileInfo(path);
                // Missing files are skipped silently and get no bubble.
                if (!fi.Exists) continue;
                // The limit is 52,428,800 bytes. The size shown uses integer division, so
                // 73,400,320 bytes reads as 70 MB. OK moves on to the next file; Cancel ends the
                // whole batch.
                if (fi.Length > 50L * 1024 * 1024)
                {
                    if (MessageBox.Show($"「{fi.Name}」有 {fi.Length / 1024 / 1024} MB，超过 50 MB。\n\n继续发剩下的吗？", "青禾·联",
                            MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
                        continue;
                    break;
                }
                bool isImage = IsImageName(fi.Name);
                // Ticks plus the loop index keeps ids distinct within one batch even when the
                // clock has not advanced between files.
                long fakeId = -(DateTime.UtcNow.Ticks + i);
                // Registered before Bubble so the pending bubble can show the local file as a
                // preview.
                _pendingLocalFiles[fakeId] = path;
                var pending = new MessageDto
                {
                    Id = fakeId, ConversationId = convId,
                    SenderUserId = App.Api.Me?.Id ?? 0,
                    SenderName = App.Api.Me?.DisplayName ?? App.Api.Me?.Username ?? "我",
                    Kind = isImage ? MessageKind.Image : MessageKind.File,
                    Content = JsonSerializer.Serialize(new FileRefPayload { FileId = fakeId, Name = fi.Name, Size = fi.Length, Url = "" }),
                    CreatedAt = DateTime.Now,
                };
                UIElement pendingBubble = Bubble(pending);
                MsgPanel.Children.Add(pendingBubble);
                ScrollToEnd();
                BtnAttach.Content = $"发送中 {i + 1}/{paths.Length}…";
                // Shown with one decimal, e.g. 1536 bytes reads as 1.5 KB.
                LblStatusBar.Text = $"正在上传「{fi.Name}」（{fi.Length / 1024.0:0.#} KB）…";
                // Exceptions from the upload are not caught here; they leave the method after the
                // finally block re-enables the button.
                var up = await App.Api.UploadAsync(path, null);
                if (!up.Success || up.Data == null)
                {
                    // A failed upload leaves the bubble in place, marked red, and the loop carries
                    // on with the next file.
                    MarkPendingFailed(pendingBubble, up.Message ?? "上传失败");
                    _pendingLocalFiles.Remove(fakeId);
                    continue;
                }
                var file = up.Data;
                // Re-checked against the server-returned name, which decides the final kind; the
                // pending bubble used the local name.
                bool isImg = IsImageName(file.Name);
                // The cache entry is keyed by the server file id, so opening the sent image can
                // use the original local file.
                if (isImg) SeedImageCache(file.Id, file.Name, path);
                // Zero means no uploaded thumbnail; LoadImageWithThumbAsync then asks the server's
                // thumb endpoint instead.
                long thumbId = 0;
                if (isImg)
                {
                    string? thumbPath = TryMakeThumbJpeg(path);
                    if (thumbPath != null)
                    {
                        // Thumbnail failures are swallowed, so the message still goes out without
                        // a thumbnail, and the temp JPEG is deleted in every case.
                        try
                        {
                            var thumbUp = await App.Api.UploadAsync(thumbPath, null);
                            if (thumbUp.Success && thumbUp.Data != null) thumbId = thumbUp.Data.Id;
                        }
                        catch { }
                        finally { try { File.Delete(thumbPath); } catch { } }
                    }
                }
                string payload = JsonSerializer.Serialize(new FileRefPayload
                {
                    FileId = file.Id, Name = file.Name, Size = file.Size, Url = file.Url, ThumbId = thumbId
                });
                // Each send gets a fresh GUID in N format (32 hex digits) as its client-side id.
                var sent = await App.Api.SendAsync(convId, payload, Guid.NewGuid().ToString("N"),
                    isImg ? MessageKind.Image : MessageKind.File);
                if (!sent.Success || sent.Data == null)
                {
                    // The file is already on the server here; only the message failed.
                    MarkPendingFailed(pendingBubble, sent.Message ?? "文件传上去了，但消息没发出去");
                    _pendingLocalFiles.Remove(fakeId);
                    continue;
                }
                _pendingLocalFiles.Remove(fakeId);
                // The bubble is swapped only if the user still views that conversation; the
                // conversation preview is updated either way.
                if (sent.Data.ConversationId == _currentConvId)
                {
                    MsgPanel.Children.Remove(pendingBubble);
                    AppendMessage(sent.Data);
                }
                UpdateConvPreview(sent.Data);
                okCount++;
            }
            // Only files whose message was sent count toward the total.
            LblStatusBar.Text = okCount > 0 ? $"已发出 {okCount} 个文件" : "没有发出文件";
        }
        finally
        {
            BtnAttach.IsEnabled = true;
            BtnAttach.Content = "📎 发文件";
        }
    }

    /// <summary>把本地原文件写进图片缓存，按「{文件id}_文件名」存，点开时直接命中缓存。</summary>
    internal static void SeedImageCache(long fileId, string name, string localSourcePath)
    {
        // Seeding is best-effort: any error is swallowed.
        try
        {
            if (string.IsNullOrEmpty(localSourcePath) || !File.Exists(localSourcePath)) return;
            // Invalid filename characters become underscores by splitting and re-joining, e.g.
            // a:b.png becomes a_b.png; a null name becomes img.
            string safeName = string.Join("_", (name ?? "img").Split(Path.GetInvalidFileNameChars()));
            string dest = Path.Combine(InternalCacheDir("图片"), $"{fileId}_{safeName}");
            // An existing entry is kept, so the copy runs only for a new key such as 515_a_b.png.
            if (!File.Exists(dest)) File.Copy(localSourcePath, dest, overwrite: true);
        }
        catch { }
    }

    // ---------- 发图片变文件气泡----------

    /// <summary>收端/发端共用的判定：图片种 + 文件名是图片扩展名 → 就该渲染成图片气泡。</summary>
    internal static bool RenderAsImage(MessageKind kind, string fileName)
    {
        // 图片种只认 Image
        if (kind == MessageKind.Image) return IsImageName(fileName ?? "");
        // Any other kind returns false, even with an image extension, so a File message named .png
        // stays a file bubble.
        return false;
    }

    // ---------- 发送端客户端压缩缩略图----------
    // 大图（>150KB 且长边>480）才缩：长边压到 480，JPEG quality=80，小图直接返回 null。
    // 全程 WPF 原生编解码（BitmapImage/JpegBitmapEncoder）——发送端就能免装 GDI+。
    internal static string? TryMakeThumbJpeg(string srcPath)
    {
        // Any exception yields null, meaning no thumbnail; the caller owns and deletes the
        // returned temp file.
        try
        {
            var fi = new FileInfo(srcPath);
            // The threshold is 153,600 bytes.
            if (!fi.Exists || fi.Length < 150 * 1024) return null;   // 小图直发，不批处理化
            var bi = new System.Windows.Media.Imaging.BitmapImage();
            bi.BeginInit();
            // OnLoad decodes fully and releases the source file, and Freeze lets the bitmap be
            // used off its creating thread.
            bi.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bi.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat;
            bi.UriSource = new Uri(srcPath, UriKind.Absolute);
            bi.EndInit();
            bi.Freeze();
            const int maxSide = 480;
            int longSide = Math.Max(bi.PixelWidth, bi.PixelHeight);
            if (longSide <= maxSide) return null;                    // 长边 ≤480 的图本身就小，不缩
            // Example: a 4000×3000 image gets scale 0.12 and becomes 480×360. Each side is kept at
            // least 1 px, so a 5000×5 strip becomes 480×1.
            double scale = (double)maxSide / longSide;
            int newW = Math.Max(1, (int)Math.Round(bi.PixelWidth * scale));
            int newH = Math.Max(1, (int)Math.Round(bi.PixelHeight * scale));
            // The scale factors are derived from the rounded sizes, so the output is exactly newW
            // by newH pixels.
            var scaled = new System.Windows.Media.Imaging.TransformedBitmap(bi,
                new System.Windows.Media.ScaleTransform((double)newW / bi.PixelWidth,
                                                        (double)newH / bi.PixelHeight));
            var enc = new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = 80 };
            enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(scaled));
            // A GUID in the name keeps concurrent thumbnails from colliding in the temp folder.
            string dst = Path.Combine(Path.GetTempPath(), "obderel-thumb-" + Guid.NewGuid().ToString("N") + ".jpg");
            using (var fs = File.Create(dst)) enc.Save(fs);
            return dst;
        }
        catch { return null; }
    }

    /// <summary>图片气泡加载：先拉缩略图（没有就拉原图）秒开，再后台拉原图，画质升上来再换。</summary>
    private async Task LoadImageWithThumbAsync(FileRefPayload f, Image img, TextBlock hint)
    {
        // ThumbId above zero means the sender uploaded a thumbnail; otherwise the server is asked
        // for a thumbnail of the original.
        bool isReal = f.ThumbId > 0;
        string thumbUrl = isReal ? "/api/files/" + f.ThumbId
                                 : "/api/files/" + f.FileId + "/thumb";           // 老消息服务端现缩
        // The two prefixes keep sender thumbnails and server thumbnails apart in the shared image
        // cache.
        string thumbName = isReal ? "thumb-" + f.ThumbId + ".jpg"
                                  : "srvthumb-" + f.FileId + ".jpg";
        bool thumbShown = false;
        try
        {
            string local = Path.Combine(InternalCacheDir("图片"), thumbName);
            // A cached thumbnail is reused without downloading it again.
            if (!File.Exists(local))
            {
                var downloadError = await App.Api.DownloadAsync(thumbUrl, local);
                // A non-null result is treated as failure, and the partial file is removed so a
                // broken file is not reused from the cache later.
                if (downloadError != null) { local = ""; try { File.Delete(Path.Combine(InternalCacheDir("图片"), thumbName)); } catch { } }
            }
            if (!string.IsNullOrEmpty(local) && File.Exists(local))
            {
                var bi = new System.Windows.Media.Imaging.BitmapImage();
                bi.BeginInit(); bi.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bi.UriSource = new Uri(local, UriKind.Absolute); bi.EndInit(); bi.Freeze();
                img.Source = bi;
                // The hint tells the user the full image is still coming.
                hint.Text = "原图加载中…"; hint.Visibility = Visibility.Visible;
                thumbShown = true;
            }
        }
        catch { }
        // 原图：复用已有 LoadImageIntoAsync（带本地缓存 id_文件名 → 秒开）
        await LoadImageIntoAsync(f, img, hint, thumbShown);
    }

    // ---------- 语音输入（本地录音，存成本地 .wav，松手后作为文件消息发出去）----------
    internal static bool IsVoiceName(string name)
    {
        // The extension check ignores case; a null name yields an empty extension and false.
        string ext = (Path.GetExtension(name ?? "") ?? "").ToLowerInvariant();
        return ext is ".wav" or ".mp3" or ".m4a" or ".amr" or ".ogg" or ".aac";
    }

    private void BtnVoice_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Marked handled so the button does no further handling of the press.
        e.Handled = true;
        // A second press during a recording is ignored.
        if (_voiceRecording) return;
        if (_currentConvId == 0) { LblStatusBar.Text = "先选一个会话再录"; return; }
        try
        {
            // 60 秒硬顶
            string path = Path.Combine(Path.GetTempPath(), "obderel-voice-" + Guid.NewGuid().ToString("N") + ".wav");
            // mciSendString sends MCI command strings and returns non-zero on error; the alias
            // wmsrec names the device for later commands.
            int openErr = mciSendString("open new type waveaudio alias wmsrec", null, 0, IntPtr.Zero);
            if (openErr != 0) { LblStatusBar.Text = "打不开麦克风（错误码 " + openErr + "）"; return; }
            mciSendString("set wmsrec time format milliseconds", null, 0, IntPtr.Zero);
            int recErr = mciSendString("record wmsrec", null, 0, IntPtr.Zero);
            if (recErr != 0)
            {
                // Closing after a failed record frees the alias so the next attempt can open it
                // again.
                mciSendString("close wmsrec", null, 0, IntPtr.Zero);
                LblStatusBar.Text = "录不了音（错误码 " + recErr + "）：可能是没麦克风或系统不允许";
                return;
            }
            _voiceTempPath = path;    // stop 时写这个
            _voiceRecording = true;
            _voiceStart = DateTime.Now;
            BtnVoice.Content = "● 松手发送 0s";
            LblStatusBar.Text = "正在录音…松手就发（最长 60 秒）";
            // Ticks every 200 ms to refresh the whole seconds shown on the button.
            _voiceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            _voiceTimer.Tick += (_, _) =>
            {
                var s = (int)(DateTime.Now - _voiceStart).TotalSeconds;
                BtnVoice.Content = $"● 松手发送 {s}s";
                // At 60 seconds it calls the release handler with a synthesized left-button event,
                // the same path as letting go.
                if (s >= 60) BtnVoice_MouseUp(this, new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left));
            };
            _voiceTimer.Start();
        }
        catch (Exception ex)
        {
            LblStatusBar.Text = "录音出错：" + ex.Message;
        }
    }

    private void BtnVoice_MouseLeave(object sender, MouseEventArgs e)
    {
        // Dragging off the button while recording counts as letting go.
        if (_voiceRecording) BtnVoice_MouseUp(sender, new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left));
    }

    private UIElement BuildVoiceBubble(FileRefPayload f)
    {
        var root = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var btn = new Button
        {
            Content = "▶", Width = MsgAvatarCol, Height = 30,
            Style = (Style)FindResource("QuickBtn"),     // 圆形、跟随配色，不用系统灰
            FontSize = 13, Margin = new Thickness(0, 0, 8, 0),
            ToolTip = "点一下听（再点一下暂停）"
        };
        // A 150×6 track; the fill starts at width 0, and both the fill and the track width are
        // passed to ToggleVoiceAsync on click.
        var bar = new Grid { Width = 150, Height = 6, VerticalAlignment = VerticalAlignment.Center };
        // 底轨：柔和浅灰蓝，不用系统 AccentBrush（粗黑蓝会像错误提示）
        bar.Children.Add(new Border { Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DDE3EA")), CornerRadius = new CornerRadius(3) });
        // 已播进度色块：用 Accent 主题色，左到右
        var fill = new Border
        {
            Background = (Brush)FindResource("Accent"), CornerRadius = new CornerRadius(3),
            HorizontalAlignment = HorizontalAlignment.Left, Width = 0,
        };
        bar.Children.Add(fill);
        var info = new TextBlock
        {
            Text = SizeText(f.Size), FontSize = 11.5, Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#8B97A5")),
        };
        root.Children.Add(btn);
        root.Children.Add(bar);
        root.Children.Add(info);
        btn.Click += async (_, _) => await ToggleVoiceAsync(f, btn, fill, bar.Width);
        return root;
    }
    // ---------- 相机钩子：本程序没有内置相机，走 Windows 相机 + 胶片库 ----------
    // 拍完存到 Camera Roll（或中文版「相机胶卷」）。自动发，不让用户自己去找/发——两步发送会把人绕晕。
    internal static IEnumerable<string> CameraRollDirs()
    {
        string pics = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        // Without a Pictures folder no candidates are produced.
        if (string.IsNullOrWhiteSpace(pics))
        {
            yield break;
        }
        // Both folder names are yielded without checking that they exist; FindNewestNewImage skips
        // missing ones.
        yield return Path.Combine(pics, "Camera Roll");
        yield return Path.Combine(pics, "相机胶卷");
    }

    /// <summary>
    /// Returns the image with the latest write time strictly after since, across all dirs;
    /// unreadable dirs or files are skipped, ties keep the first found, and no match gives null.
    /// </summary>
    internal static string? FindNewestNewImage(IEnumerable<string> dirs, DateTime since)
    {
        string? best = null;
        DateTime bestTime = DateTime.MinValue;
        foreach (string d in dirs)
        {
            if (string.IsNullOrWhiteSpace(d) || !Directory.Exists(d)) continue;
            IEnumerable<string> files;
            try { files = Directory.EnumerateFiles(d); } catch { continue; }
            foreach (string f in files)
            {
                if (!IsImageName(f)) continue;
                DateTime wt;
                try { wt = File.GetLastWriteTime(f); } catch { continue; }
                if (wt <= since) continue;                 // 拍之前就有的照片不算
                if (wt > bestTime) { bestTime = wt; best = f; }
            }
        }
        return best;
    }

    private async void BtnCamera_Click(object sender, RoutedEventArgs e)
    {
        if (_currentConvId == 0) { LblStatusBar.Text = "先选一个会话再拍照"; return; }
        // Snapshotted once so each poll reuses the same two paths.
        var dirs = CameraRollDirs().ToList();
        // Example: a click at 10:00:00 sets since to 09:59:58, so any image written after that
        // counts as new.
        DateTime since = DateTime.Now.AddSeconds(-2);          // 相机启动到拍完之间的误差
        try
        {
            // The camera URI is opened through the shell, which needs UseShellExecute.
            Process.Start(new ProcessStartInfo("microsoft.windows.camera:") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // 没装相机应用 → 提示改用「发文件」，至少不会点了没反应
            LblStatusBar.Text = "打不开相机（" + ex.Message + "）。可以先用「📎 发文件」选一张图";
            return;
        }
        BtnCamera.Content = "📷 等照片…"; LblStatusBar.Text = "相机已打开：拍一张，照片会自动发到聊天里";
        try
        {
            var until = DateTime.Now.AddMinutes(2);              // 相机可不受控，这里硬顶 2 分钟
            // Polls every 700 ms for up to two minutes, roughly 170 polls.
            while (DateTime.Now < until)
            {
                await Task.Delay(700);
                string? hit = FindNewestNewImage(dirs, since);
                if (hit != null)
                {
                    // The extra 600 ms gives the camera time to finish writing before the upload
                    // reads the file.
                    await Task.Delay(600);                       // 等写盘结束再读
                    LblStatusBar.Text = "拍到照片了，正在发送…";
                    // Only the first photo found is sent. SendFilesAsync reads _currentConvId at
                    // this moment, which may differ from the conversation open when the camera
                    // started.
                    await SendFilesAsync(new[] { hit });
                    return;
                }
            }
            LblStatusBar.Text = "等了两分钟没等到新照片（相机可能没存到「相机胶卷」）";
        }
        finally { BtnCamera.Content = "📷 拍照"; }
    }

    internal string CameraSelfTest()
    {
        // 纯逻辑只测「挑最新一张图」：不真启动相机（客户端上跑启动 Windows Camera 进程是能成的，但 CI/自测不该）
        bool ok = true;
        var sb = new System.Text.StringBuilder();
        // A unique folder per run, removed recursively in the finally block.
        string tmpDir = Path.Combine(Path.GetTempPath(), "obderel-cam-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tmpDir);
        try
        {
            string oldPng = Path.Combine(tmpDir, "old.png");
            string newJpg = Path.Combine(tmpDir, "new.jpg");
            string txt = Path.Combine(tmpDir, "new.txt");
            File.WriteAllBytes(oldPng, new byte[] { 1, 2, 3 });
            File.WriteAllBytes(newJpg, new byte[] { 4, 5, 6 });
            File.WriteAllBytes(txt, new byte[] { 7, 8, 9 });
            // Write times are set explicitly so the test does not depend on how fast the files are
            // written.
            File.SetLastWriteTime(oldPng, DateTime.Now.AddHours(-1));   // 太老 → 排除
            File.SetLastWriteTime(newJpg, DateTime.Now);                // 正解
            File.SetLastWriteTime(txt, DateTime.Now);                   // 新但非图 → 排除
            // With since five minutes back, the old PNG and the text file are excluded and new.jpg
            // is expected.
            string? hit = FindNewestNewImage(new[] { tmpDir }, DateTime.Now.AddMinutes(-5));
            bool a = hit == newJpg;
            ok &= a; sb.Append($"只认新图='{Path.GetFileName(hit ?? "null")}'(want new.jpg) {(a ? "PASS" : "FAIL")}; ");
            // A since value in the future must match nothing.
            string? none = FindNewestNewImage(new[] { tmpDir }, DateTime.Now.AddMinutes(5)); // 全是旧的
            bool b = none == null;
            ok &= b; sb.Append($"比它新就没有={none == null} {(b ? "PASS" : "FAIL")}; ");
            // 目录候选：至少应能列出两个候选名（哪个存在由用户系统决定）
            var cand = CameraRollDirs().ToList();
            // Exactly two candidates are required, so a machine without a Pictures folder fails
            // this check.
            bool c = cand.Count == 2 && cand.All(x => x.EndsWith("Camera Roll") || x.EndsWith("相机胶卷"));
            ok &= c; sb.Append($"相机目录两个={cand.Count} {(c ? "PASS" : "FAIL")}");
        }
        finally { try { Directory.Delete(tmpDir, true); } catch { } }
        return sb + (ok ? " => PASS" : " => FAIL");
    }
    // 把别人的资料卡片塞进消息：复用引擎已有的 CardPayload 渲染，不新造消息种
    // （全桌面遗留多端分叉的历史教训——名片走富卡片，老客户端能看、好回滚）
    internal static string BuildPersonCardJson(UserDto u)
    {
        // Roles are joined with the Chinese list comma; with no roles, a default role word is
        // used.
        string roleText = u.Roles != null && u.Roles.Count > 0 ? string.Join("、", u.Roles) : "同事";
        string store = string.IsNullOrWhiteSpace(u.StoreName) ? "" : u.StoreName;
        var card = new CardPayload
        {
            Title = u.DisplayName,
            Subtitle = string.IsNullOrEmpty(store) ? roleText : store + " · " + roleText,
            Color = "#4FC08D",   // 名片用品牌绿，和系统卡片的蓝紫区分开
            Footer = "青禾·联 个人名片",
            Elements = new List<CardElement>
            {
                new() { Type = "fields", Fields = new List<CardField>
                {
                    new() { Label = "账号", Value = u.Username },
                    new() { Label = "门店", Value = store },
                    new() { Label = "岗位", Value = roleText }
                } },
                new() { Type = "note", Text = "这是个人名片。同店同事可直接在通讯录找到他。" }
            }
        };
        return JsonSerializer.Serialize(card);
    }

    private async Task SendPersonCardAsync(UserDto u)
    {
        // Captured before the await so the card goes to the conversation open at click time.
        long convId = _currentConvId;
        if (convId == 0) { LblStatusBar.Text = "先在左边选一个会话，再发名片"; return; }
        string json = BuildPersonCardJson(u);
        var sent = await App.Api.SendAsync(convId, json, Guid.NewGuid().ToString("N"), MessageKind.Card);
        if (!sent.Success || sent.Data == null) { LblStatusBar.Text = sent.Message ?? "名片没发出去"; return; }
        // Appended only if the user still views that conversation; the preview is updated
        // regardless.
        if (sent.Data.ConversationId == _currentConvId) AppendMessage(sent.Data);
        UpdateConvPreview(sent.Data);
        LblStatusBar.Text = "已发出「" + u.DisplayName + "」的个人名片";
    }
}
