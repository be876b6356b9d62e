/*
 * Lets the user drag a rectangle over a full-desktop image captured beforehand and returns that
 * part as a bitmap. CaptureVirtualScreen grabs every monitor into one frozen image. The
 * constructor stretches it over a borderless topmost window covering the virtual screen. The mouse
 * handlers track a drag through _start and _dragging and redraw a dimmed surround with a hole
 * through ShowSelection. On release, window coordinates are scaled to capture pixels and cut out
 * with Crop; Esc, right click or CancelForTest go through Cancel instead.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace TelveVo.Client.Services;

/// <summary>
/// 截图选区：把先抓好的整屏图铺满虚拟屏，选区外压暗，按住左键拖出一个框，松手就得到框里的图。
/// Esc 或右键取消。Result 是裁好的图，SelectionPixels 是框在整屏图上的像素位置（给编辑器用）。
/// </summary>
public sealed class ScreenshotOverlay : Window
{
    /// <summary>Stays null when the selection is cancelled.</summary>
    public BitmapSource? Result { get; private set; }
    /// <summary>
    /// True only after Cancel; a successful selection leaves it false.
    /// </summary>
    public bool Cancelled { get; private set; }
    /// <summary>选区在整屏图上的像素矩形；没选成时是 Rect.Empty。</summary>
    public Rect SelectionPixels { get; private set; } = Rect.Empty;

    private readonly BitmapSource _shot;
    private readonly Canvas _canvas;
    /// <summary>
    /// Shared with the dim geometry group, so setting its Rect moves the hole.
    /// </summary>
    private readonly RectangleGeometry _hole = new(new Rect(0, 0, 0, 0));
    private readonly Rectangle _frame;
    private readonly TextBlock _sizeTip;
    /// <summary>
    /// Drag start in canvas coordinates.
    /// </summary>
    private Point _start;
    private bool _dragging;

    public ScreenshotOverlay(BitmapSource shot)
    {
        _shot = shot;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        Title = "截图";
        WindowStartupLocation = WindowStartupLocation.Manual;
        // The window covers every monitor; the capture is stretched over it, so what is seen is
        // what gets cropped.
        Left = SystemParameters.VirtualScreenLeft;
        Top = SystemParameters.VirtualScreenTop;
        Width = SystemParameters.VirtualScreenWidth;
        Height = SystemParameters.VirtualScreenHeight;
        Cursor = Cursors.Cross;

        _canvas = new Canvas { Width = Width, Height = Height };
        // Stretch.Fill makes the image fill the window exactly even when its pixel size differs
        // from the window's size in device-independent units.
        _canvas.Children.Add(new Image { Source = shot, Width = Width, Height = Height, Stretch = Stretch.Fill });
        // The dim layer is the whole screen minus the selection (even-odd fill leaves a hole).
        var dim = new GeometryGroup { FillRule = FillRule.EvenOdd };
        dim.Children.Add(new RectangleGeometry(new Rect(0, 0, Width, Height)));
        dim.Children.Add(_hole);
        // Not hit-testable, so mouse events reach the window.
        _canvas.Children.Add(new System.Windows.Shapes.Path { Data = dim, Fill = new SolidColorBrush(Color.FromArgb(0x78, 0, 0, 0)), IsHitTestVisible = false });
        _frame = new Rectangle
        {
            Stroke = new SolidColorBrush(Color.FromRgb(0x4F, 0xC0, 0x8D)), StrokeThickness = 1.5,
            Visibility = Visibility.Collapsed, IsHitTestVisible = false
        };
        _canvas.Children.Add(_frame);
        _sizeTip = new TextBlock
        {
            Foreground = Brushes.White, FontSize = 12, Padding = new Thickness(6, 2, 6, 2),
            Background = new SolidColorBrush(Color.FromArgb(0xB0, 0x1F, 0x27, 0x33)),
            Visibility = Visibility.Collapsed, IsHitTestVisible = false,
            FontFamily = new FontFamily("Microsoft YaHei UI, Microsoft YaHei")
        };
        _canvas.Children.Add(_sizeTip);
        Content = _canvas;

        MouseLeftButtonDown += OnDown;
        MouseMove += OnMove;
        MouseLeftButtonUp += OnUp;
        MouseRightButtonUp += (_, _) => Cancel();
        // Right button release and Esc both cancel.
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Cancel(); };
    }

    /// <summary>抓整个虚拟屏（所有显示器拼起来），像素尺寸等于 SystemInformation.VirtualScreen。</summary>
    public static BitmapSource CaptureVirtualScreen()
    {
        // The virtual screen's left and top can be negative when a monitor sits left of or above
        // the primary one; CopyFromScreen reads from there into 0,0.
        var rc = System.Windows.Forms.SystemInformation.VirtualScreen;
        using var bmp = new System.Drawing.Bitmap(rc.Width, rc.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var g = System.Drawing.Graphics.FromImage(bmp))
            g.CopyFromScreen(rc.Left, rc.Top, 0, 0, bmp.Size, System.Drawing.CopyPixelOperation.SourceCopy);
        var data = bmp.LockBits(new System.Drawing.Rectangle(0, 0, rc.Width, rc.Height),
            System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            // The screen has no transparency, so the pixels are taken as opaque Bgr32.
            var src = BitmapSource.Create(rc.Width, rc.Height, 96, 96, PixelFormats.Bgr32, null,
                data.Scan0, data.Stride * rc.Height, data.Stride);
            src.Freeze();
            return src;
        }
        finally { bmp.UnlockBits(data); }
    }

    /// <summary>自测用：纯色底上画一块别的颜色。</summary>
    public static BitmapSource MakeTestBitmap(int width, int height, Color background, Int32Rect block, Color blockColor)
    {
        var vis = new DrawingVisual();
        using (var dc = vis.RenderOpen())
        {
            dc.DrawRectangle(new SolidColorBrush(background), null, new Rect(0, 0, width, height));
            dc.DrawRectangle(new SolidColorBrush(blockColor), null, new Rect(block.X, block.Y, block.Width, block.Height));
        }
        // At 96 DPI the pixel size equals width and height.
        var rtb = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(vis);
        rtb.Freeze();
        return rtb;
    }

    /// <summary>按像素裁剪；超出图的部分夹掉，夹完没面积就返回 null。</summary>
    public static BitmapSource? Crop(BitmapSource src, int x, int y, int width, int height)
    {
        // Example: x -10 with width 50 on a 100-pixel image gives x0 0 and x1 40, so 40 pixels
        // wide; x 120 gives x0 = x1 = 100, so null.
        int x0 = Math.Clamp(x, 0, src.PixelWidth), y0 = Math.Clamp(y, 0, src.PixelHeight);
        int x1 = Math.Clamp(x + width, 0, src.PixelWidth), y1 = Math.Clamp(y + height, 0, src.PixelHeight);
        if (x1 - x0 <= 0 || y1 - y0 <= 0) return null;
        var crop = new CroppedBitmap(src, new Int32Rect(x0, y0, x1 - x0, y1 - y0));
        crop.Freeze();
        return crop;
    }

    /// <summary>自测用：走和 Esc 一样的取消。</summary>
    public void CancelForTest() => Cancel();

    private void Cancel()
    {
        // Result and SelectionPixels are reset so callers never see a stale selection.
        Cancelled = true;
        Result = null;
        SelectionPixels = Rect.Empty;
        Close();
    }

    private void OnDown(object sender, MouseButtonEventArgs e)
    {
        _start = e.GetPosition(_canvas);
        _dragging = true;
        // Capture keeps move and release events coming to this window for the whole drag.
        CaptureMouse();
        // A zero-size rectangle shows the frame at the press point.
        ShowSelection(new Rect(_start, _start));
    }

    private void OnMove(object sender, MouseEventArgs e)
    {
        if (!_dragging) return;
        // A Rect built from two points is normalized, so dragging up or left also works.
        ShowSelection(new Rect(_start, e.GetPosition(_canvas)));
    }

    private void OnUp(object sender, MouseButtonEventArgs e)
    {
        if (!_dragging) return;
        _dragging = false;
        ReleaseMouseCapture();
        var sel = new Rect(_start, e.GetPosition(_canvas));
        // A click without a drag selects nothing; the overlay stays open for another try.
        if (sel.Width < 3 || sel.Height < 3) { ShowSelection(Rect.Empty); return; }
        // Window units to capture pixels: the capture is stretched over the whole window.
        double sx = _shot.PixelWidth / _canvas.Width, sy = _shot.PixelHeight / _canvas.Height;
        // Example: a 3840-pixel-wide capture over a 1920-unit window gives sx 2, so a selection at
        // x 100 with width 50 becomes px 200, pw 100.
        int px = (int)Math.Round(sel.X * sx), py = (int)Math.Round(sel.Y * sy);
        int pw = (int)Math.Round(sel.Width * sx), ph = (int)Math.Round(sel.Height * sy);
        Result = Crop(_shot, px, py, pw, ph);
        // A selection entirely off the image crops to nothing, and the overlay stays open.
        if (Result == null) { ShowSelection(Rect.Empty); return; }
        // Width and height come from the cropped image, so they match Result after clamping.
        SelectionPixels = new Rect(px, py, Result.PixelWidth, Result.PixelHeight);
        Close();
    }

    private void ShowSelection(Rect r)
    {
        if (r.IsEmpty)
        {
            // An empty hole leaves the whole screen dimmed.
            _hole.Rect = new Rect(0, 0, 0, 0);
            _frame.Visibility = _sizeTip.Visibility = Visibility.Collapsed;
            return;
        }
        _hole.Rect = r;
        _frame.Width = r.Width; _frame.Height = r.Height;
        Canvas.SetLeft(_frame, r.X); Canvas.SetTop(_frame, r.Y);
        _frame.Visibility = Visibility.Visible;
        double sx = _shot.PixelWidth / _canvas.Width, sy = _shot.PixelHeight / _canvas.Height;
        // The tip shows capture pixels, scaled the same way as in OnUp.
        _sizeTip.Text = $"{Math.Round(r.Width * sx)} × {Math.Round(r.Height * sy)}";
        // The size tip sits just above the box, or inside it at the top edge of the screen.
        Canvas.SetLeft(_sizeTip, r.X);
        // Example: a box at y 10 puts the tip inside it at y 14.
        Canvas.SetTop(_sizeTip, r.Y >= 24 ? r.Y - 24 : r.Y + 4);
        _sizeTip.Visibility = Visibility.Visible;
    }
}
