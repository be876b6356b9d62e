/*
 * Shows a captured image in a borderless, topmost window, scaled to fit the work area. Everything
 * outside a selection rectangle is dimmed, and the user can draw arrows, pen strokes, rectangles,
 * ellipses, mosaic areas and text over the image. ScreenshotEditorCore holds the annotations, undo
 * and export. This window converts mouse positions from display units to image pixels, shows a
 * live preview while dragging, hands the finished shape to the core, and calls Redraw to rebuild
 * the overlay from the core's items. Text is typed in a floating TextBox whose Tag carries its
 * position, target annotation and size until CommitText reads them. The action buttons, Escape and
 * right-click end the window through Finish or Cancel, which set Result and DialogResult.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace TelveVo.Client.Services;

/// <summary>
/// 截图标注框：应用内的可视编辑，完成后放回输入框（还能再改），或复制/保存/直接发送
/// </summary>
public sealed partial class ScreenshotEditorWindow : Window
{
    /// <summary>
    /// Null until Finish or Cancel runs; Cancel gives action None with no image, and Reselect also
    /// leaves Image null.
    /// </summary>
    public ShotEditorResult? Result { get; private set; }

    /// <summary>
    /// Picks which glyph BuildIcon draws on a tool button, while the paired ShotTool is what the
    /// button actually selects.
    /// </summary>
    private enum ToolIcon { Arrow, Pen, Rect, Ellipse, Text, Mosaic }

    private readonly ScreenshotEditorCore _core;
    /// <summary>
    /// Display units per image pixel, capped at 1 so the image is never enlarged; every annotation
    /// is stored in image pixels and multiplied by this only for display.
    /// </summary>
    private readonly double _scale;
    private readonly Canvas _overlay;     // 输入层（覆盖显示区）
    private readonly Canvas _host;        // 显示区（底图+暗化+选区框+输入层）
    private readonly StackPanel _toolbar;
    private readonly List<Button> _toolButtons = [];   // 工具按钮（底色不靠控件模板，这里手动管高亮）

    private ShotTool _tool = ShotTool.Arrow;
    private Color _color = Color.FromRgb(229, 62, 62);
    private double _thickness = 4;
    private double _textSize = 28;

    /// <summary>
    /// True only between mouse-down and mouse-up for shape tools; text moving and resizing use
    /// _dragMode instead.
    /// </summary>
    private bool _drawing;
    private Point _startImg;
    /// <summary>
    /// Normalized rectangle between the drag start and the current pointer, in image pixels, so
    /// dragging up or left still gives a positive width and height.
    /// </summary>
    private Rect _curRect;
    private List<Point> _penPts = [];
    private UIElement? _tempShape;
    private TextBox? _textBox;
    /// <summary>
    /// Set by clicking text, by committing text or by the demo helper; Redraw draws a dashed box
    /// and size knob around it, and Delete removes it.
    /// </summary>
    private ShotAnnotation? _selected;
    private int _dragMode = 0;            // 0无 1拖动 2改字号
    private Point _dragStart;
    private Rect _dragStartRect;
    /// <summary>
    /// Text size at the start of a resize drag; resizing adds to this fixed baseline, while moving
    /// applies per-event deltas.
    /// </summary>
    private double _dragStartSize;
    /// <summary>
    /// The warm-white Border that BuildToolbar wraps the tool row in; this, not the row, is what
    /// goes into the window.
    /// </summary>
    private Border? _toolbarHost;

    public ScreenshotEditorWindow(BitmapSource fullImage, Rect selection)
    {
        _core = new ScreenshotEditorCore(fullImage, selection);
        double imgW = fullImage.PixelWidth, imgH = fullImage.PixelHeight;
        var wa = SystemParameters.WorkArea;
        // Fits the image inside the work area minus margins, never below 320×240. Example: a
        // 3840×2160 image on a 1920×1040 work area gives min(1880/3840, 920/2160) = min(0.4896,
        // 0.4259) ≈ 0.426.
        _scale = Math.Min(1.0, Math.Min(Math.Max(320, wa.Width - 40) / imgW, Math.Max(240, wa.Height - 120) / imgH));

        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.FromRgb(34, 38, 43));
        Title = "截图标注";
        // 按实际内容定大小（图片 + 工具栏）
        SizeToContent = SizeToContent.WidthAndHeight;
        // Keeps the editor above the window the screenshot was taken from.
        Topmost = true;

        // 图的上方直接是工具栏
        var root = new StackPanel { Orientation = Orientation.Vertical };
        _toolbar = BuildToolbar();
        // BuildToolbar always sets _toolbarHost, so the bordered version is added and the returned
        // row sits inside it.
        root.Children.Add(_toolbarHost ?? (UIElement)_toolbar);
        // 显示区
        _host = new Canvas { Width = Math.Round(imgW * _scale), Height = Math.Round(imgH * _scale), Background = Brushes.Black, ClipToBounds = true };
        // Uses the same rounded size as _host so, with Stretch.Fill, the image covers the canvas
        // exactly.
        var baseImg = new System.Windows.Controls.Image { Source = fullImage, Width = Math.Round(imgW * _scale), Height = Math.Round(imgH * _scale), Stretch = Stretch.Fill };
        RenderOptions.SetBitmapScalingMode(baseImg, BitmapScalingMode.HighQuality);
        _host.Children.Add(baseImg);
        // 暗化（选区外略暗）
        var dim = new System.Windows.Shapes.Path { Fill = new SolidColorBrush(Color.FromArgb(115, 0, 0, 0)), IsHitTestVisible = false, Data = MakeDimGeometry() };
        _host.Children.Add(dim);
        // 选区描线
        var sel = new System.Windows.Shapes.Rectangle
        {
            Width = Math.Round(_core.Selection.Width * _scale),
            Height = Math.Round(_core.Selection.Height * _scale),
            Stroke = new SolidColorBrush(Color.FromRgb(94, 194, 138)),
            StrokeThickness = 2,
            IsHitTestVisible = false,
        };
        // Rounded the same way as in MakeDimGeometry so the green outline lines up with the
        // undimmed hole.
        Canvas.SetLeft(sel, Math.Round(_core.Selection.X * _scale));
        Canvas.SetTop(sel, Math.Round(_core.Selection.Y * _scale));
        _host.Children.Add(sel);
        // 输入层（透明，收鼠标）
        _overlay = new Canvas { Width = _host.Width, Height = _host.Height, Background = Brushes.Transparent };
        _host.Children.Add(_overlay);
        root.Children.Add(_host);
        Content = root;

        _overlay.MouseLeftButtonDown += Overlay_MouseDown;
        _overlay.MouseMove += Overlay_MouseMove;
        _overlay.MouseLeftButtonUp += Overlay_MouseUp;
        _overlay.MouseRightButtonUp += (_, _) => Cancel();   // 右键=关掉不发
        KeyDown += (_, e) =>
        {
            // While a text box is open all window shortcuts are skipped, so Backspace or Delete
            // while typing cannot delete the selected annotation and Escape only cancels the text.
            if (_textBox is not null) return;
            if (e.Key == Key.Escape) { Cancel(); e.Handled = true; return; }
            // Ctrl+Z 撤销
            if (e.Key == Key.Z && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                // Selection is cleared because the undone item may be the selected one.
                if (_core.Undo()) { _selected = null; Redraw(); }
                e.Handled = true;
                return;
            }
            // Delete/Backspace 删除当前选中的这一条标注
            if ((e.Key == Key.Delete || e.Key == Key.Back) && _selected != null)
            {
                _core.Items.Remove(_selected);
                _selected = null;
                Redraw();
                e.Handled = true;
            }
            // 回车：选中的文字标注 → 编辑文字
            if (e.Key == Key.Enter && _selected is { Tool: ShotTool.Text })
            {
                // The guard above means no text box is open here, so the commit inside
                // BeginEditText does nothing.
                BeginEditText(_selected);
                e.Handled = true;
            }
        };
        Loaded += (_, _) =>
        {
            // The window needs keyboard focus for Escape, Ctrl+Z and Delete to reach its KeyDown
            // handler; focus failures are ignored.
            try { Focus(); Keyboard.Focus(this); } catch { }
            // Marks the initial Arrow tool, since buttons are only highlighted on click otherwise.
            HighlightTools();
            Redraw();
        };
    }

    /// <summary>暗化区域 = 整幅 − 选区。用 Exclude 把整幅矩形减去选区矩形</summary>
    private Geometry MakeDimGeometry()
    {
        // _host's size is already rounded, so this covers the whole display area.
        var full = new Rect(0, 0, _host.Width, _host.Height);
        var selR = new Rect(Math.Round(_core.Selection.X * _scale), Math.Round(_core.Selection.Y * _scale),
                            Math.Round(_core.Selection.Width * _scale), Math.Round(_core.Selection.Height * _scale));
        // Exclude keeps the full area minus the selection, giving a frame. Example: host 800×450
        // with selection (100,50,200,100) after scaling dims all of it except that 200×100 hole.
        var g = new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(full), new RectangleGeometry(selR));
        return g;
    }

    /// <summary>
    /// Builds the nesting Border &gt; bar &gt; tool row, with the action buttons in a nested panel
    /// at the row's end. It returns the row and stores the Border in _toolbarHost.
    /// </summary>
    private StackPanel BuildToolbar()
    {
        // 工具栏外套一个暖白底的 Border
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0) };
        var tb = new Border { Background = new SolidColorBrush(Color.FromRgb(250, 247, 242)), Padding = new Thickness(10, 7, 10, 7) };
        var toolRow = new StackPanel { Orientation = Orientation.Horizontal };
        tb.Child = bar;
        _toolbarHost = tb;
        bar.Children.Add(toolRow);

        // 工具按钮
        foreach (var (icon, tip, t) in new[]
        {
            (ToolIcon.Arrow, "箭头", ShotTool.Arrow),
            (ToolIcon.Pen, "画笔", ShotTool.Pen),
            (ToolIcon.Rect, "矩形", ShotTool.Rect),
            (ToolIcon.Ellipse, "椭圆", ShotTool.Ellipse),
            (ToolIcon.Text, "文字", ShotTool.Text),
            (ToolIcon.Mosaic, "马赛克", ShotTool.Mosaic),
        })
        {
            toolRow.Children.Add(MakeIconButton(icon, tip, t));
        }
        toolRow.Children.Add(PillSeparator());
        // 颜色色块按钮
        foreach (var c in new[] { Color.FromRgb(229, 62, 62), Color.FromRgb(242, 177, 46), Color.FromRgb(47, 125, 246), Color.FromRgb(47, 163, 107), Colors.White, Colors.Black })
        {
            var colorButton = new Button
            {
                Width = 22, Height = 22, Margin = new Thickness(3, 0, 3, 0),
                Background = new SolidColorBrush(c),
                BorderBrush = new SolidColorBrush(Color.FromRgb(201, 194, 182)),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand, ToolTip = "颜色",
            };
            var cc = c;
            // The colour applies only to shapes and text created afterwards; existing annotations
            // keep theirs.
            colorButton.Click += (_, _) => _color = cc;
            toolRow.Children.Add(colorButton);
        }
        toolRow.Children.Add(PillSeparator());
        // 线宽
        toolRow.Children.Add(MakeSmallButton("细", () => _thickness = 2));
        toolRow.Children.Add(MakeSmallButton("粗", () => _thickness = 6));
        toolRow.Children.Add(PillSeparator());
        // 字号
        toolRow.Children.Add(MakeSmallButton("小字", () => ApplyTextSize(22)));
        toolRow.Children.Add(MakeSmallButton("中字", () => ApplyTextSize(28)));
        toolRow.Children.Add(MakeSmallButton("大字", () => ApplyTextSize(40)));
        toolRow.Children.Add(PillSeparator());
        toolRow.Children.Add(MakeSmallButton("撤销", () => { if (_core.Undo()) { _selected = null; Redraw(); } }));
        // Leaves through Finish with no exported image, so the caller can take a new selection.
        toolRow.Children.Add(MakeSmallButton("裁剪重选", () => Finish(ShotEditorAction.Reselect)));

        // 右侧动作区：复制 = 复制到剪贴板；保存 = 保存到文件夹；
        // 直接发送 = 不回输入框直接发出去；完成 = 放回输入框；✕ 关掉
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(24, 0, 0, 0) };
        actions.Children.Add(MakeSmallButton("复制", () => Finish(ShotEditorAction.Copy)));
        actions.Children.Add(MakeSmallButton("保存", () => Finish(ShotEditorAction.Save)));
        actions.Children.Add(MakeSmallButton("直接发送", () => Finish(ShotEditorAction.SendNow)));

        // 「完成」作为「放回输入框、还能再改再发」的出口
        var doneBtn = new Button
        {
            Content = "✓ 完成",
            Width = 84, Height = 32, Margin = new Thickness(8, 0, 2, 0),
            Background = new SolidColorBrush(Color.FromRgb(47, 163, 107)),
            Foreground = Brushes.White, FontWeight = FontWeights.SemiBold, BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand,
            ToolTip = "完成：把图放回输入框（还能再改、再决定发不发）",
        };
        // Complete, like Copy, Save and SendNow, commits pending text and exports before closing.
        doneBtn.Click += (_, _) => Finish(ShotEditorAction.Complete);
        actions.Children.Add(doneBtn);

        // ✕
        var close = new Button
        {
            Content = "✕", Width = 30, Height = 30, Margin = new Thickness(4, 0, 0, 0),
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Foreground = new SolidColorBrush(Color.FromRgb(107, 99, 89)),
            Cursor = Cursors.Hand, ToolTip = "关闭（Esc）",
        };
        close.Click += (_, _) => Cancel();
        actions.Children.Add(close);

        toolRow.Children.Add(actions);

        _toolbarHost = tb;
        return toolRow;
    }

    /// <summary>竖分隔短条</summary>
    private FrameworkElement PillSeparator() => new Border
    {
        Width = 1, Height = 20, Margin = new Thickness(7, 0, 7, 0),
        Background = new SolidColorBrush(Color.FromRgb(226, 220, 209)),
    };

    /// <summary>工具按钮（图标）</summary>
    private Button MakeIconButton(ToolIcon icon, string tip, ShotTool tool)
    {
        // Tag carries the ShotTool so HighlightTools can match the button to _tool; each button is
        // registered in _toolButtons for that loop.
        var btn = new Button
        {
            Width = 34, Height = 34, Margin = new Thickness(2, 0, 2, 0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(1),     // 透明外框，选中时才着色
            BorderBrush = Brushes.Transparent,
            Cursor = Cursors.Hand, ToolTip = tip, Tag = tool,
            Content = BuildIcon(icon),
        };
        // Switching tool does not clear the current selection.
        btn.Click += (_, _) => { _tool = tool; HighlightTools(); };
        _toolButtons.Add(btn);
        return btn;
    }

    /// <summary>
    /// 小字按钮：透明底、透明外框。
    /// </summary>
    private Button MakeSmallButton(string text, Action onClick)
    {
        var btn = new Button
        {
            Content = text, FontSize = 12.5, Padding = new Thickness(9, 3, 9, 3), Margin = new Thickness(2, 0, 2, 0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(1),
            BorderBrush = Brushes.Transparent,
            Foreground = new SolidColorBrush(Color.FromRgb(74, 68, 60)),
            Cursor = Cursors.Hand,
        };
        btn.Click += (_, _) => onClick();
        return btn;
    }

    private void ApplyTextSize(double size)
    {
        _textSize = size;
        // Only text annotations are resized; a size choice with nothing selected just changes the
        // default.
        if (_selected is { Tool: ShotTool.Text })
        {
            ScreenshotEditorCore.SetTextSize(_selected, size);
            Redraw();
        }
    }

    private void HighlightTools()
    {
        foreach (var b in _toolButtons)
        {
            // Highlight is a fresh background and border per button, since the default template's
            // look is overridden by transparent brushes.
            bool on = b.Tag is ShotTool t && t == _tool;
            b.Background = on ? new SolidColorBrush(Color.FromRgb(226, 239, 231)) : Brushes.Transparent;
            b.BorderBrush = on ? new SolidColorBrush(Color.FromRgb(143, 199, 169)) : Brushes.Transparent;
        }
    }

    // ---------- 鼠标 ----------
    private Point ToImage(Point diu) => new(diu.X / _scale, diu.Y / _scale);

    /// <summary>
    /// Handles clicks in priority order: an open text box is only committed, then a double-click on
    /// text edits it, then a click on text selects it for move or resize, otherwise the selection
    /// clears and the current tool starts.
    /// </summary>
    private void Overlay_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (_textBox != null) { CommitText(); return; }
        var p = ToImage(e.GetPosition(_overlay));

        // 双击：命中文字 → 编辑
        if (e.ClickCount >= 2)
        {
            // Hit tolerance is 6 image pixels around the text bounds.
            var t = _core.HitTestText(p, 6);
            if (t != null) { _selected = t; BeginEditText(t); e.Handled = true; return; }
        }

        // 命中已有文字 → 选中并可拖动/改字号
        var hit = _core.HitTestText(p, 6);
        if (hit != null)
        {
            _selected = hit;
            var b = ScreenshotEditorCore.TextBounds(hit);
            // 靠右下角拖 = 改字号，否则 = 移动
            var sizeHandle = new Point(b.Right + 4, b.Bottom + 4);
            if (Math.Abs(p.X - sizeHandle.X) < 12 && Math.Abs(p.Y - sizeHandle.Y) < 12)
            { _dragMode = 2; _dragStart = p; _dragStartSize = hit.Thickness; }
            else
            { _dragMode = 1; _dragStart = p; _dragStartRect = hit.Rect; }
            Redraw();
            e.Handled = true;
            return;
        }

        // 没点中已有内容 → 取消选中
        _selected = null;

        // The text tool opens an input box and never sets _drawing, so mouse-up does nothing for
        // it.
        if (_tool == ShotTool.Text)
        {
            BeginNewText(p);
            return;
        }

        _drawing = true;
        _startImg = p;
        _penPts = [p];
        _curRect = new Rect(p, p);
        // Capture keeps move and up events coming when the pointer leaves the overlay during a
        // drag.
        try { _overlay.CaptureMouse(); } catch { }
        e.Handled = true;
    }

    private void Overlay_MouseMove(object sender, MouseEventArgs e)
    {
        if (_dragMode == 1 && _selected != null)
        {
            var p = ToImage(e.GetPosition(_overlay));
            double dx = p.X - _dragStart.X, dy = p.Y - _dragStart.Y;
            // Moves by the delta since the last event and then resets the reference point, so
            // steps add up to the full drag.
            _core.MoveText(_selected, dx, dy);
            _dragStart = p;
            Redraw();
            return;
        }
        if (_dragMode == 2 && _selected != null)
        {
            var p = ToImage(e.GetPosition(_overlay));
            // Right and down both enlarge, measured from the fixed start. Example: start size 28,
            // dragged 20 right and 10 down, gives 28 + 30 × 0.5 = 43.
            double delta = (p.Y - _dragStart.Y) + (p.X - _dragStart.X);
            ScreenshotEditorCore.SetTextSize(_selected, _dragStartSize + delta * 0.5);
            Redraw();
            return;
        }
        if (!_drawing) return;
        var p2 = ToImage(e.GetPosition(_overlay));
        if (_tool == ShotTool.Pen) _penPts.Add(p2);
        // Example: start (100,50) and pointer (60,80) give Rect(60,50,40,30).
        _curRect = new Rect(Math.Min(_startImg.X, p2.X), Math.Min(_startImg.Y, p2.Y),
                            Math.Abs(p2.X - _startImg.X), Math.Abs(p2.Y - _startImg.Y));
        DrawTemp(p2);
    }

    private void Overlay_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // Ending a text drag only resets the mode; no shape is added.
        if (_dragMode != 0) { _dragMode = 0; return; }
        if (!_drawing) return;
        _drawing = false;
        try { _overlay.ReleaseMouseCapture(); } catch { }
        RemoveTemp();
        // The arrow's end is taken from the release position rather than the last move.
        var pe = ToImage(e.GetPosition(_overlay));

        // Small thresholds drop plain clicks: a pen stroke needs two points, an arrow needs
        // |dx|+|dy| above 3, and boxes need both sides above 2 image pixels.
        switch (_tool)
        {
            case ShotTool.Pen:
                if (_penPts.Count >= 2) _core.AddPen(_penPts, _color, _thickness);
                break;
            case ShotTool.Arrow:
                if (Math.Abs(pe.X - _startImg.X) + Math.Abs(pe.Y - _startImg.Y) > 3) _core.AddArrow(_startImg, pe, _color, _thickness);
                break;
            case ShotTool.Rect:
                if (_curRect.Width > 2 && _curRect.Height > 2) _core.AddRect(_curRect, _color, _thickness);
                break;
            case ShotTool.Ellipse:
                if (_curRect.Width > 2 && _curRect.Height > 2) _core.AddEllipse(_curRect, _color, _thickness);
                break;
            case ShotTool.Mosaic:
                if (_curRect.Width > 2 && _curRect.Height > 2) _core.AddMosaic(_curRect, 12);
                break;
        }
        // Clears the stroke list so the next drag starts fresh.
        _penPts = [];
        Redraw();
    }

    /// <summary>拖出来时的实时预览形状（画在输入层上，松开后才算真正加标注）</summary>
    private void DrawTemp(Point pImg)
    {
        RemoveTemp();
        // Line width in display units, never below 1. Example: thickness 4 at scale 0.5 draws 2;
        // thickness 2 at 0.3 would be 0.6 and becomes 1.
        var pen = new Pen(new SolidColorBrush(_color), Math.Max(1, _thickness * _scale));
        UIElement? shape = null;
        switch (_tool)
        {
            case ShotTool.Pen:
                if (_penPts.Count >= 2)
                {
                    var geo = new StreamGeometry();
                    using (var ctx = geo.Open())
                    {
                        ctx.BeginFigure(ToDiu(_penPts[0]), false, false);
                        for (int i = 1; i < _penPts.Count; i++) ctx.LineTo(ToDiu(_penPts[i]), true, true);
                    }
                    shape = new System.Windows.Shapes.Path { Data = geo, Stroke = pen.Brush, StrokeThickness = pen.Thickness, IsHitTestVisible = false };
                }
                break;
            case ShotTool.Arrow:
                shape = new System.Windows.Shapes.Line { X1 = _startImg.X * _scale, Y1 = _startImg.Y * _scale, X2 = pImg.X * _scale, Y2 = pImg.Y * _scale, Stroke = pen.Brush, StrokeThickness = pen.Thickness, IsHitTestVisible = false };
                break;
            case ShotTool.Rect:
                shape = new System.Windows.Shapes.Rectangle { Width = _curRect.Width * _scale, Height = _curRect.Height * _scale, Stroke = pen.Brush, StrokeThickness = pen.Thickness, IsHitTestVisible = false };
                Canvas.SetLeft(shape, _curRect.X * _scale); Canvas.SetTop(shape, _curRect.Y * _scale);
                break;
            case ShotTool.Ellipse:
                shape = new System.Windows.Shapes.Ellipse { Width = _curRect.Width * _scale, Height = _curRect.Height * _scale, Stroke = pen.Brush, StrokeThickness = pen.Thickness, IsHitTestVisible = false };
                Canvas.SetLeft(shape, _curRect.X * _scale); Canvas.SetTop(shape, _curRect.Y * _scale);
                break;
            // Mosaic preview is only a translucent dark box of at least 2×2; the real effect
            // appears after mouse-up and Redraw.
            case ShotTool.Mosaic:
                shape = new System.Windows.Shapes.Rectangle { Width = Math.Max(2, _curRect.Width * _scale), Height = Math.Max(2, _curRect.Height * _scale),
                    Fill = new SolidColorBrush(Color.FromArgb(102, 0, 0, 0)), IsHitTestVisible = false };
                Canvas.SetLeft(shape, _curRect.X * _scale); Canvas.SetTop(shape, _curRect.Y * _scale);
                break;
        }
        // Remembered so RemoveTemp can drop exactly this preview on the next move or at release.
        if (shape != null) { _overlay.Children.Add(shape); _tempShape = shape; }
    }

    /// <summary>
    /// Inverse of ToImage, used to place preview points.
    /// </summary>
    private Point ToDiu(Point img) => new(img.X * _scale, img.Y * _scale);

    private void RemoveTemp()
    {
        if (_tempShape != null)
        {
            try { _overlay.Children.Remove(_tempShape); } catch { }
            _tempShape = null;
        }
    }

    // ---------- 文字框 ----------
    private void BeginNewText(Point pImg)
    {
        // Commits any open box first so at most one text box exists.
        CommitText();
        ShowTextBox(pImg, "", _textSize);
    }

    /// <summary>
    /// The annotation stays in the core while edited and is updated in place on commit.
    /// </summary>
    private void BeginEditText(ShotAnnotation a)
    {
        CommitText();
        ShowTextBox(new Point(a.Rect.X, a.Rect.Y), a.Text, a.Thickness, a);
    }

    private void ShowTextBox(Point atImg, string initial, double size, ShotAnnotation? editing = null)
    {
        // Width is the room right of the point minus 8, clamped to 120–420. Example: host width
        // 800, point x 300 at scale 0.5 gives 800 − 150 − 8 = 642, clamped to 420. Font is at
        // least 13.
        var tb = new TextBox
        {
            Width = Math.Max(120, Math.Min(420, _host.Width - atImg.X * _scale - 8)),
            MinHeight = 30,
            FontSize = Math.Max(13, size * _scale),
            Foreground = new SolidColorBrush(_color),
            Background = new SolidColorBrush(Color.FromArgb(136, 255, 255, 255)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(94, 194, 138)),
            BorderThickness = new Thickness(1.5),
            AcceptsReturn = false,
            TextWrapping = TextWrapping.Wrap,
            Text = initial ?? "",
        };
        Canvas.SetLeft(tb, atImg.X * _scale);
        Canvas.SetTop(tb, atImg.Y * _scale);
        _overlay.Children.Add(tb);
        // Carries position, the annotation being edited (null for new text) and size for
        // CommitText to read back.
        tb.Tag = new object[] { atImg, editing!, size };
        tb.KeyDown += (_, ke) =>
        {
            if (ke.Key == Key.Enter) { CommitText(); ke.Handled = true; return; }     // 回车 提交
            if (ke.Key == Key.Escape) { RemoveTextBox(); ke.Handled = true; }     // Esc = 放弃这次输入
        };
        // Clicking anywhere that takes focus, such as a toolbar button, saves the typed text
        // instead of losing it.
        tb.LostFocus += (_, _) => CommitText();
        _textBox = tb;
        tb.Focus();
        Keyboard.Focus(tb);
        // 初始焦点可能被窗口激活那刻抢走——异步再补一次焦点
        Dispatcher.BeginInvoke(new Action(() =>
        {
            try { tb.Focus(); Keyboard.Focus(tb); tb.CaretIndex = tb.Text.Length; } catch { }
        }), System.Windows.Threading.DispatcherPriority.Input);
        tb.CaretIndex = tb.Text.Length;
    }

    private void CommitText()
    {
        if (_textBox is null) return;
        var tb = _textBox;
        var text = tb.Text ?? "";
        // Falls back to origin and size 22 if the Tag is missing or malformed.
        var tag = tb.Tag as object[];
        var atImg = tag?[0] is Point p ? p : new Point(0, 0);
        var editing = tag?[1] as ShotAnnotation;
        var size = tag?[2] is double s ? s : 22;
        // The box is removed before anything else, so blank text just closes it; when editing,
        // blank text leaves the annotation unchanged.
        RemoveTextBox();
        if (string.IsNullOrWhiteSpace(text)) return;
        if (editing != null)
        {
            editing.Text = text;
            // Edited text keeps its own size, floored at 8.
            editing.Thickness = Math.Max(8, size);
            _selected = editing;
        }
        else
        {
            // New text takes the current default size, not the size stored in the Tag.
            _selected = _core.AddText(atImg, text, _color, _textSize);
        }
        Redraw();
    }

    private void RemoveTextBox()
    {
        if (_textBox is null) return;
        try { _overlay.Children.Remove(_textBox); } catch { }
        _textBox = null;
    }

    // ---------- 整体重绘 ----------
    /// <summary>
    /// 全量重绘：清掉输入框之外的元素，把所有标注画进一个显示层，再加选中框和改字号的拖柄
    /// </summary>
    private void Redraw()
    {
        // Drops any preview shape left from a drag.
        RemoveTemp();
        // 清掉除输入框之外的元素（显示层只画、不吃鼠标）
        for (int i = _overlay.Children.Count - 1; i >= 0; i--)
            if (!ReferenceEquals(_overlay.Children[i], _textBox)) _overlay.Children.RemoveAt(i);

        var vis = new DrawingVisual();
        using (var dc = vis.RenderOpen())
        {
            // One scale transform lets DrawOne draw in image pixels, the same units Export uses.
            dc.PushTransform(new ScaleTransform(_scale, _scale));
            foreach (var a in _core.Items)
                ScreenshotEditorCore.DrawOne(dc, a);
            dc.Pop();
        }
        // Not hit-testable, so clicks reach the overlay's transparent background for hit tests.
        var host = new DrawingVisualHost(vis) { IsHitTestVisible = false };
        _overlay.Children.Add(host);

        // 选中态：虚线框 + 右下角拖柄
        if (_selected != null)
        {
            var b = ScreenshotEditorCore.TextBounds(_selected);
            // Minimum 6 display units keeps the box visible for very small bounds.
            var box = new System.Windows.Shapes.Rectangle
            {
                Width = Math.Max(6, b.Width * _scale), Height = Math.Max(6, b.Height * _scale),
                Stroke = new SolidColorBrush(Color.FromRgb(47, 125, 246)), StrokeThickness = 1.4, StrokeDashArray = [4, 3],
                IsHitTestVisible = false,
            };
            Canvas.SetLeft(box, b.X * _scale); Canvas.SetTop(box, b.Y * _scale);
            _overlay.Children.Add(box);
            var knob = new Ellipse { Width = 12, Height = 12, Fill = new SolidColorBrush(Color.FromRgb(47, 125, 246)), Stroke = Brushes.White, StrokeThickness = 1.5, IsHitTestVisible = false, ToolTip = "拖我改字号" };
            // Centers the 12-unit knob on the same image point that Overlay_MouseDown tests for
            // resizing.
            Canvas.SetLeft(knob, (b.Right + 4) * _scale - 6);
            Canvas.SetTop(knob, (b.Bottom + 4) * _scale - 6);
            _overlay.Children.Add(knob);
        }
    }

    // ---------- 结果 ----------
    private void Finish(ShotEditorAction action)
    {
        // Commits open text first so it is part of the exported image.
        CommitText();
        var img = action == ShotEditorAction.Reselect ? null : _core.Export();
        Result = new ShotEditorResult { Action = action, Image = img };
        // Setting DialogResult throws when the window was not opened with ShowDialog; the window
        // is closed either way.
        try { DialogResult = true; } catch { }
        Close();
    }

    private void Cancel()
    {
        // Cancel never exports, so Image stays null.
        Result = new ShotEditorResult { Action = ShotEditorAction.None };
        try { DialogResult = false; } catch { }
        Close();
    }

    // ---------- 测试/诊断 ----------
    internal double TextSizeForTest => _textSize;
    /// <summary>
    /// Tests the dim geometry at display point (1,1), expected outside the selection, and at a
    /// point up to 20 image pixels inside the selection's top-left; passes only if the first is
    /// dimmed and the second is not.
    /// </summary>
    internal bool DimCheck(out string detail)
    {
        try
        {
            var g = MakeDimGeometry();
            // 选区外（屏幕角落）应「暗」、选区内中心应「不暗」
            bool cornerDim = g.FillContains(new Point(1, 1));                         // 左上角在选区外
            bool centerDim = g.FillContains(new Point((_core.Selection.X + Math.Min(20, _core.Selection.Width / 2)) * _scale,
                                                      (_core.Selection.Y + Math.Min(20, _core.Selection.Height / 2)) * _scale));
            detail = $"外面有灰={cornerDim} 选区里没灰={!centerDim} 选区={_core.Selection}";
            return cornerDim && !centerDim;
        }
        catch (Exception ex) { detail = "EX " + ex.Message; return false; }
    }

    internal string ToolbarLook()
    {
        // Reports the toolbar Border's background colour as text, or "n/a" when it is not a solid
        // brush.
        var bg = (_toolbarHost?.Background as SolidColorBrush)?.Color.ToString() ?? "n/a";
        return bg;
    }

    /// <summary>UI 诊断：往层上塞一条箭头 + 一段文字、跳过鼠标——用来证明标注能烧进导出的图里。</summary>
    internal void AddDemoForTest()
    {
        var rs = _core.Selection;
        // The arrow's end is 160 pixels right of the selection's left edge or 20 short of its
        // right edge, whichever is less.
        _core.AddArrow(new Point(rs.X + 30, rs.Y + 30), new Point(rs.X + Math.Min(160, rs.Width - 20), rs.Y + 60), Color.FromRgb(229, 62, 62), 4);
        var a = _core.AddText(new Point(rs.X + 30, rs.Y + Math.Min(rs.Height - 40, 90)), "这里要改期", Color.FromRgb(229, 62, 62), 28);
        // Selecting the new text makes Redraw show the selection box and knob too.
        _selected = a; Redraw();
    }

    /// <summary>
    /// 诊断：把整扇窗口的 UI 渲染成位图（不截屏）
    /// </summary>
    internal BitmapSource? RenderUiForTest()
    {
        try
        {
            // Runs a full layout pass with unlimited space and renders the content at its desired
            // size, at least 1×1, at 96 DPI; returns null if anything fails.
            if (Content is not FrameworkElement fe) return null;
            fe.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
            fe.Arrange(new Rect(0, 0, Math.Max(1, fe.DesiredSize.Width), Math.Max(1, fe.DesiredSize.Height)));
            fe.UpdateLayout();
            int w = (int)Math.Ceiling(Math.Max(1, fe.DesiredSize.Width));
            int h = (int)Math.Ceiling(Math.Max(1, fe.DesiredSize.Height));
            var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(fe);
            // A frozen bitmap can be read from other threads.
            rtb.Freeze();
            return rtb;
        }
        catch { return null; }
    }

    /// <summary>诊断：不关窗、直接造一份结果</summary>
    internal ShotEditorResult FinishForTest(ShotEditorAction action)
    {
        // Same export as Finish but it exports even for Reselect, leaves Result unset and keeps
        // the window open.
        CommitText();
        var img = _core.Export();
        return new ShotEditorResult { Action = action, Image = img };
    }
}
