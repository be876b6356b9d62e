/*
 * Shows a dialog where the user pans and zooms a picked image behind a fixed rounded square frame,
 * and on confirm asks AvatarAdjust to write the cropped PNG. Geometry is kept in a 240-unit stage
 * space with a 72-unit frame, and K converts it to screen pixels. Dragging, the wheel and the
 * slider all change _zoom or the offsets, then go through Redraw, which clamps the offsets so the
 * image still covers the frame. When canAdjust is false, no input handlers are attached and OK
 * produces no file. The caller reads Confirmed and CroppedPath once the dialog closes, and setting
 * DialogResult requires the window to be opened with ShowDialog.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace TelveVo.Client;

/// <summary>
/// 调整头像：给一张图，框着裁成方头像。
///
/// 预览块的大小随屏幕走 —— 取屏幕可用区域高与宽里更小的那边再减一点边距，上限 420。所以笔记本、2K、4K
/// 里它都能完整露出来，那个【确定】按钮永远按得到。
///
/// 【动图不裁】：GIF 一裁就只剩第一帧、动画就没了。动图这条路走“原样上传”（不裁、不缩放，动画保住）；
/// 这个窗口只给人看一眼。
///
/// 这里说的“缩放”只是滑杆上的那个值（<see cref="_zoom"/>）：<b>1</b> = 恰好铺满取景框（见
/// <see cref="AvatarAdjust.CoverScale"/>）；<b>4</b> = <see cref="MaxZoom"/>。
/// 偏移量记在取景框坐标系里，显示时再乘上 <see cref="K"/>。
/// </summary>
public sealed class AvatarAdjustWindow : Window
{
    /// <summary>理想的预览块边长。</summary>
    const double WantPreview = 420;

    /// <summary>再瘦也不能比这个小 —— 太瘦的预览块谁也摸不着。</summary>
    const double MinPreview = 240;

    /// <summary>预览块以外，标题 + 提示 + 取消/确定 ≈ 这么高 —— 留给 <see cref="ComputePreviewSize"/> 算边长。</summary>
    const double NonPreviewH = 240;

    /// <summary>
    /// ComputePreviewSize subtracts this gap from both the work-area height and width so the dialog
    /// does not touch the screen edges.
    /// </summary>
    const double ScreenMargin = 24;

    /// <summary>选区坐标系里整块预览的边长。</summary>
    const double StageT = 240;

    /// <summary>选区坐标系里取景框的边长。</summary>
    const double FrameT = 72;

    /// <summary>选区坐标系里取景框的圆角半径。</summary>
    const double FrameRadius = 14;

    /// <summary>滑杆可以放大到的上限。</summary>
    const double MaxZoom = 4.0;

    /// <summary>
    /// 这块预览方块的真实边长 —— 屏幕小就按实际尺寸缩（<see cref="MinPreview"/> 起跳），大屏就到顶（<see cref="WantPreview"/>）。
    /// <para>
    /// 按的是**可用工作区**（任务栏已经减掉），而不是整个屏幕；
    /// 万一算出来太瘦也不低于 <see cref="MinPreview"/>。
    /// </para>
    /// </summary>
    private static double ComputePreviewSize()
    {
        // These are fallback work-area sizes, used only if reading SystemParameters throws.
        double h = 900, w = 1400;
        try
        {
            h = SystemParameters.WorkArea.Height;
            w = SystemParameters.WorkArea.Width;
        }
        catch
        {
            // 取不到工作区就按默认尺寸算
        }
        // With a 1920×1040 work area, wantH = 1040 − 240 − 24 = 776 and wantW = 1920 − 36 − 24 =
        // 1860, so room = 776 and the result is capped at 420. A 600-high area gives 336, and a
        // 480-high area gives 216, which is raised to 240.
        var wantH = h - NonPreviewH - ScreenMargin; // 预览 + 非预览（约 240）…… 减去一点边距
        var wantW = w - 36 - ScreenMargin;           // 再难看也不能横着比整块工作区还宽
        var room  = System.Math.Min(wantH, wantW);
        // The NaN test is needed because Math.Min passes NaN through, and `room < MinPreview` is
        // false for NaN.
        if (double.IsNaN(room) || room < MinPreview) room = MinPreview;

        // The result always lies between MinPreview and WantPreview, which is 240 to 420.
        return System.Math.Min(WantPreview, room);
    }

    /// <summary>当前窗口显示多大的预览块 —— 开窗时算定。</summary>
    private readonly double PreviewSize;

    /// <summary>
    /// K is the number of screen pixels per stage unit. With PreviewSize 420, K = 1.75, the frame
    /// is drawn 126 px wide, and FrameAt = (420 − 126) / 2 = 147.
    /// </summary>
    private double K      => PreviewSize / StageT;
    private double FrameDisp => FrameT * K;
    private double FrameRadiusDisp => FrameRadius * K;
    private double FrameAt       => (PreviewSize - FrameDisp) / 2;

    // ---- 调整状态：图在**取景框坐标系**里的比例 + 偏移 ----
    private readonly PickedAvatar _src;
    private readonly bool _canAdjust;
    private readonly System.Windows.Controls.Image _img;
    private readonly Canvas _canvas;
    private readonly Slider _slider;
    private readonly System.Windows.Controls.TextBlock _zoomText;
    /// <summary>
    /// _zoom stays in the slider range 1 to MaxZoom. _offX and _offY give the scaled image's
    /// top-left corner relative to the frame's top-left, in stage units, and after Clamp they are
    /// never positive.
    /// </summary>
    private double _zoom = 1, _offX = 0, _offY = 0;
    private bool _dragging;
    /// <summary>
    /// The press point and the offsets at press time are kept so that each move is measured from
    /// the start of the drag, not built up step by step.
    /// </summary>
    private Point _dragFrom;
    private double _dragOffX, _dragOffY;

    // ---- 结果 ----
    public bool Confirmed { get; private set; }
    /// <summary>
    /// CroppedPath stays null both for animated images and when saving fails, even though Confirmed
    /// becomes true.
    /// </summary>
    public string? CroppedPath { get; private set; }

    /// <param name="src">要调整的图。</param>
    /// <param name="canAdjust">动图一裁动画就没了，<c>false</c> 时成了“原样上传”窗口。</param>
    /// <param name="title">窗口标题；空时用“调整头像”。</param>
    public AvatarAdjustWindow(PickedAvatar src, bool canAdjust, string title)
    {
        // This must run first, because K, FrameDisp and FrameAt all read PreviewSize and the rest
        // of the constructor uses them.
        PreviewSize = ComputePreviewSize();

        _src = src;
        _canAdjust = canAdjust;
        // Fill stretches the bitmap to whatever Width and Height Redraw assigns, so those two
        // values alone set the displayed scale.
        _img = new System.Windows.Controls.Image { Stretch = System.Windows.Media.Stretch.Fill };
        _slider = new();
        _zoomText = new();

        Title = string.IsNullOrWhiteSpace(title) ? "调整头像" : title;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        ShowInTaskbar = false;
        Background = new SolidColorBrush(Color.FromRgb(0xF6, 0xF8, 0xFA));

        // 预览块：图 + 取景框（框外暗一块）
        _canvas = new()
        {
            Width = PreviewSize, Height = PreviewSize,
            ClipToBounds  = true,
            Background    = new SolidColorBrush(Color.FromRgb(0x1E, 0x24, 0x2B)),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        };

        // The image is added first so that the dimming layer and the frame outline, added later,
        // draw on top of it.
        _img.Source = src.Frame;
        _canvas.Children.Add(_img);

        // 取景框外面暗掉（整块减去取景框 —— 不然取景框里面也会暗下去）
        var inner = new RectangleGeometry(new Rect(FrameAt, FrameAt, FrameDisp, FrameDisp), FrameRadiusDisp, FrameRadiusDisp);
        var outer = new RectangleGeometry(new Rect(0, 0, PreviewSize, PreviewSize));
        // An alpha of 0xAA darkens everything outside the frame hole while still letting the
        // cropped-away parts show faintly.
        var dim = new System.Windows.Shapes.Path
        {
            Data = new CombinedGeometry(GeometryCombineMode.Exclude, outer, inner),
            Fill = new SolidColorBrush(Color.FromArgb(0xAA, 0, 0, 0)),
            IsHitTestVisible = false,
        };
        _canvas.Children.Add(dim);

        var frame = new System.Windows.Shapes.Rectangle
        {
            Width  = FrameDisp, Height = FrameDisp,
            RadiusX = FrameRadiusDisp, RadiusY = FrameRadiusDisp,
            Stroke  = new SolidColorBrush(Color.FromArgb(0xE6, 0xFF, 0xFF, 0xFF)),
            StrokeThickness = 1.5,
            IsHitTestVisible = false,
        };
        // The outline is placed at the same FrameAt as the hole cut from the dimming layer, so the
        // two line up.
        System.Windows.Controls.Canvas.SetLeft(frame, FrameAt);
        System.Windows.Controls.Canvas.SetTop (frame, FrameAt);
        _canvas.Children.Add(frame);

        if (_canAdjust)
        {
            _canvas.Cursor = System.Windows.Input.Cursors.SizeAll;
            _canvas.MouseLeftButtonDown += OnDragStart;
            _canvas.MouseMove           += OnDragMove;
            _canvas.MouseLeftButtonUp  += OnDragEnd;
            // The tunnelling PreviewMouseWheel event is used, and OnWheel marks it handled.
            _canvas.PreviewMouseWheel  += OnWheel;
        }

        var body = new StackPanel { Margin = new Thickness(18, 16, 18, 16) };
        body.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = _canAdjust
                ? "拖动图片 = 上下左右移动　·　滑杆（或滚轮）= 缩放"
                : "★ 这是一张动图",
            FontSize = 12.5,
            Width = PreviewSize, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
            Foreground = new SolidColorBrush(Color.FromRgb(0x46, 0x52, 0x5F)),
        });
        body.Children.Add(_canvas);

        if (_canAdjust)
        {
            var rangeRow = new Grid { Margin = new Thickness(0, 12, 0, 0), Width = PreviewSize };
            rangeRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            rangeRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            rangeRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var zTxt = new System.Windows.Controls.TextBlock
            {
                Text = "大小", FontSize = 12.5, VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
                Foreground = new SolidColorBrush(Color.FromRgb(0x46, 0x52, 0x5F)),
            };
            Grid.SetColumn(zTxt, 0);
            rangeRow.Children.Add(zTxt);

            // The slider range matches the clamp in SetZoom, so slider values and wheel values
            // share one scale.
            _slider.Minimum = 1;
            _slider.Maximum = MaxZoom;
            _slider.Value = 1;
            _slider.TickFrequency = 0.05;
            _slider.IsSnapToTickEnabled = false;
            _slider.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            // The equality guard stops re-entry: SetZoom updates _zoom before it writes
            // _slider.Value, so the ValueChanged raised by that write sees no difference and does
            // nothing.
            _slider.ValueChanged += (_, e) => { if (System.Math.Abs(e.NewValue - _zoom) > 1e-9) SetZoom(e.NewValue); };
            Grid.SetColumn(_slider, 1);
            rangeRow.Children.Add(_slider);

            _zoomText.FontSize = 12;
            _zoomText.Width = 46;
            _zoomText.TextAlignment = System.Windows.TextAlignment.Right;
            _zoomText.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            _zoomText.Foreground = new SolidColorBrush(Color.FromRgb(0x46, 0x52, 0x5F));
            Grid.SetColumn(_zoomText, 2);
            rangeRow.Children.Add(_zoomText);

            body.Children.Add(rangeRow);
        }
        else
        {
            body.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "动图不能调，调了动画就没了。\n所以这张【原样上传】：不裁剪、不缩放，动画保住。",
                FontSize = 12.5,
                TextWrapping = TextWrapping.Wrap, Width = PreviewSize,
                Margin = new Thickness(0, 12, 0, 0),
                Foreground = new SolidColorBrush(Color.FromRgb(0xB0, 0x4A, 0x0A)),
            });
        }

        body.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "存下来是 256×256 的方形图；框里那一块就是以后显示出来的。",
            FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Width = PreviewSize,
            Margin = new Thickness(0, 10, 0, 0),
            Foreground = new SolidColorBrush(Color.FromRgb(0x8B, 0x97, 0xA5)),
        });

        // 取消 / 确定
        var actions = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0),
        };
        // IsCancel makes Esc act as Cancel, and IsDefault makes Enter act as OK.
        var cancelBtn  = new System.Windows.Controls.Button { Content = "取消",     Width = 84, Height = 32, Margin = new Thickness(0, 0, 10, 0), IsCancel  = true };
        var okBtn      = new System.Windows.Controls.Button { Content = _canAdjust ? "确定" : "原样上传", Width = 104, Height = 32, IsDefault = true };

        cancelBtn.Click += (_, _) => { Confirmed = false; DialogResult = false; };
        okBtn.Click     += (_, _) => OnOk();
        actions.Children.Add(cancelBtn);
        actions.Children.Add(okBtn);
        body.Children.Add(actions);

        Content = body;

        // 一开始把图居中放进取景框
        var baseW = src.Frame.PixelWidth  * Scale;
        // At the first placement _zoom is 1, so this is the cover size. If a 200×100 image scales
        // to 144×72, then _offX = (72 − 144) / 2 = −36 and _offY = 0, which centres it.
        var baseH = src.Frame.PixelHeight * Scale;
        _offX = (FrameT - baseW) / 2;
        _offY = (FrameT - baseH) / 2;
        Redraw();
    }

    /// <summary>
    /// Scale is the number of stage units per source pixel. It is the cover scale multiplied by the
    /// slider zoom, so it changes whenever _zoom changes.
    /// </summary>
    private double Scale => AvatarAdjust.CoverScale(_src.Frame.PixelWidth, _src.Frame.PixelHeight) * _zoom;

    /// <summary>图始终盖满取景框，不露出框里的底色。</summary>
    private void Clamp()
    {
        var scaledW = _src.Frame.PixelWidth  * Scale;
        var scaledH = _src.Frame.PixelHeight * Scale;
        // Math.Clamp requires FrameT − scaledW ≤ 0, so the scaled image must be at least as large
        // as the frame. For a width of 144, _offX is kept within [−72, 0].
        _offX = System.Math.Clamp(_offX, FrameT - scaledW, 0);
        _offY = System.Math.Clamp(_offY, FrameT - scaledH, 0);
    }

    private void Redraw()
    {
        // Clamping runs before positioning, so drags and zooms that overshoot are pulled back here
        // in one place.
        Clamp();
        var s  = Scale;
        // 屏幕上的放大系数 = 图的放大系数 × 预览缩比
        var dw = _src.Frame.PixelWidth  * s * K;
        var dh = _src.Frame.PixelHeight * s * K;
        _img.Width  = dw;
        _img.Height = dh;
        // With K = 1.75 and _offX = −36, left = 147 − 63 = 84 px.
        System.Windows.Controls.Canvas.SetLeft(_img, FrameAt + _offX * K);
        System.Windows.Controls.Canvas.SetTop (_img, FrameAt + _offY * K);
        // The label shows the slider value as a percentage, from 100% to 400%.
        _zoomText.Text = $"{(int)System.Math.Round(_zoom * 100)}%";
    }

    /// <summary>把缩放改成 <paramref name="z"/>，同时保持取景框中心下的那个图像点不动。</summary>
    private void SetZoom(double z)
    {
        z = System.Math.Clamp(z, 1, MaxZoom);
        // An unchanged zoom returns early, which skips the recentring work and the slider write.
        if (System.Math.Abs(z - _zoom) < 1e-9) return;

        // Example: F = 36, _offX = −36, Scale = 0.72 gives cxI = 72 / 0.72 = 100, the image's
        // centre column. Doubling the zoom gives s2 = 1.44 and _offX = 36 − 144 = −108, so column
        // 100 stays under the frame centre.
        var F   = FrameT / 2;
        var cxI = (F - _offX) / Scale;   // 框的中心，折算成“图像里的那一点”
        var cyI = (F - _offY) / Scale;

        _zoom = z;
        var s2 = Scale;
        _offX = F - cxI * s2;
        _offY = F - cyI * s2;

        // The slider is synced only when the change came from the wheel, and the guard in its
        // ValueChanged handler then skips the call back into SetZoom.
        if (System.Math.Abs(_slider.Value - z) > 1e-9) _slider.Value = z;
        Redraw();
    }

    private void OnWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        if (!_canAdjust) return;
        // Each wheel notch moves the zoom by 0.1 whatever the Delta size, and SetZoom keeps the
        // result within 1 to 4.
        SetZoom(_zoom + (e.Delta > 0 ? 0.1 : -0.1));
        // Marking the event handled keeps the wheel from scrolling anything outside the canvas.
        e.Handled = true;
    }

    private void OnDragStart(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!_canAdjust) return;
        _dragging = true;
        _dragFrom = e.GetPosition(_canvas);
        _dragOffX = _offX;
        _dragOffY = _offY;
        // Capturing the mouse keeps move and button-up events arriving even when the pointer
        // leaves the canvas during a drag.
        _canvas.CaptureMouse();
        e.Handled = true;
    }

    private void OnDragMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (!_dragging) return;
        var p = e.GetPosition(_canvas);
        // With K = 1.75, a 35 px drag moves the offset by 20 stage units.
        _offX = _dragOffX + (p.X - _dragFrom.X) / K;   // 拖动按屏幕上的距离计 → 折回选区坐标里的距离
        _offY = _dragOffY + (p.Y - _dragFrom.Y) / K;
        // Because Redraw clamps, dragging past an edge just holds the image at that edge.
        Redraw();
    }

    private void OnDragEnd(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!_dragging) return;
        _dragging = false;
        _canvas.ReleaseMouseCapture();
        e.Handled = true;
    }

    private void OnOk()
    {
        // 动图 / 不能裁：原样上传 —— 不写新文件
        if (_canAdjust)
        {
            // The zoom and the stage-space offsets are passed as they are, so AvatarAdjust must
            // read them in the same 72-unit frame space.
            CroppedPath = AvatarAdjust.SaveCroppedPng(_src, _zoom, _offX, _offY);
            // 裁图失败就不硬来，改成原样上传
            if (CroppedPath is null)
                System.Windows.MessageBox.Show(this,
                    "这张图裁的时候出了点问题，这次就【原样上传】—— 图不会被改动。",
                    "青禾工作台", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }

        // Confirmed is set even when no file was written, and the caller then uploads the
        // original.
        Confirmed = true;
        // Setting DialogResult closes the dialog and returns true from ShowDialog.
        DialogResult = true;
    }
}
