using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TelveVo.Shared;

namespace TelveVo.Client;

// 命令行探针（SidebarProbe）用到的测量帮手，以及气泡随消息区宽度就地重排。
public partial class MainWindow : Window
{
    /// <summary>仅测试用：把消息区内容宽度钉成这个值（气泡宽度上限按它算）；null = 按实际宽度。</summary>
    internal double? ForceContentWidthForTest { get; set; }

    /// <summary>
    /// 消息区宽度变了以后，就地改已建气泡的宽度上限（正文上限、卡片宽、贴字宽），不重建气泡对象。
    /// </summary>
    internal void ReflowBubblesInPlace(Panel host)
    {
        double wide = WideBubbleMax, narrow = ShortBubbleMax;
        foreach (var child in host.Children)
        {
            // In multi-select mode the row sits in a wrapper after its check box (WrapForMultiSelect).
            var row = child is DockPanel wrap && wrap.Children.Count == 2 ? wrap.Children[1] : child;
            if (row is not FrameworkElement fe || !_bubbleLayout.TryGetValue(fe, out var meta) || meta.Body == null) continue;
            meta.Body.MaxWidth = meta.Wide ? wide : narrow;
            // Same rule as Bubble: a card is never narrower than 240.
            foreach (var card in meta.Cards) card.Width = Math.Max(240, wide);
            // Same rule as Bubble: the text limit is the bubble limit less the frame's 13 + 13
            // padding, at least 160.
            var textMax = Math.Max(160, (meta.Wide ? wide : narrow) - 26);
            foreach (var (box, snugW) in meta.Texts)
            {
                // A text with a snug width keeps it while it fits and goes back to automatic
                // width when the area gets narrower; -1 means it never had one.
                if (snugW > 0) box.Width = snugW <= textMax ? snugW : double.NaN;
            }
        }
    }

    /// <summary>重排探针用的文字消息（别人发的，头像在左）。</summary>
    private static MessageDto ReflowProbeMessage(long id, string text, DateTime now) => new MessageDto
    {
        Id = id, ConversationId = 1, SenderName = "测试", Kind = MessageKind.Text, Content = text, CreatedAt = now,
    };

    /// <summary>把探针的外框按宽度 w 重排并布局（消息区宽度钉成 w）。</summary>
    private void LayoutReflowProbe(FrameworkElement outer, double w)
    {
        ForceContentWidthForTest = w;
        if (outer is Border { Child: Panel host }) ReflowBubblesInPlace(host);
        LayoutAtWidth(outer, w);
    }

    /// <summary>气泡正文在 outer 里的（左边、右边、宽度）。</summary>
    private (double, double, double) MeasureReflowEdges(FrameworkElement bubble, FrameworkElement outer)
    {
        var body = BubbleBodyOf(bubble) ?? bubble;
        var left = body.TranslatePoint(new Point(0, 0), outer).X;
        return (left, left + body.ActualWidth, body.ActualWidth);
    }

    /// <summary>消息区宽度为 width 时这条消息的气泡正文有多宽；rowW 为整行宽。</summary>
    private double MeasureBubbleAt(MessageDto m, double width, out double rowW)
    {
        var keep = ForceContentWidthForTest;
        try
        {
            ForceContentWidthForTest = width;
            var row = (FrameworkElement)Bubble(m);
            LayoutAtWidth(row, width);
            rowW = row.ActualWidth;
            return (BubbleBodyOf(row) ?? row).ActualWidth;
        }
        finally { ForceContentWidthForTest = keep; }
    }

    /// <summary>消息区宽度为 width 时卡片的（宽、左边、右边、头像右边、整行宽）。</summary>
    private (double, double, double, double, double) MeasureCardUnderWidth(MessageDto card, double width)
    {
        var keep = ForceContentWidthForTest;
        try
        {
            ForceContentWidthForTest = width;
            var row = (FrameworkElement)Bubble(card);
            LayoutAtWidth(row, width);
            if (row is not Grid g || !_bubbleLayout.TryGetValue(g, out var meta) || meta.Cards.Count == 0)
                return (0, 0, 0, 0, row.ActualWidth);
            var el = meta.Cards[0];
            var left = el.TranslatePoint(new Point(0, 0), row).X;
            // The avatar is the row's first child (see Bubble).
            var avatar = (FrameworkElement)g.Children[0];
            var avatarRight = avatar.TranslatePoint(new Point(avatar.ActualWidth, 0), row).X;
            return (el.ActualWidth, left, left + el.ActualWidth, avatarRight, row.ActualWidth);
        }
        finally { ForceContentWidthForTest = keep; }
    }

    private FrameworkElement? BubbleBodyOf(FrameworkElement bubble)
        => _bubbleLayout.TryGetValue(bubble, out var meta) ? meta.Body : null;

    /// <summary>离屏布局：宽度固定、高度随内容。</summary>
    private static void LayoutAtWidth(FrameworkElement el, double width)
    {
        el.Measure(new Size(width, double.PositiveInfinity));
        el.Arrange(new Rect(0, 0, width, Math.Max(1, el.DesiredSize.Height)));
        el.UpdateLayout();
    }

    /// <summary>
    /// 探针：一条文字消息走真实复制路径（CopyMessageAsync → ClipboardFast）连复制 5 次，
    /// 量每次耗时，再读回剪贴板看是不是这段字。
    /// </summary>
    internal string ProbeCopyLatency()
    {
        try
        {
            const string text = "复制耗时自测：这一句应该立刻进剪贴板";
            var m = new MessageDto { Id = 9801, ConversationId = 1, SenderName = "测试", Kind = MessageKind.Text, Content = text, CreatedAt = DateTime.Now };
            var times = new List<double>();
            bool copied = true;
            for (int i = 0; i < 5; i++)
            {
                var sw = Stopwatch.StartNew();
                // A text message never awaits, so the task is already complete here.
                var t = CopyMessageAsync(m);
                sw.Stop();
                copied &= t.IsCompleted && t.Result;
                times.Add(sw.Elapsed.TotalMilliseconds);
            }
            string got = "";
            try { got = Clipboard.GetText(); } catch { }
            double worst = times.Max();
            // ClipboardFast gives up after 3 tries and 2 waits of 25 ms, so even a busy clipboard
            // answers in about 50 ms; 100 ms leaves room for that.
            bool fast = worst <= 100;
            bool same = got == text;
            bool pass = copied && fast && same;
            return "COPY-LATENCY-TEST  复制成功=" + copied
                + " 耗时[" + string.Join(" ", times.Select(x => x.ToString("0.0"))) + "]ms 最慢=" + worst.ToString("0.0") + "ms(≤100)=" + fast
                + " 剪贴板读回一致=" + same + " 状态栏=" + LblStatusBar.Text
                + (pass ? " => PASS" : " => FAIL");
        }
        catch (Exception ex) { return "COPY-LATENCY-TEST => FAIL (" + ex.GetType().Name + ": " + ex.Message + ")"; }
    }
}
