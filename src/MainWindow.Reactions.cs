using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace TelveVo.Client;

/// <summary>贴表情用的表情清单和中文名（气泡右键「贴表情」、回应芯片的提示都用它）。</summary>
internal static class ObderelEmoji
{
    private static readonly (string Emoji, string Name)[] Catalog =
    {
        ("👍", "赞"), ("❤", "爱心"), ("😂", "笑哭"), ("🎉", "庆祝"),
        ("👏", "鼓掌"), ("🙏", "感谢"), ("✅", "收到"), ("👌", "好的"),
        ("💪", "加油"), ("🤔", "想想"), ("😮", "惊讶"), ("😢", "难过"),
    };

    /// <summary>右键菜单里列出的表情，按这个顺序。</summary>
    public static readonly string[] Picker = Catalog.Select(x => x.Emoji).ToArray();

    /// <summary>表情的中文名；清单外的表情（比如机器人贴的）就显示表情本身。</summary>
    public static string NameOf(string emoji)
    {
        foreach (var (e, name) in Catalog)
            if (MainWindow.EmojiMatches(e, emoji)) return name;
        return emoji ?? "";
    }
}

public partial class MainWindow : Window
{
    /// <summary>同一个表情：忽略 U+FE0F（"❤" 和 "❤️" 算一个）。</summary>
    internal static bool EmojiMatches(string a, string b)
        => string.Equals((a ?? "").Replace("\uFE0F", ""), (b ?? "").Replace("\uFE0F", ""), StringComparison.Ordinal);
}
