/*
 * Builds the full colour set for one of six cases: own, bot or other sender, in a light or dark
 * theme. Background and body text come from App.Ui settings when they parse as colours, otherwise
 * from built-in defaults. Own-sender and bot bubbles mix their borders and quote colours from
 * those two values, and own-sender bubbles also derive name, timestamp and tag colours from body
 * text. Contrast computes the WCAG ratio that the preview self-check uses.
 */
using System;
using System.Windows.Media;

namespace TelveVo.Client.Services;

/// <summary>
/// 气泡颜色表。
/// 默认色：本人绿 #95EC69 / AI 助手 #EAF6FF / 他人白 #FFFFFF（白天）；
/// 暗夜一栏是独立的配色，不是白天那套的反相。
/// 用户在 App.Ui 里设置过的底色/字色优先，没设置或写错就落回默认。
/// For(isMine, isBot, dark)。
/// </summary>
public sealed class BubblePalette
{
    /// <summary>气泡各区域的颜色。</summary>
    public Color Bg, Border, Body, Name, Time, BotTag;          // 底、边、正文、名字、时间、"AI 助手"
    public Color QuoteBg, QuoteFg, QuoteLine;                    // 引用块底、字、竖线
    public Color AtMe, AtOther, Link;                            // 内联 RichText 样式

    /// <summary>isMine：本人发的（绿）；isBot：AI 助手发的（蓝）；其余为他人；dark：深色 theme 用</summary>
    public static BubblePalette For(bool isMine, bool isBot, bool dark)
    {
        var ui = App.Ui;
        // isMine is tested first, so it wins when both flags are true.
        if (isMine)
        {
            var bg   = Pick(dark ? ui.BubbleSelfBgDark : ui.BubbleSelfBg, dark ? "#2E7D46" : "#95EC69");
            var body = Pick(dark ? ui.BubbleSelfTextDark : ui.BubbleSelfText, dark ? "#EAFBF0" : "#1F2D22");
            return new BubblePalette
            {
                Bg = bg, Border = Mix(bg, Colors.Black, dark ? 0.18 : 0.12),
                Body = body, Name = body, Time = WithAlpha(body, 165), BotTag = body,
                QuoteBg = Mix(bg, dark ? Colors.White : Colors.Black, dark ? 0.10 : 0.12),
                QuoteFg = Mix(body, bg, 0.28), QuoteLine = Mix(body, bg, 0.45),
                AtMe = dark ? Hex("#FFD0A6") : Hex("#B23A0F"),
                AtOther = dark ? Hex("#BDE8C9") : Hex("#0B5A3C"), Link = dark ? Hex("#C8F0D6") : Hex("#065F46"),
            };
        }
        if (isBot)
        {
            var bg   = Pick(dark ? ui.BubbleBotBgDark : ui.BubbleBotBg, dark ? "#263B4A" : "#EAF6FF");
            var body = Pick(dark ? ui.BubbleBotTextDark : ui.BubbleBotText, dark ? "#DDEFF7" : "#22303C");
            return new BubblePalette
            {
                Bg = bg, Border = Mix(bg, dark ? Colors.White : Colors.Black, dark ? 0.14 : 0.10),
                Body = body, Name = dark ? Hex("#BFE3F5") : Hex("#1F4E6B"), Time = Hex(dark ? "#8FA9B8" : "#7A8B99"),
                BotTag = Hex(dark ? "#8FD6C2" : "#2F7D5B"),
                QuoteBg = Mix(bg, dark ? Colors.White : Colors.Black, dark ? 0.08 : 0.05),
                QuoteFg = Mix(body, bg, 0.30), QuoteLine = Mix(body, bg, 0.45),
                AtMe = dark ? Hex("#FFC49A") : Hex("#B23A0F"), AtOther = dark ? Hex("#A8D4F0") : Hex("#0B4F8A"),
                Link = dark ? Hex("#A8D4F0") : Hex("#0B4F8A"),
            };
        }

        var oBg   = Pick(dark ? ui.BubbleOtherBgDark : ui.BubbleOtherBg, dark ? "#2A333F" : "#FFFFFF");
        var oBody = Pick(dark ? ui.BubbleOtherTextDark : ui.BubbleOtherText, dark ? "#E4EAF2" : "#22303C");
        return new BubblePalette
        {
            Bg = oBg, Border = Hex(dark ? "#3A4551" : "#E3E6EA"),
            Body = oBody, Name = Hex(dark ? "#C7D2DE" : "#46525F"), Time = Hex("#8B97A5"),
            BotTag = Hex("#2F7D5B"),
            QuoteBg = Mix(oBg, dark ? Colors.White : Colors.Black, dark ? 0.06 : 0.04),
            QuoteFg = Mix(oBody, oBg, 0.35), QuoteLine = Hex(dark ? "#4A5A6A" : "#C9D4DE"),
            AtMe = Hex(dark ? "#FF9A62" : "#D9480F"), AtOther = Hex(dark ? "#7FC0FF" : "#1A73E8"),
            Link = Hex(dark ? "#7FC0FF" : "#1A73E8"),
        };
    }

    // ---------------- 配色解析（null = 没设置过 -> 落回默认） ---------------

    /// <summary>
    /// 用户设置的颜色能解析就用它；null、空或解析不了 -> fallback。
    /// </summary>
    private static Color Pick(string? s, string fallback)
        => TryHex(s) is { } c ? c : Hex(fallback);

    /// <summary>
    /// Trims whitespace and accepts anything ColorConverter parses, including named colours; a
    /// parse exception gives null, which makes Pick use its fallback.
    /// </summary>
    private static Color? TryHex(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        try { return (Color)System.Windows.Media.ColorConverter.ConvertFromString(s.Trim()); } catch { return null; }
    }
    /// <summary>
    /// Throws on invalid input and is called only with the literal colours above.
    /// </summary>
    private static Color Hex(string s) => (Color)System.Windows.Media.ColorConverter.ConvertFromString(s);

    private static Color WithAlpha(Color c, byte a) => Color.FromArgb(a, c.R, c.G, c.B);

    // 线性插值
    private static Color Mix(Color a, Color b, double t)
    {
        // t is clamped to 0..1, where 0 returns a's colour and 1 returns b's. Alpha is always 255,
        // so any transparency in the inputs is dropped.
        t = Math.Clamp(t, 0, 1);
        return Color.FromArgb(255,
            (byte)Math.Round(a.R + (b.R - a.R) * t),
            (byte)Math.Round(a.G + (b.G - a.G) * t),
            (byte)Math.Round(a.B + (b.B - a.B) * t));
    }

    // WCAG 相对对比度
    public static double Contrast(Color fg, Color bg)
    {
        // Linearizes sRGB channels, then weights them into relative luminance. The ratio does not
        // depend on argument order and runs from 1 to 21: black on white gives (1+0.05)/(0+0.05) =
        // 21.
        static double Lin(double v) => v <= 0.03928 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
        double L(Color c) => 0.2126 * Lin(c.R / 255.0) + 0.7152 * Lin(c.G / 255.0) + 0.0722 * Lin(c.B / 255.0);
        var l1 = L(fg); var l2 = L(bg);
        var hi = Math.Max(l1, l2); var lo = Math.Min(l1, l2);
        return (hi + 0.05) / (lo + 0.05);
    }
}
