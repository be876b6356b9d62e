/*
 * Keeps a captured bitmap plus an ordered list of annotations (pen strokes, arrows, rectangles,
 * ellipses, text and mosaic patches) and a selection rectangle, all in image pixel coordinates.
 * The Add methods clamp their input to the image and append to Items. Undo removes the newest
 * item, and text items can be hit-tested, dragged and resized in place. Export draws the base
 * image and then every item in list order onto a full-size 96 DPI bitmap, and crops the selection
 * out of it. A mosaic patch is computed from the base image when it is added, so later strokes
 * beneath it are not blurred.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TelveVo.Client.Services;

// 通用截图编辑核心：画面=基图+标注
public sealed class ScreenshotEditorCore
{
    public BitmapSource BaseImage { get; }
    /// <summary>
    /// Always kept clamped by ClampRectToImage, so Export's crop normally fits inside the rendered
    /// bitmap.
    /// </summary>
    public Rect Selection { get; private set; }
    /// <summary>
    /// List order is z-order: Export draws from first to last, and HitTestText searches from last
    /// to first so the topmost text wins.
    /// </summary>
    public List<ShotAnnotation> Items { get; } = new();

    /// <summary>
    /// fullImage must be non-null, because the selection clamp reads its pixel size.
    /// </summary>
    public ScreenshotEditorCore(BitmapSource fullImage, Rect selection)
    {
        BaseImage = fullImage;
        Selection = ClampRectToImage(selection);
    }

    public int Count => Items.Count;
    /// <summary>
    /// Removes only the most recently added item, so repeated calls peel layers back in the reverse
    /// order they were added.
    /// </summary>
    public bool Undo() { if (Items.Count == 0) return false; Items.RemoveAt(Items.Count - 1); return true; }
    public void Clear() => Items.Clear();

    public void SetSelection(Rect r) => Selection = ClampRectToImage(r);

    /// <summary>
    /// Puts the origin inside the image and shrinks the size to fit. For a 100x80 image,
    /// (95,10,20,20) becomes (95,10,5,20). The width and height never drop below 1, even for an
    /// empty image.
    /// </summary>
    private Rect ClampRectToImage(Rect r)
    {
        double maxW = BaseImage.PixelWidth, maxH = BaseImage.PixelHeight;
        double x = Math.Clamp(Math.Min(r.Left, r.Right), 0, Math.Max(0, maxW - 1));
        double y = Math.Clamp(Math.Min(r.Top, r.Bottom), 0, Math.Max(0, maxH - 1));
        double w = Math.Clamp(Math.Abs(r.Width), 1, Math.Max(1, maxW - x));
        double h = Math.Clamp(Math.Abs(r.Height), 1, Math.Max(1, maxH - y));
        return new Rect(x, y, w, h);
    }
    /// <summary>
    /// Unlike the rectangle clamp, this lets a point reach w and h themselves, which is one pixel
    /// past the last pixel index.
    /// </summary>
    public static Point Clamp(Point p, double w, double h) => new(Math.Clamp(p.X, 0, w), Math.Clamp(p.Y, 0, h));

    public ShotAnnotation AddPen(IEnumerable<Point> pts, Color color, double thickness)
    {
        var a = new ShotAnnotation { Tool = ShotTool.Pen, Color = color, Thickness = thickness };
        foreach (var p in pts) a.Points.Add(Clamp(p, BaseImage.PixelWidth, BaseImage.PixelHeight));
        // An empty point sequence still returns an annotation, but it is not added to Items, so it
        // never renders or exports.
        if (a.Points.Count > 0) Items.Add(a);
        return a;
    }
    public ShotAnnotation AddArrow(Point from, Point to, Color color, double thickness)
    {
        var a = new ShotAnnotation { Tool = ShotTool.Arrow, Color = color, Thickness = thickness };
        a.Points.Add(Clamp(from, BaseImage.PixelWidth, BaseImage.PixelHeight));
        a.Points.Add(Clamp(to, BaseImage.PixelWidth, BaseImage.PixelHeight));
        Items.Add(a); return a;
    }
    public ShotAnnotation AddRect(Rect r, Color color, double thickness)
    {
        var a = new ShotAnnotation { Tool = ShotTool.Rect, Rect = ClampRectToImage(r), Color = color, Thickness = thickness };
        Items.Add(a); return a;
    }
    public ShotAnnotation AddEllipse(Rect r, Color color, double thickness)
    {
        var a = new ShotAnnotation { Tool = ShotTool.Ellipse, Rect = ClampRectToImage(r), Color = color, Thickness = thickness };
        Items.Add(a); return a;
    }
    public ShotAnnotation AddText(Point at, string text, Color color, double size = 28)
    {
        // Thickness carries the font size for text. Only negative coordinates are clamped here,
        // and the zero-size Rect is just an anchor, because the extent comes from TextBounds.
        var a = new ShotAnnotation { Tool = ShotTool.Text, Text = text ?? "", Rect = new Rect(Math.Max(0, at.X), Math.Max(0, at.Y), 0, 0), Color = color, Thickness = size };
        Items.Add(a); return a;
    }
    public ShotAnnotation AddMosaic(Rect r, int block = 12)
    {
        var rr = ClampRectToImage(r);
        // Patch is null when block is below 2 or pixelation fails. DrawOne then skips the item,
        // but it still takes an Undo step.
        var a = new ShotAnnotation { Tool = ShotTool.Mosaic, Rect = rr, Patch = Pixelate(BaseImage, rr, block) };
        Items.Add(a); return a;
    }

    // 构造 FormattedText（字号/颜色）
    public static FormattedText MakeFormattedText(string text, double size, Color color)
    {
        return new FormattedText(text ?? "",
            System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Microsoft YaHei UI, Segoe UI"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal),
            Math.Max(6, size),
            new SolidColorBrush(color),
            1.0);
    }

    // 文本外接矩形
    public static Rect TextBounds(ShotAnnotation a)
    {
        try
        {
            var ft = MakeFormattedText(a.Text, a.Thickness, a.Color);
            // Measures with the same font settings as drawing, with a floor of 8x8. The +2 offset
            // that DrawOne applies is not included.
            return new Rect(a.Rect.X, a.Rect.Y, Math.Max(8, ft.WidthIncludingTrailingWhitespace), Math.Max(8, ft.Height));
        }
        catch { return new Rect(a.Rect.X, a.Rect.Y, 60, 24); }
    }

    // 命中测试：点到的文本标注（顶层最近）
    public ShotAnnotation? HitTestText(Point imgPoint, double pad = 6)
    {
        for (int i = Items.Count - 1; i >= 0; i--)
        {
            var a = Items[i];
            if (a.Tool != ShotTool.Text) continue;
            var b = TextBounds(a);
            // The pad widens the hit area on every side, so a click a few pixels outside the
            // glyphs still selects the text.
            b.Inflate(pad, pad); // 略扩展以便点中
            if (b.Contains(imgPoint)) return a;
        }
        return null;
    }
    // 拖动文本
    public void MoveText(ShotAnnotation a, double dx, double dy)
    {
        if (a.Tool != ShotTool.Text) return;
        var b = TextBounds(a);
        // Keeps the whole measured text box inside the image. If the text is wider or taller than
        // the image, the limit is 0 and the text stays pinned to that edge.
        var maxX = Math.Max(0, BaseImage.PixelWidth - b.Width);
        var maxY = Math.Max(0, BaseImage.PixelHeight - b.Height);
        var nx = Math.Clamp(a.Rect.X + dx, 0, maxX);
        var ny = Math.Clamp(a.Rect.Y + dy, 0, maxY);
        a.Rect = new Rect(nx, ny, a.Rect.Width, a.Rect.Height);
    }
    // 调整字号（仅用于文本）
    public static void SetTextSize(ShotAnnotation a, double size)
    {
        // Font size is limited to 8..160, which is stricter than MakeFormattedText's floor of 6.
        a.Thickness = Math.Clamp(size, 8, 160);
    }

    // 像素化
    public static BitmapSource? Pixelate(BitmapSource src, Rect region, int block)
    {
        if (src == null || block < 2) return null;
        int x = (int)Math.Round(region.X), y = (int)Math.Round(region.Y);
        int w = (int)Math.Round(region.Width), h = (int)Math.Round(region.Height);
        // Region coordinates are rounded and then forced inside the source, with at least a 1x1
        // area, so the crop below gets a valid rectangle.
        x = Math.Max(0, Math.Min(x, src.PixelWidth - 1)); y = Math.Max(0, Math.Min(y, src.PixelHeight - 1));
        w = Math.Max(1, Math.Min(w, src.PixelWidth - x));  h = Math.Max(1, Math.Min(h, src.PixelHeight - y));
        try
        {
            // Converting to Bgra32 fixes the byte order at B,G,R,A per pixel, which the index
            // arithmetic below relies on.
            var bgr = new CroppedBitmap(new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0), new Int32Rect(x, y, w, h));
            var pix = new byte[w * h * 4]; bgr.CopyPixels(pix, w * 4, 0);
            var outp = new byte[w * h * 4];
            for (int yy = 0; yy < h; yy += block)
            for (int xx = 0; xx < w; xx += block)
            {
                // Edge blocks are cut to what remains. With w=30 and block=12, the columns start
                // at 0, 12 and 24, and the last one is 6 wide.
                int rw = Math.Min(block, w - xx), rh = Math.Min(block, h - yy);
                long r = 0, g = 0, b = 0, A = 0; int n = 0;
                for (int j = 0; j < rh; j++)
                for (int i = 0; i < rw; i++)
                {
                    int idx = ((yy + j) * w + (xx + i)) * 4;
                    r += pix[idx + 2]; g += pix[idx + 1]; b += pix[idx]; A += pix[idx + 3]; n++;
                }
                if (n == 0) continue;
                // Each block's channel sums are divided by its pixel count with integer
                // truncation, and every pixel in the block is set to that average.
                byte rr = (byte)(r / n), gg = (byte)(g / n), bb = (byte)(b / n), aa = (byte)(A / n);
                for (int j = 0; j < rh; j++)
                for (int i = 0; i < rw; i++)
                {
                    int idx = ((yy + j) * w + (xx + i)) * 4;
                    outp[idx] = bb; outp[idx + 1] = gg; outp[idx + 2] = rr; outp[idx + 3] = aa;
                }
            }
            var bmp = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgra32, null);
            // Frozen so the patch can be shared and drawn by any later Export without being
            // copied.
            bmp.WritePixels(new Int32Rect(0, 0, w, h), outp, w * 4, 0); bmp.Freeze();
            return bmp;
        } catch { return null; }
    }

    // 合成全图后导出选区部分
    public BitmapSource? Export()
    {
        int W = BaseImage.PixelWidth, H = BaseImage.PixelHeight;
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            // At 96 DPI one device-independent unit equals one pixel, so drawing at W x H keeps
            // annotation pixel coordinates aligned with the base image.
            dc.DrawImage(BaseImage, new Rect(0, 0, W, H));
            foreach (var a in Items) DrawOne(dc, a);
        }
        var rt = new RenderTargetBitmap(W, H, 96, 96, PixelFormats.Pbgra32);
        rt.Render(dv); rt.Freeze();
        try
        {
            var cropped = new CroppedBitmap(rt, new Int32Rect((int)Math.Round(Selection.X), (int)Math.Round(Selection.Y), Math.Max(1, (int)Math.Round(Selection.Width)), Math.Max(1, (int)Math.Round(Selection.Height))));
            cropped.Freeze(); return cropped;
        }
        catch { return rt; }
    }

    public static void DrawOne(DrawingContext dc, ShotAnnotation a)
    {
        // All shapes share one rounded pen with width at least 1. For text, Thickness is a font
        // size, so this pen is not used there.
        var pen = new Pen(new SolidColorBrush(a.Color), Math.Max(1, a.Thickness)) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        switch (a.Tool)
        {
            case ShotTool.Pen:
                if (a.Points.Count >= 2)
                {
                    var geo = new StreamGeometry();
                    using (var ctx = geo.Open())
                    {
                        ctx.BeginFigure(a.Points[0], false, false);
                        for (int i = 1; i < a.Points.Count; i++) ctx.LineTo(a.Points[i], true, true);
                    }
                    geo.Freeze(); dc.DrawGeometry(null, pen, geo);
                }
                else if (a.Points.Count == 1) dc.DrawEllipse(new SolidColorBrush(a.Color), null, a.Points[0], a.Thickness / 2, a.Thickness / 2);
                break;
            case ShotTool.Arrow:
                if (a.Points.Count >= 2)
                {
                    // Only the last two points are used, so extra points on an arrow are ignored.
                    var from = a.Points[a.Points.Count - 2]; var to = a.Points[a.Points.Count - 1];
                    dc.DrawLine(pen, from, to);
                    double angle = Math.Atan2(to.Y - from.Y, to.X - from.X);
                    // The head grows with thickness but has a minimum length. Thickness 2 gives
                    // 14, and thickness 4 gives 18.
                    double headLen = Math.Max(14, a.Thickness * 4.5);
                    // The same offset is added to and subtracted from the shaft direction, which
                    // gives the two barb directions mirrored about the shaft.
                    double s = angle + 2.576105975943629, t = angle - 2.576105975943629;
                    dc.DrawLine(pen, to, new Point(to.X + headLen * Math.Cos(s), to.Y + headLen * Math.Sin(s)));
                    dc.DrawLine(pen, to, new Point(to.X + headLen * Math.Cos(t), to.Y + headLen * Math.Sin(t)));
                }
                break;
            case ShotTool.Rect: dc.DrawRectangle(null, pen, a.Rect); break;
            // The ellipse is inscribed in the annotation rectangle: centred in it, with radii
            // equal to half its width and height.
            case ShotTool.Ellipse: dc.DrawEllipse(null, pen, new Point(a.Rect.X + a.Rect.Width / 2, a.Rect.Y + a.Rect.Height / 2), a.Rect.Width / 2, a.Rect.Height / 2); break;
            case ShotTool.Text:
                if (!string.IsNullOrEmpty(a.Text))
                {
                    var ft = MakeFormattedText(a.Text, a.Thickness, a.Color);
                    DrawTextWithHalo(dc, ft, new Point(a.Rect.X + 2, a.Rect.Y + 2));
                }
                break;
            case ShotTool.Mosaic:
                if (a.Patch != null) dc.DrawImage(a.Patch, a.Rect);
                break;
        }
    }

    // 文本描边（白色外圈）以保证可读
    private static void DrawTextWithHalo(DrawingContext dc, FormattedText ft, Point at)
    {
        try
        {
            // The glyph outline is stroked with a semi-transparent white 3-unit pen before the
            // fill, so the solid text covers the inner half of the stroke and a halo remains
            // outside.
            var geo = ft.BuildGeometry(at);
            if (geo != null)
            {
                dc.DrawGeometry(null, new Pen(new SolidColorBrush(Color.FromArgb(200, 255, 255, 255)), 3), geo);
            }
        }
        catch { }
        // Runs even if building the outline fails, so the text is still drawn, just without the
        // halo.
        dc.DrawText(ft, at);
    }
}

/// <summary>
/// Pairs the editor's chosen action with an optional image, such as the bitmap from Export.
/// </summary>
public sealed class ShotEditorResult
{
    public ShotEditorAction Action { get; init; }
    public BitmapSource? Image { get; init; }
}
