/*
 * Builds the contents of the in-chat search list (loading, empty and failed placeholders, a paging
 * footer, date headers and result rows with keyword highlighting), plus two diagnostic helpers.
 * Each placeholder method clears LstChatSearchResults and adds one non-clickable item, so calling
 * any of them replaces whatever the list showed before. Result rows keep their MessageDto in Tag,
 * while the footer and date headers are returned for the caller to insert. ProbePinTile lays the
 * window out at a given size, hit-tests the centre of the first pin tile and returns a text
 * report. PrepareListLiveAsync fetches conversations, logs counts to stderr and renders them.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Win32;
using TelveVo.Shared;
using WinForms = System.Windows.Forms;

namespace TelveVo.Client;

public partial class MainWindow : Window
{
    // ==== 聊天内搜索:加载 / 空 / 失败 状态 ===============================
    private void ShowSearchLoadingState()
    {
        // Clearing first makes this loading placeholder replace any earlier results or state,
        // leaving it as the list's only item.
        LstChatSearchResults.Items.Clear();
        var panel = new StackPanel { Margin = new Thickness(6, 12, 6, 14) };
        panel.Children.Add(new TextBlock
        {
            Text = "正在搜索…",
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#8A9099"))
        });
        panel.Children.Add(new ProgressBar
        {
            IsIndeterminate = true,
            Height = 3,
            Margin = new Thickness(40, 10, 40, 0),
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4FC08D")),
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EFF1F3")),
            BorderThickness = new Thickness(0)
        });
        // Three rounded grey bars below the progress bar act as skeleton lines; the count is fixed
        // and not tied to any expected number of results.
        for (int i = 0; i < 3; i++)
        {
            panel.Children.Add(new Border
            {
                Height = 10,
                CornerRadius = new CornerRadius(5),
                Margin = new Thickness(40, 12, 40, 0),
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F2F3F5"))
            });
        }
        // IsHitTestVisible false stops the mouse from selecting or clicking the placeholder the
        // way it can a result row.
        LstChatSearchResults.Items.Add(new ListBoxItem
        {
            Content = panel,
            IsHitTestVisible = false,
            Background = Brushes.Transparent,
            Padding = new Thickness(0)
        });
    }

    private void ShowSearchEmptyState()
    {
        LstChatSearchResults.Items.Clear();
        var panel = new StackPanel
        {
            Margin = new Thickness(0, 34, 0, 34),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        panel.Children.Add(new TextBlock
        {
            Text = "\uE721",
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 26,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#C2C7CE"))
        });
        // The main message comes from ChatSearchEmptyText for the current _chatSearchTab, so the
        // wording changes with the active tab.
        panel.Children.Add(new TextBlock
        {
            Text = ChatSearchEmptyText(_chatSearchTab),
            FontSize = 13,
            Margin = new Thickness(0, 10, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 460,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4E5969"))
        });
        // TabNeedsDefaultRange picks the hint for the same tab: one suggests another time range or
        // keyword, the other another keyword or a wider time range.
        panel.Children.Add(new TextBlock
        {
            Text = TabNeedsDefaultRange(_chatSearchTab) ? "换个时间范围或关键词再试" : "换个关键词，或者把时间范围放宽一点",
            FontSize = 11.5,
            Margin = new Thickness(0, 6, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#8A9099"))
        });
        LstChatSearchResults.Items.Add(new ListBoxItem
        {
            Content = panel,
            IsHitTestVisible = false,
            Background = Brushes.Transparent,
            Padding = new Thickness(0)
        });
    }

    private void ShowSearchFailedState(string why)
    {
        LstChatSearchResults.Items.Clear();
        var panel = new StackPanel
        {
            Margin = new Thickness(0, 30, 0, 30),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // The reason passed in is shown verbatim after a fixed prefix; a null reason concatenates
        // as an empty string.
        panel.Children.Add(new TextBlock
        {
            Text = "搜索没成功：" + why,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 420,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#C0504D"))
        });
        // A second, quieter line suggests retrying later and says chatting is unaffected.
        panel.Children.Add(new TextBlock
        {
            Text = "等下再试一次；不影响你聊天",
            FontSize = 11.5,
            Margin = new Thickness(0, 6, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#8A9099"))
        });
        LstChatSearchResults.Items.Add(new ListBoxItem
        {
            Content = panel,
            IsHitTestVisible = false,
            Background = Brushes.Transparent,
            Padding = new Thickness(0)
        });
    }

    /// <summary>
    /// Nothing is added to the list here; each call returns a fresh, non-clickable item, and the
    /// caller places it and removes it later.
    /// </summary>
    private static ListBoxItem BuildSearchPagingFooter()
    {
        return new ListBoxItem
        {
            Content = new TextBlock
            {
                Text = "正在加载更早的…",
                FontSize = 11.5,
                Margin = new Thickness(0, 10, 0, 10),
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#A0A6AE"))
            },
            IsHitTestVisible = false,
            Background = Brushes.Transparent,
            Padding = new Thickness(0)
        };
    }

    private static ListBoxItem BuildSearchDateHeader(DateTime d)
    {
        // Only the calendar date is compared with the local DateTime.Today: today and yesterday
        // get words, anything else gets month and day with no year, e.g. March 7 becomes 3月7日
        // whatever its year.
        string label = d.Date == DateTime.Today ? "今天"
                     : d.Date == DateTime.Today.AddDays(-1) ? "昨天"
                     : d.ToString("M月d日");
        return new ListBoxItem
        {
            Content = new TextBlock
            {
                Text = label,
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#8A9099")),
                Margin = new Thickness(4, 10, 0, 2)
            },
            IsHitTestVisible = false,
            Background = Brushes.Transparent,
            Padding = new Thickness(0)
        };
    }

    // ==== 搜索结果行 ====================================================
    private static string SearchRowText(MessageDto m)
    {
        // Text messages have their at-tags normalized and are then flattened; other kinds use
        // PreviewText. A null Content is treated as empty.
        string text = m.Kind == MessageKind.Text
            ? Flatten(NormalizeAtTags(m.Content ?? ""))
            : PreviewText(m);
        // Removing every "**" keeps bold markers out of the row and stops them from splitting a
        // keyword match, e.g. "**hello**" becomes "hello".
        return text.Replace("**", "");
    }

    private ListBoxItem BuildSearchResultRow(MessageDto m, string keyword)
    {
        var grid = new Grid { Margin = new Thickness(2, 7, 10, 7) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // NameColor(SenderName) sets the background, so a sender's avatar colour repeats across
        // rows. It shows the first UTF-16 char of the name, or "?" when the name is null or empty.
        var avatar = new Border
        {
            Width = MsgAvatarCol,
            Height = MsgAvatarCol,
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(NameColor(m.SenderName))),
            Margin = new Thickness(0, 0, 10, 0),
            Child = new TextBlock
            {
                Text = string.IsNullOrEmpty(m.SenderName) ? "?" : m.SenderName.Substring(0, 1),
                FontSize = 14,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        grid.Children.Add(avatar);

        var body = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        body.Children.Add(new TextBlock
        {
            Text = m.SenderName,
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1F2329")),
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        var content = new TextBlock
        {
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 3, 0, 0)
        };
        // Trunc cuts the text at 120 before highlighting, so only what survives the cut can be
        // highlighted, and a keyword split by the cut is not matched.
        AddHighlightedRuns(content, Trunc(SearchRowText(m), 120), keyword);
        body.Children.Add(content);
        body.Children.Add(new TextBlock
        {
            Text = m.CreatedAt.ToString("MM-dd HH:mm"),
            FontSize = 10.5,
            Margin = new Thickness(0, 3, 0, 0),
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#A0A6AE"))
        });
        Grid.SetColumn(body, 1);
        grid.Children.Add(body);

        // Tag carries the MessageDto so a handler can tell which message a row stands for; unlike
        // the placeholders, this row stays hit-testable.
        return new ListBoxItem
        {
            Content = grid,
            Tag = m,
            Padding = new Thickness(4, 0, 4, 0),
            Background = Brushes.Transparent
        };
    }

    // 关键词高亮:不区分大小写,命中部分加粗上色
    private static void AddHighlightedRuns(TextBlock tb, string content, string keyword)
    {
        // Both brushes are created on every call; hit runs also get bold weight, so the difference
        // is more than colour.
        var normal = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#646A73"));
        var hit = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2FA37C"));

        // With no keyword, or no content, the text goes in as one plain run; empty content yields
        // an empty run.
        if (string.IsNullOrEmpty(keyword) || string.IsNullOrEmpty(content))
        {
            tb.Inlines.Add(new Run(content) { Foreground = normal });
            return;
        }

        int pos = 0;
        while (pos < content.Length)
        {
            // The search is ordinal and ignores case, and hit runs take their text from content,
            // so the original casing shows. E.g. "Hello hello" with "HELLO": idx 0 gives bold
            // "Hello", pos 5; idx 6 gives plain " " then bold "hello", pos 11 ends the loop with
            // no trailing run.
            int idx = content.IndexOf(keyword, pos, StringComparison.OrdinalIgnoreCase);
            if (idx < 0)
            {
                tb.Inlines.Add(new Run(content.Substring(pos)) { Foreground = normal });
                return;
            }
            if (idx > pos)
                tb.Inlines.Add(new Run(content.Substring(pos, idx - pos)) { Foreground = normal });
            tb.Inlines.Add(new Run(content.Substring(idx, keyword.Length))
            {
                Foreground = hit,
                FontWeight = FontWeights.Bold
            });
            // Skipping past the whole match means overlapping matches are not highlighted
            // separately: "aaa" with "aa" gives bold "aa" then plain "a". The keyword is non-empty
            // here, so pos always advances.
            pos = idx + keyword.Length;
        }
    }

    /// <summary>
    /// Both panels become visible before the await, so the member area shows while
    /// FillChatSearchMembersAsync loads the members of convId.
    /// </summary>
    internal async Task PrepareSelectMemberLiveAsync(long convId)
    {
        PnlChatSearch.Visibility = Visibility.Visible;
        PnlSearchMembers.Visibility = Visibility.Visible;
        await FillChatSearchMembersAsync(convId);
    }

    // ==== 诊断:置顶磁贴命中测试 ========================================
    internal string ProbePinTile(double width, double height)
    {
        // Every exception becomes a "probe-failed" string with its type and message, so callers
        // always get text back.
        try
        {
            if (Content is not FrameworkElement root)
                return "no-root";

            // Measure, Arrange and UpdateLayout at the requested size make ActualWidth and
            // positions reflect width × height rather than the window's current size.
            root.Measure(new Size(width, height));
            root.Arrange(new Rect(0, 0, width, height));
            root.UpdateLayout();

            // The depth-first search takes the first Grid bound to a ConvRow that is not the
            // "more" tile; the width check skips grids no wider than 10 px.
            var tile = FindVisual<Grid>(root, g =>
                g.DataContext is ConvRow r && !r.IsMoreTile && g.ActualWidth > 10);
            if (tile == null)
                return "pin-tile-not-found";

            // The tile centre is mapped into root coordinates; the hit test yields the topmost
            // visual there, or null.
            Point center = tile.TranslatePoint(new Point(tile.ActualWidth / 2, tile.ActualHeight / 2), root);
            DependencyObject? hit = VisualTreeHelper.HitTest(root, center)?.VisualHit;

            var chain = new List<string>();
            int depth = 0;
            // The depth++ test records at most 12 ancestors from the hit, each as type name plus
            // "#Name", and the walk stops early at root.
            for (DependencyObject? cur = hit; cur != null && depth++ < 12; cur = ParentOf(cur))
            {
                string? name = (cur as FrameworkElement)?.Name;
                chain.Add(cur.GetType().Name + (!string.IsNullOrEmpty(name) ? "#" + name : ""));
                if (ReferenceEquals(cur, root))
                    break;
            }

            // This is true when the hit visual is the tile itself or sits anywhere inside it.
            bool insideTile = hit != null && IsVisualDescendantOf(hit, tile);

            ConvRow? row = null;
            int steps = 0;
            // A separate climb of up to 20 ancestors finds the nearest element whose DataContext
            // is a ConvRow, which may not be the tile found above.
            for (DependencyObject? cur = hit; cur != null && steps++ < 20; cur = ParentOf(cur))
            {
                if (cur is FrameworkElement fe && fe.DataContext is ConvRow r)
                {
                    row = r;
                    break;
                }
            }

            // The report is tile size, centre, hit type, insideTile, the bound row's Id with
            // "(more)" for a more tile, and the chain joined from hit upward.
            return $"tile={tile.ActualWidth:F0}x{tile.ActualHeight:F0} center=({center.X:F0},{center.Y:F0}) "
                 + $"hit={hit?.GetType().Name ?? "null"} insideTile={insideTile} "
                 + $"convRow={(row == null ? "none" : row.Id.ToString() + (row.IsMoreTile ? "(more)" : ""))} "
                 + "chain=" + string.Join(" < ", chain);
        }
        catch (Exception ex)
        {
            return "probe-failed: " + ex.GetType().Name + " " + ex.Message;
        }
    }

    /// <summary>
    /// The search is pre-order: each child is tested before its subtree, root itself is never
    /// tested, and it returns null when nothing matches.
    /// </summary>
    private static T? FindVisual<T>(DependencyObject root, Func<T, bool> pred) where T : DependencyObject
    {
        int count = VisualChildCount(root);
        for (int i = 0; i < count; i++)
        {
            DependencyObject child = VisualChildAt(root, i);
            if (child is T match && pred(match))
                return match;
            var deeper = FindVisual(child, pred);
            if (deeper != null)
                return deeper;
        }
        return default;
    }

    /// <summary>
    /// The walk goes up until parents run out, with no depth cap, and returns true when child and
    /// ancestor are the same object.
    /// </summary>
    private static bool IsVisualDescendantOf(DependencyObject child, DependencyObject ancestor)
    {
        for (DependencyObject? cur = child; cur != null; cur = ParentOf(cur))
        {
            if (ReferenceEquals(cur, ancestor))
                return true;
        }
        return false;
    }

    // ==== 诊断:会话列表实时加载 ========================================
    internal async Task PrepareListLiveAsync()
    {
        try
        {
            // Both lists are bound to the window's row collections before the fetch begins.
            LstConv.ItemsSource = _rows;
            PinTiles.ItemsSource = _pinTileRows;
            var resp = await App.Api.GetConversationsAsync();
            if (resp.Data != null)
            {
                // This counts conversations that have at least one member avatar; firstCount logs
                // -1 when there is no first conversation or its MemberAvatars is null.
                int withAvatars = resp.Data.Count(c => c.MemberAvatars != null && c.MemberAvatars.Count > 0);
                var first = resp.Data.FirstOrDefault();
                // The log line is written whenever Data is non-null, even if Success is false.
                Console.Error.WriteLine(
                    $"[list-live] success={resp.Success} convs={resp.Data.Count} withMemberAvatars={withAvatars} " +
                    $"first='{first?.Title}' firstCount={first?.MemberAvatars?.Count ?? -1}");
                // Rows are rendered only when the call reported success.
                if (resp.Success)
                    RenderConvRows(resp.Data);
            }
        }
        catch (Exception ex)
        {
            // Failures are only logged to stderr; the lists keep whatever they already held.
            Console.Error.WriteLine("list-live: " + ex.GetType().Name + " " + ex.Message);
        }
    }
}
