/*
 * Turns the theme records in UiSettings.Themes into the views the settings page needs, and pushes
 * one theme into the application's resource dictionary. Ordered and All are rebuilt from that list
 * on every read, so they keep its order and never drift from it. All pairs each key with a swatch
 * running from its SideBg to its ChatBg, plus a glass style key. Apply writes eleven brushes
 * copied from the chosen record, then a fixed light or dark set picked by whether the key is
 * "ink", then both glass styles.
 */
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace TelveVo.Client.Services;

/// <summary>主题换肤：把各套主题色 Apply 到全局 ResourceDictionary，所有引用 SideBg/ChatBg/TopBg 的组件一起变色。</summary>
public static class Theme
{
    /// <summary>设置页里一套背景的样子：名字、色样渐变的两端、角上小玻璃片的样式。</summary>
    public sealed record ThemeDef(string Key, string Name, string FromA, string FromB, string GlassStyle);

    /// <summary>设置页列背景的顺序：同 UiSettings.Themes。</summary>
    public static IReadOnlyList<string> Ordered => UiSettings.Themes.Select(t => t.Key).ToList();

    /// <summary>
    /// Every key in Ordered is here. The sample runs from the sidebar colour to the chat
    /// background; "ink" gets the dark glass style.
    /// </summary>
    public static IReadOnlyDictionary<string, ThemeDef> All => UiSettings.Themes.ToDictionary(
        t => t.Key, t => new ThemeDef(t.Key, t.Name, t.SideBg, t.ChatBg, t.Key == "ink" ? "GlassChipDark" : "GlassChip"));

    /// <summary>
    /// Can be called again at any time: each call overwrites the same resource keys, so the last
    /// theme applied is the one shown. Entries are replaced rather than mutated, so only elements
    /// that look the keys up as DynamicResource follow a switch.
    /// </summary>
    public static void Apply(string key)
    {
        // An unknown or null key matches nothing and falls back to the first theme in the list
        // instead of failing.
        var t = UiSettings.Themes.FirstOrDefault(x => x.Key == key) ?? UiSettings.Themes[0];
        var r = Application.Current?.Resources;
        // With no running WPF Application there is no dictionary to write into, so the call does
        // nothing.
        if (r is null) return;
        // Each value is a "#RRGGBB" or "#AARRGGBB" string parsed by ColorConverter, and a fresh
        // SolidColorBrush is stored under the key on every call.
        void set(string k, string color) => r[k] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        set("SideBg", t.SideBg);
        set("SideHover", t.SideHover);
        set("SideActive", t.SideActive);
        set("SideFg", t.SideFg);
        set("SideFgDim", t.SideFgDim);
        set("SideLine", t.SideLine);
        set("SideAvatar", t.SideAvatar);
        set("ChatBg", t.ChatBg);
        set("ChatAreaBg", t.ChatAreaBg);
        set("TopBg", t.TopBg);
        set("CardBg", t.CardBg);
        // 会话列表行底线：浅色主题用更深的灰以真正可见；深色主题用深色对比线。
        // 靠 "ink" 判断是深色主题，其余全部当浅色。
        bool dark = t.Key == "ink";
        set("ConvRowLine", dark ? "#2A323C" : "#ECE7DC");
        // 「黑色聊天布局」:侧边导航栏 + 聊天内容区背景 + 灰/白/黑对比度。
        // 深色主题=纯黑一体;浅色主题保留主题的浅灰基调不破坏。
        set("NavRailBg", dark ? "#1B222B" : "#EDE8DE");
        set("NavRailLine", dark ? "#2C3846" : "#E3DDD2");
        set("ChatContentBg", dark ? "#1B222B" : "#F2F3F5");
        // 文字层级:黑 #000 → 白/深白 #FFF；深浅两端预留中灰,避免一整片纯色「死灰」。
        set("TypoPrimary", dark ? "#E8EDF5" : "#1F2329");   // 标题/正文（深底→近白，浅底→深黑）
        set("TypoSecondary", dark ? "#9BA8B8" : "#8A9099"); // 副文字/时间/分隔
        set("TypoTertiary", dark ? "#7B8898" : "#A8AEB8");  // 占位/弱化
        set("TypoNote", dark ? "#B7C1CC" : "#5A616B");      // 「更多/查看更多」等中灰提示
        // 滚动条:浅底=灰→白(轨/拖块)，深底=黑系
        set("ScrollThumb", dark ? "#3E4A57" : "#D5CEC2");
        set("ScrollThumbHover", dark ? "#55636F" : "#B9B0A2");
        set("AvatarRing", dark ? "#3A4551" : "#E3DED4");
        // 导航栏图标：5 个图标各自独立；未选中=浅(和背景衔接), 选中=深(和背景冲突自动人眼可见)
        set("NavMsgSoft", dark ? "#5E9C7E" : "#8FD0AE");      // 消息 未选中
        set("NavMsgStrong", dark ? "#4CC38A" : "#2FA36B");    // 消息 选中
        set("NavContactSoft", dark ? "#6E94BF" : "#8FB8E8");  // 通讯录 未选中
        set("NavContactStrong", dark ? "#5B9BFF" : "#2F7DF6"); // 通讯录 选中
        set("NavGroupSoft", dark ? "#C08B5E" : "#F0BC8A");    // 群聊 未选中
        set("NavGroupStrong", dark ? "#F0A550" : "#E08A2E");  // 群聊 选中
        set("NavFavSoft", dark ? "#C0A75E" : "#F2D48A");      // 收藏 未选中
        set("NavFavStrong", dark ? "#E8C04A" : "#D9A400");    // 收藏 选中
        set("NavSetSoft", dark ? "#8C97A3" : "#A9B0B8");      // 设置 未选中
        set("NavSetStrong", dark ? "#AEB9C6" : "#5A6470");    // 设置 选中
        // 设置页背景色样右下角的小玻璃片（ThemeDef.GlassStyle）：浅色主题一种、深色主题一种，两种都要在。
        r["GlassChip"] = Glass("#B3FFFFFF", "#66FFFFFF");
        // Both glass styles are registered whatever theme is active, because All gives the "ink"
        // swatch GlassChipDark and every other swatch GlassChip, regardless of the current theme.
        r["GlassChipDark"] = Glass("#4D1B222B", "#663E4A57");
    }

    /// <summary>
    /// Builds a Border style with the given fill and a 1-pixel border. The eight-digit colours put
    /// alpha first, so both layers are partly transparent.
    /// </summary>
    static Style Glass(string bg, string line)
    {
        var s = new Style(typeof(System.Windows.Controls.Border));
        s.Setters.Add(new Setter(System.Windows.Controls.Border.BackgroundProperty, new SolidColorBrush((Color)ColorConverter.ConvertFromString(bg))));
        s.Setters.Add(new Setter(System.Windows.Controls.Border.BorderBrushProperty, new SolidColorBrush((Color)ColorConverter.ConvertFromString(line))));
        s.Setters.Add(new Setter(System.Windows.Controls.Border.BorderThicknessProperty, new Thickness(1)));
        return s;
    }
}
