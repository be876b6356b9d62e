using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TelveVo.Client.Services;
using TelveVo.Shared;

namespace TelveVo.Client;

public partial class MainWindow : Window
{
    // ---------- 本机缓存：图片、头像、收到的文件 ----------

    /// <summary>
    /// 本机缓存目录 %LocalAppData%\TelveVo\cache\子目录（和日志同一个根），用到时建好。
    /// 图片 = 图片气泡的原图和缩略图，头像 = 头像图，文件 = 点开/另存过的文件。
    /// </summary>
    internal static string InternalCacheDir(params string[] sub)
    {
        var parts = new[] { Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelveVo", "cache" };
        var dir = Path.Combine(parts.Concat(sub).ToArray());
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>文件在本机缓存里的位置：图片进「图片」、别的进「文件」，都按「{文件id}_文件名」存（同 SeedImageCache）。</summary>
    private static string LocalPathOf(FileRefPayload f)
    {
        // Invalid filename characters become "_", as in SeedImageCache.
        string safeName = string.Join("_", (f.Name ?? "file").Split(Path.GetInvalidFileNameChars()));
        return Path.Combine(InternalCacheDir(IsImageName(f.Name ?? "") ? "图片" : "文件"), $"{f.FileId}_{safeName}");
    }

    /// <summary>缓存里没有（或大小对不上）才下载。null = 文件已在本机，否则是没下成的原因。</summary>
    private static async Task<string?> DownloadIfNeeded(FileRefPayload f)
    {
        var local = LocalPathOf(f);
        // A size of 0 means unknown, so only existence is checked.
        if (File.Exists(local) && (f.Size <= 0 || new FileInfo(local).Length == f.Size)) return null;
        // A placeholder still uploading has no server address yet.
        if (string.IsNullOrWhiteSpace(f.Url)) return "这个文件还没传到服务器";
        var err = await App.Api.DownloadAsync(f.Url, local);
        // A failed download can leave a partial file; it is removed so the next try starts clean.
        if (err != null) { try { File.Delete(local); } catch { } }
        return err;
    }

    /// <summary>保证文件在本机缓存里，返回本机路径；下不下来返回 null。</summary>
    private static async Task<string?> EnsureFileOnDiskAsync(FileRefPayload f)
        => await DownloadIfNeeded(f) == null ? LocalPathOf(f) : null;

    /// <summary>读整张图（读完就放开文件），冻结后可跨线程用；读不出返回 null。</summary>
    private static BitmapSource? DecodeImageFile(string path)
    {
        try
        {
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            bi.UriSource = new Uri(path, UriKind.Absolute);
            bi.EndInit();
            bi.Freeze();
            return bi;
        }
        catch { return null; }
    }

    /// <summary>图片气泡的原图：下到缓存（已有就直接用），解码后换上；提示条跟着收起。</summary>
    private async Task LoadImageIntoAsync(FileRefPayload f, Image img, TextBlock hint, bool thumbShown)
    {
        var path = await EnsureFileOnDiskAsync(f);
        var bmp = path == null ? null : await Task.Run(() => DecodeImageFile(path));
        if (bmp == null)
        {
            // With a thumbnail already on screen only the original is missing.
            hint.Text = thumbShown ? "原图没拉下来（点图再试）" : "图片没加载出来（点一下下载原文件）";
            hint.Visibility = Visibility.Visible;
            return;
        }
        img.Source = bmp;
        hint.Visibility = Visibility.Collapsed;
    }

    /// <summary>还在上传的图：直接显示本机那份。「发送中…」提示留着，发完整个气泡会换掉。</summary>
    private async Task LoadLocalImageIntoAsync(string localPath, Image img, TextBlock hint)
    {
        var bmp = await Task.Run(() => DecodeImageFile(localPath));
        if (bmp != null) img.Source = bmp;
    }

    /// <summary>文件气泡：点一下先下到本机（已下过就不再下），再用系统默认程序打开。</summary>
    private async void OpenFile_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not FileRefPayload f) return;
        LblStatusBar.Text = $"正在下载「{f.Name}」…";
        var err = await DownloadIfNeeded(f);
        if (err != null) { LblStatusBar.Text = $"「{f.Name}」没下载下来：{err}"; return; }
        var path = LocalPathOf(f);
        LblStatusBar.Text = OpenerService.Open(path)
            ? $"已打开「{f.Name}」"
            : $"文件已经下到 {path}，但这台电脑上没有能打开它的程序";
    }

