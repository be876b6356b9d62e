/*
 * Draws the screenshot editor's toolbar icons as stroked path geometry, and hosts a DrawingVisual
 * inside layout panels.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace TelveVo.Client.Services;

public sealed partial class ScreenshotEditorWindow
{
    /// <summary>工具按钮上的小图标：20×20 的线条图。</summary>
    private static UIElement BuildIcon(ToolIcon icon)
    {
        var ink = new SolidColorBrush(Color.FromRgb(60, 60, 60));
        // Path data uses coordinates within 0–20. Any value not listed, Mosaic included, draws
        // five small squares in a checker pattern.
        var data = icon switch
        {
            ToolIcon.Arrow => "M 4,16 L 16,4 M 9,4 L 16,4 L 16,11",
            ToolIcon.Pen => "M 3,15 C 6,8 9,16 12,9 S 16,5 17,4",
            ToolIcon.Rect => "M 3,5 L 17,5 L 17,15 L 3,15 Z",
            ToolIcon.Ellipse => "M 2,10 A 8,5.5 0 1 1 18,10 A 8,5.5 0 1 1 2,10 Z",
            ToolIcon.Text => "M 4,4 L 16,4 M 10,4 L 10,17",
            _ => "M 3,3 L 7,3 L 7,7 L 3,7 Z M 11,3 L 15,3 L 15,7 L 11,7 Z M 7,7 L 11,7 L 11,11 L 7,11 Z M 3,11 L 7,11 L 7,15 L 3,15 Z M 11,11 L 15,11 L 15,15 L 11,15 Z",
        };
        // Only Mosaic is filled; every other icon is outline only.
        return new Path
        {
            Data = Geometry.Parse(data), Width = 20, Height = 20,
            Stroke = ink, StrokeThickness = 1.8,
            StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            Fill = icon == ToolIcon.Mosaic ? ink : null,
        };
    }
}

/// <summary>把一个 DrawingVisual 放进布局树（Canvas 只收 UIElement）。</summary>
public sealed class DrawingVisualHost : FrameworkElement
{
    private readonly Visual _visual;

    public DrawingVisualHost(Visual visual)
    {
        _visual = visual;
        // AddVisualChild makes it this element's child for rendering and hit testing; the
        // overrides below report exactly one child.
        AddVisualChild(visual);
    }

    protected override int VisualChildrenCount => 1;

    /// <summary>
    /// The index is ignored since there is only one child.
    /// </summary>
    protected override Visual GetVisualChild(int index) => _visual;
}
