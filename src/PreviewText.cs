/*
 * Renders a list of text segments as styled inline runs inside a TextBlock. Setting Segments
 * rebuilds all of the Inlines. Each non-empty segment becomes one Run. A hit gets green bold, a
 * mention gets orange or blue depending on IsMe, and plain text keeps the inherited style. Any
 * exception is swallowed, which can leave the text only partly built.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace TelveVo.Client;

/// <summary>
/// 资源预览分段文本控件。
///
/// 设计目标：
/// 1) 支持“命中关键词整段高亮”（绿色 + 粗体）；
/// 2) 支持“@昵称/@userID”高亮：
///    - @我：桔色 + 粗体；
///    - @他人：蓝色 + 半粗；
/// 3) 不依赖给每条消息创建 RichTextBox（性能更好）。
/// </summary>
public sealed class PreviewText : TextBlock
{
    /// <summary>
    /// 分段文本的依赖属性标识符，用于绑定 PreviewSeg 列表。
    /// </summary>
    public static readonly DependencyProperty SegmentsProperty =
        DependencyProperty.Register(
            nameof(Segments),
            typeof(List<PreviewSeg>),
            typeof(PreviewText),
            new PropertyMetadata(null, OnSegmentsChanged));

    /// <summary>
    /// 分段文本列表。
    /// </summary>
    public List<PreviewSeg> Segments
    {
        // Returns null until something is assigned, because the registered default is null.
        get => (List<PreviewSeg>)GetValue(SegmentsProperty);
        set => SetValue(SegmentsProperty, value);
    }

    private static void OnSegmentsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var control = (PreviewText)d;
        try
        {
            // Clearing comes before the null check, so an empty or null list blanks the text
            // instead of leaving the old runs.
            control.Inlines.Clear();

            var segments = e.NewValue as List<PreviewSeg>;
            if (segments == null || segments.Count == 0)
                return;

            foreach (var seg in segments)
            {
                // Empty segments are skipped, so no zero-length runs are added.
                if (string.IsNullOrEmpty(seg.Text))
                    continue;

                var run = new Run(seg.Text);

                // IsHit is tested first, so a segment that is both a hit and a mention gets the
                // hit style.
                if (seg.IsHit)
                {
                    // 深色主题下使用更亮的绿色
                    bool isInk = false;
                    // If the theme lookup throws, the light-theme green is used.
                    try { isInk = App.Ui.Theme == "ink"; } catch { }

                    run.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(isInk ? "#5FD08C" : "#0E9F5A"));
                    run.FontWeight = FontWeights.Bold;
                }
                else if (seg.IsMention)
                {
                    // IsMe only matters here, and only when IsHit is false.
                    run.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(seg.IsMe ? "#D9480F" : "#1A73E8"));
                    run.FontWeight = seg.IsMe ? FontWeights.Bold : FontWeights.SemiBold;
                }

                // A segment with no flag set is added with no colour or weight of its own, so it
                // inherits them from the TextBlock.
                control.Inlines.Add(run);
            }
        }
        catch { }
    }
}

/// <summary>预览文本的一段：普通字、命中关键词、@某人（@我另算）。</summary>
public sealed class PreviewSeg
{
    public string Text { get; set; } = "";
    public bool IsHit { get; set; }
    public bool IsMention { get; set; }
    public bool IsMe { get; set; }
}
