using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace TelveVo.Client.Services;

/// <summary>
/// 全局滚轮接管：滚动条平时透明（只在悬停时淡入），用滚轮滚动某个 ScrollViewer 时，
/// 把它的竖向滚动条亮出来一下再淡掉，让人看得见滚到了哪儿。
/// 启动时装一次，对所有窗口（含弹出层）里的 ScrollViewer 生效；不遍历视觉树。
/// </summary>
public static class ScrollReveal
{
    private static bool _installed;
    private static DateTime _lastWheelAt = DateTime.MinValue;

    /// <summary>注册类级处理器。重复调用只装一次。</summary>
    public static void Install()
    {
        if (_installed) return;
        _installed = true;
        // handledEventsToo: the message area marks the wheel handled in its own Preview handler.
        EventManager.RegisterClassHandler(typeof(ScrollViewer), UIElement.PreviewMouseWheelEvent,
            new MouseWheelEventHandler((_, _) => _lastWheelAt = DateTime.UtcNow), true);
        EventManager.RegisterClassHandler(typeof(ScrollViewer), ScrollViewer.ScrollChangedEvent,
            new ScrollChangedEventHandler(OnScrollChanged), true);
    }

    private static void OnScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // ScrollChanged bubbles, so an outer viewer also sees its inner viewers' changes; only the
        // viewer that really moved is revealed.
        if (!ReferenceEquals(sender, e.OriginalSource) || e.VerticalChange == 0) return;
        // Only a scroll that follows a wheel turn (within 300 ms) reveals the bar; programmatic
        // scrolling such as jumping to the newest message does not.
        if ((DateTime.UtcNow - _lastWheelAt).TotalMilliseconds > 300) return;
        if (sender is ScrollViewer sv) Reveal(sv);
    }

    /// <summary>亮出竖向滚动条：90ms 淡入，停到 900ms，1400ms 淡完；结束后回到样式给的透明度。</summary>
    private static void Reveal(ScrollViewer sv)
    {
        try
        {
            if (sv.Template?.FindName("PART_VerticalScrollBar", sv) is not ScrollBar bar) return;
            // A bar that is not hidden by its style needs no reveal, and one under the pointer is
            // already shown by the style's hover fade.
            if ((double)bar.GetAnimationBaseValue(UIElement.OpacityProperty) >= 1 || bar.IsMouseOver) return;
            var anim = new DoubleAnimationUsingKeyFrames { FillBehavior = FillBehavior.Stop, Duration = TimeSpan.FromMilliseconds(1400) };
            anim.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(90))));
            anim.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(900))));
            anim.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1400))));
            bar.BeginAnimation(UIElement.OpacityProperty, anim);
        }
        catch { }
    }
}