    /// <summary>看大图：单独一个窗口，按屏幕大小缩放；没有现成的图就先从缓存/服务器拿。</summary>
    private async void ShowImageWindow(FileRefPayload f, ImageSource? src)
    {
        if (src == null)
        {
            var path = await EnsureFileOnDiskAsync(f);
            if (path != null) src = DecodeImageFile(path);
        }
        if (src == null) { LblStatusBar.Text = "这张图读不到了，过会儿再试"; return; }
        var wa = SystemParameters.WorkArea;
        var win = new Window
        {
            Title = string.IsNullOrWhiteSpace(f.Name) ? "图片" : f.Name,
            Width = Math.Min(wa.Width * 0.9, Math.Max(320, src.Width + 40)),
            Height = Math.Min(wa.Height * 0.9, Math.Max(240, src.Height + 60)),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = IsVisible ? this : null,
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1F2329")),
            ShowInTaskbar = false,
            FontFamily = new FontFamily("Microsoft YaHei UI, Microsoft YaHei"),
            Content = new Image { Source = src, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly, Margin = new Thickness(10) },
        };
        win.KeyDown += (_, ke) => { if (ke.Key == Key.Escape) win.Close(); };
        win.Show();
    }

    /// <summary>在待发气泡里找「发送中」那行灰字（Tag = "SendHint"）。文件气泡里它在按钮内容里，所以走逻辑树。</summary>
    private static TextBlock? FindSendHint(DependencyObject root)
    {
        if (root is TextBlock tb && tb.Tag as string == "SendHint") return tb;
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            var hit = FindSendHint(child);
            if (hit != null) return hit;
        }
        return null;
    }

    /// <summary>文件大小：B / KB / MB / GB。</summary>
    internal static string SizeText(long bytes)
    {
        if (bytes < 1024) return Math.Max(0, bytes) + " B";
        if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("0.#") + " KB";
        if (bytes < 1024L * 1024 * 1024) return (bytes / 1024.0 / 1024).ToString("0.#") + " MB";
        return (bytes / 1024.0 / 1024 / 1024).ToString("0.##") + " GB";
    }

    /// <summary>
    /// 有的截图工具往剪贴板放的 32 位图 alpha 全是 0，原样存成 PNG 就是一张全透明的图。
    /// alpha 全为 0 时按不透明补回来；有任何一点不透明就原样返回。
    /// </summary>
    private static BitmapSource HealTransparentShot(BitmapSource img)
    {
        try
        {
            // Pbgra32 shares Bgra32's byte layout; its bytes are read as they are, since
            // unpremultiplying zero alpha would wipe the colours.
            var src = img.Format == PixelFormats.Bgra32 || img.Format == PixelFormats.Pbgra32
                ? img
                : new FormatConvertedBitmap(img, PixelFormats.Bgra32, null, 0);
            int w = src.PixelWidth, h = src.PixelHeight, stride = w * 4;
            var px = new byte[stride * h];
            src.CopyPixels(px, stride, 0);
            for (int i = 3; i < px.Length; i += 4)
                if (px[i] != 0) return img;
            for (int i = 3; i < px.Length; i += 4) px[i] = 255;
            var healed = BitmapSource.Create(w, h, img.DpiX > 0 ? img.DpiX : 96, img.DpiY > 0 ? img.DpiY : 96,
                PixelFormats.Bgra32, null, px, stride);
            healed.Freeze();
            return healed;
        }
        catch { return img; }
    }

    // ---------- 拖文件进消息区 ----------

    private void MsgArea_DragOver(object sender, DragEventArgs e)
    {
        bool files = e.Data.GetDataPresent(DataFormats.FileDrop);
        e.Effects = files && _currentConvId != 0 ? DragDropEffects.Copy : DragDropEffects.None;
        if (files) LblStatusBar.Text = _currentConvId != 0 ? "松手就发到这个会话" : "先在左边选一个会话";
        e.Handled = true;
    }

    private void MsgArea_DragLeave(object sender, DragEventArgs e)
    {
        LblStatusBar.Text = "";
    }

    /// <summary>拖进来的文件走和「📎 发文件」同一条路发出去；文件夹会被跳过。</summary>
    private async void MsgArea_Drop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0) return;
        if (_currentConvId == 0) { LblStatusBar.Text = "先在左边选一个会话"; return; }
        await SendFilesAsync(paths);
    }
}
