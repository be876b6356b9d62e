/*
 * Turns a user-chosen image file into a fixed-size square avatar PNG. TryDecode loads the first
 * frame and the frame count into a PickedAvatar. SaveCroppedPng maps the preview's zoom and pan
 * offsets back to a source rectangle through ComputeCropRect, whose base scale comes from
 * CoverScale. It then crops that rectangle, scales it to 256×256 and writes it under the temp
 * folder.
 */
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TelveVo.Client;

/// <summary>用户选好的头像图：第一帧、帧数、源文件路径。</summary>
public sealed class PickedAvatar
{
    /// <summary>第一帧。FrameCount>1 表示是动图。</summary>
    public BitmapSource Frame { get; init; } = default!;
    /// <summary>
    /// Counts every frame from the decoder, while only Frame (the first one) is used for cropping.
    /// </summary>
    public int FrameCount { get; init; }
    /// <summary>源文件路径。</summary>
    public string File { get; init; } = "";
}

/// <summary>
/// 头像裁剪：按预览框里的缩放和偏移从源图裁出一块，放大成固定尺寸的 PNG 存到临时文件。
/// </summary>
public static class AvatarAdjust
{
    /// <summary>输出 PNG 的边长（256×256）。</summary>
    public const int OutputSize = 256;
    /// <summary>预览框边长。</summary>
    public const int FrameSize = 72;
    /// <summary>预览框圆角半径。</summary>
    public const double FrameRadius = 14.0;

    /// <summary>读图文件，取第一帧和帧数。坏文件返回 null。</summary>
    public static PickedAvatar? TryDecode(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            // OnLoad reads all pixel data now, so the frame stays usable after the using stream is
            // disposed.
            var dec = BitmapDecoder.Create(fs, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            if (dec.Frames.Count == 0) { return null; }
            return new PickedAvatar { Frame = dec.Frames[0], FrameCount = dec.Frames.Count, File = path };
        }
        catch
        {
            // Any read or decode failure, such as a missing or corrupt file, becomes null.
            return null;
        }
    }

    /// <summary>
    /// 让源图铺满 72×72 预览框的最小缩放倍数（原图比框大时缩小，比框小时放大）。
    /// </summary>
    public static double CoverScale(int srcW, int srcH)
        => Math.Max(FrameSize / (double)srcW, FrameSize / (double)srcH);

    /// <summary>
    /// 按缩放倍数和框内偏移算出源图里落进预览框的矩形（x, y, w, h），并夹紧到源图范围内。
    /// 缩放 = 铺满倍数 × zoom。
    /// </summary>
    public static (int X, int Y, int W, int H) ComputeCropRect(int srcW, int srcH, double zoom, double offX, double offY)
    {
        // Example: for a 200×100 source, the cover scale is max(0.36, 0.72) = 0.72. With zoom 1
        // and offset (-18, 0), rx = 25 and rw = 100, giving the crop (25, 0, 100, 100).
        var scale = CoverScale(srcW, srcH) * zoom;
        // 预览框左上角在源图里的位置。
        var rx = -offX / scale;
        // Offsets are in preview pixels. A positive offset moves the image right or down, which
        // makes rx or ry negative, and the clamp below then trims it.
        var ry = -offY / scale;
        // 预览框在源图里的宽高 = 72 / scale。
        var rw = FrameSize / scale;
        var rh = FrameSize / scale;
        // Rounding to whole pixels can make the rectangle one pixel off from the exact value.
        var left = (int)Math.Round(rx);
        var top = (int)Math.Round(ry);
        var width = (int)Math.Round(rw);
        var height = (int)Math.Round(rh);
        // 夹紧到源图范围内，避免越界抛异常。
        if (left < 0) { width += left; left = 0; }
        if (top < 0) { height += top; top = 0; }
        if (left + width > srcW) { width = srcW - left; }
        if (top + height > srcH) { height = srcH - top; }
        // A width or height of at least 1 keeps CroppedBitmap valid and avoids dividing by zero in
        // the scale factors.
        if (width < 1) { width = 1; }
        if (height < 1) { height = 1; }
        return (left, top, width, height);
    }

    /// <summary>
    /// 把源图按缩放和偏移裁出预览框对应的区域 → 放大到 256×256 → 存临时 PNG，返回路径（失败返回 null）。
    /// </summary>
    public static string? SaveCroppedPng(PickedAvatar src, double zoom, double offX, double offY)
    {
        try
        {
            var (left, top, width, height) = ComputeCropRect(src.Frame.PixelWidth, src.Frame.PixelHeight, zoom, offX, offY);
            // 裁出区域再放大到输出尺寸。
            var region = new CroppedBitmap(src.Frame, new Int32Rect(left, top, width, height));
            // X and Y are scaled separately, so a rectangle that clamping made non-square is
            // stretched to fill 256×256.
            var scaled = new TransformedBitmap(region, new ScaleTransform(OutputSize / (double)width, OutputSize / (double)height));
            var dir = Path.Combine(Path.GetTempPath(), "TelveVo");
            Directory.CreateDirectory(dir);
            // A fresh GUID name gives each save its own file; earlier files are not removed here.
            var outPath = Path.Combine(dir, "avatar-" + Guid.NewGuid().ToString("N") + ".png");
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(scaled));
            using var fs = File.Create(outPath);
            enc.Save(fs);
            return outPath;
        }
        catch
        {
            // Any crop, encode or file error returns null instead of a path.
            return null;
        }
    }
}
