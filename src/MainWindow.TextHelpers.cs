/*
 * Turns message content and search queries into display text for the conversation list, search
 * results and message bubbles. PreviewText runs NormalizeAtTags and then Flatten to make a
 * one-line preview, and Trunc shortens text to a set length without splitting a surrogate pair.
 * SplitSearchTerms feeds BuildHitSegs, which marks matching spans in plain text.
 * HighlightBubbleText takes a term array of the same kind and colours those terms inside a
 * rendered bubble. AvatarSignature and GroupAvatarPalette serve avatar caching and default
 * colours, and SetRich lays out text with emoji pictures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using TelveVo.Client.Assets;
using TelveVo.Shared;

namespace TelveVo.Client;

// 列表、搜索、气泡共用的文字小工具：预览文字、关键词切段、截断、@标签归一、emoji 文字、头像签名和色板。
public partial class MainWindow : Window
{
    /// <summary>群头像「颜色 + 文字」可选的 12 个底色（群默认头像也从这里按标题挑）。</summary>
    internal static readonly string[] GroupAvatarPalette =
    {
        "#E57373", "#F06292", "#BA68C8", "#9575CD", "#7986CB", "#64B5F6",
        "#4FC3F7", "#4DB6AC", "#81C784", "#FFB74D", "#FF8A65", "#A1887F",
    };

    /// <summary>一条消息的一行预览：文字消息是正文（@标签换成 @名字、换行压成空格），其它类型给个标记。</summary>
    internal static string PreviewText(MessageDto m)
    {
        // A null message gives an empty preview instead of throwing.
        if (m == null) return "";
        switch (m.Kind)
        {
            // Example: 'hi <at user_id="5">Ann</at>\nok' becomes "hi @Ann ok".
            case MessageKind.Text: return Flatten(NormalizeAtTags(m.Content ?? ""));
            case MessageKind.Image: return "[图片]";
            // TrimEnd drops the trailing space when no file name comes back, leaving just "[文件]".
            case MessageKind.File: return ("[文件] " + (ParseFile(m.Content)?.Name ?? "")).TrimEnd();
            case MessageKind.Card: return ("[卡片] " + Flatten(ParseCard(m.Content)?.Title)).TrimEnd();
            case MessageKind.CardSubmit: return "[已提交]";
            // Other kinds show their raw content on one line; Flatten turns null into "".
            default: return Flatten(m.Content);
        }
    }

    /// <summary>搜索词：按空白（含全角空格）切开，去空、去重（不分大小写）。</summary>
    internal static string[] SplitSearchTerms(string? query)
    {
        // A null separator array splits on every char.IsWhiteSpace character, which includes the
        // full-width space U+3000. Distinct keeps the first spelling of each term, so "Cat cat"
        // gives just "Cat".
        return (query ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// 把文字按搜索词切段：每个词不分大小写、出现几处标几处；挨着的命中合成一段。没有词或没命中就是一整段不标。
    /// </summary>
    internal static List<PreviewSeg> BuildHitSegs(string text, string? query)
    {
        var s = text ?? "";
        var terms = SplitSearchTerms(query);
        // One flag per character, so overlapping or adjacent hits from different terms merge into
        // a single run. Example: "abcab" with query "ab" sets flags 0–1 and 3–4, giving segments
        // "ab" (hit), "c", "ab" (hit).
        var hit = new bool[s.Length];
        foreach (var t in terms)
        {
            // Each search resumes after the previous match, so matches of one term never overlap:
            // "aaa" with the term "aa" marks only characters 0–1.
            for (int i = s.IndexOf(t, StringComparison.OrdinalIgnoreCase); i >= 0; i = s.IndexOf(t, i + t.Length, StringComparison.OrdinalIgnoreCase))
                for (int k = i; k < i + t.Length && k < s.Length; k++) hit[k] = true;
        }
        var segs = new List<PreviewSeg>();
        int start = 0;
        // i runs up to s.Length so that the last run is also flushed.
        for (int i = 1; i <= s.Length; i++)
        {
            // A segment ends where the hit flag changes or the text ends.
            if (i < s.Length && hit[i] == hit[start]) continue;
            segs.Add(new PreviewSeg { Text = s.Substring(start, i - start), IsHit = hit[start] });
            start = i;
        }
        // Empty text makes the loop add nothing, so one unmarked empty segment keeps the list
        // non-empty.
        if (segs.Count == 0) segs.Add(new PreviewSeg { Text = s });
        return segs;
    }

    /// <summary>截到 max 个字，多出来的换成「…」；不把一个 emoji 劈成两半。</summary>
    internal static string Trunc(string? s, int max)
    {
        s ??= "";
        // Example: "ab😀c" with max 3 has s[2] as a high surrogate, so n drops to 2 and the result
        // is "ab…".
        if (s.Length <= max) return s;
        var n = max;
        if (n > 0 && char.IsHighSurrogate(s[n - 1])) n--;
        return s.Substring(0, n) + "…";
    }

    /// <summary>压成一行：换行（连同两边的空白）变成一个空格，首尾去空。</summary>
    internal static string Flatten(string? s)
    {
        // Example: "a  \r\n\r\n  b\n" becomes "a b".
        return Regex.Replace(s ?? "", @"\s*[\r\n]+\s*", " ").Trim();
    }

    /// <summary>&lt;at user_id="..."&gt;名字&lt;/at&gt; 显示成 @名字。</summary>
    internal static string NormalizeAtTags(string s)
    {
        // The lazy (.*?) stops at the first </at>, so two tags on one line stay separate, and
        // Singleline lets a name contain line breaks. TrimStart avoids "@@Ann" when the name
        // already starts with @.
        return Regex.Replace(s ?? "", @"<at\b[^>]*>(.*?)</at>", m => "@" + m.Groups[1].Value.TrimStart('@'),
            RegexOptions.Singleline | RegexOptions.IgnoreCase);
    }

    /// <summary>带 emoji 图的文字：认得的 emoji 画成图，其余照常是字。</summary>
    private static void SetRich(TextBlock tb, string? text)
    {
        // Cleared first so that a repeated call replaces the content instead of appending to it.
        tb.Inlines.Clear();
        foreach (var piece in EmojiPainter.Split(text ?? ""))
        {
            // The font size is passed so the picture matches the text; when no inline comes back,
            // the piece is shown as a plain Run.
            var inline = piece.IsEmoji ? EmojiPainter.Inline(piece.Text, tb.FontSize) : null;
            tb.Inlines.Add(inline ?? new Run(piece.Text));
        }
    }

    /// <summary>头像签名：谁（或哪个会话、哪一格）+ 头像地址 → 一段稳定的短串。换了头像签名就变，缓存文件也跟着换。</summary>
    internal static string AvatarSignature(long id, string? avatar)
    {
        // The result is the id, a dash, and the first ten hex digits of the SHA-1 of the UTF-8
        // avatar string, in lowercase; for example id 42 gives "42-" plus ten digits.
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(Encoding.UTF8.GetBytes(avatar ?? "")));
        return id + "-" + hash.Substring(0, 10).ToLowerInvariant();
    }

    /// <summary>
    /// 搜索跳到的那条气泡：正文里每个关键词标绿加粗、垫一层淡绿底。返回标了几处。
    /// 沿视觉树往下找正文框（RichTextBox），喂别的节点（Run 之类）就什么都不标。
    /// </summary>
    internal int HighlightBubbleText(DependencyObject root, string[] terms)
    {
        // With nothing to look for, the tree is not walked.
        if (root == null || terms == null || terms.Length == 0) return 0;
        bool ink = false;
        // If the theme cannot be read, the light-theme colours are used.
        try { ink = App.Ui.Theme == "ink"; } catch { }
        var fg = new SolidColorBrush((Color)ColorConverter.ConvertFromString(ink ? "#8FE8B4" : "#0B7A45"));
        var wash = new SolidColorBrush((Color)ColorConverter.ConvertFromString(ink ? "#1F4A36" : "#D8F3E3"));
        int marked = 0;
        Walk(root);
        return marked;

        void Walk(DependencyObject d)
        {
            // The walk stops at a RichTextBox and does not descend into its own visuals.
            if (d is RichTextBox rtb)
            {
                marked += Mark(rtb.Document);
                return;
            }
            int n = VisualChildCount(d);
            for (int i = 0; i < n; i++)
                if (VisualChildAt(d, i) is { } child) Walk(child);
        }

        int Mark(FlowDocument doc)
        {
            if (doc == null) return 0;
            // Ranges are collected first and coloured afterwards, so colouring (which splits runs)
            // never disturbs the walk.
            var ranges = new List<TextRange>();
            // Only positions followed by text are examined, and each yields the text up to the end
            // of its run, so a term split across two runs, such as half bold, is not found.
            for (var p = doc.ContentStart; p != null && p.CompareTo(doc.ContentEnd) < 0; p = p.GetNextContextPosition(LogicalDirection.Forward))
            {
                if (p.GetPointerContext(LogicalDirection.Forward) != TextPointerContext.Text) continue;
                var text = p.GetTextInRun(LogicalDirection.Forward);
                foreach (var t in terms)
                {
                    if (string.IsNullOrEmpty(t)) continue;
                    // Offsets inside the run text map to document positions by GetPositionAtOffset
                    // from p.
                    for (int i = text.IndexOf(t, StringComparison.OrdinalIgnoreCase); i >= 0; i = text.IndexOf(t, i + t.Length, StringComparison.OrdinalIgnoreCase))
                        ranges.Add(new TextRange(p.GetPositionAtOffset(i), p.GetPositionAtOffset(i + t.Length)));
                }
            }
            foreach (var r in ranges)
            {
                r.ApplyPropertyValue(TextElement.ForegroundProperty, fg);
                r.ApplyPropertyValue(TextElement.FontWeightProperty, FontWeights.Bold);
                r.ApplyPropertyValue(TextElement.BackgroundProperty, wash);
            }
            // The count is the number of matches, including overlapping matches from different
            // terms.
            return ranges.Count;
        }
    }
}
