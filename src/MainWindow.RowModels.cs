/*
 * Holds the row and helper models that the main window's WPF lists and editors bind to or fill.
 * ConvRow carries one conversation's display state, and some of its setters raise PropertyChanged
 * so bound views refresh. SidebarItem wraps an optional ConvRow and relays that row's change
 * events as its own, with defaults when no row is attached. ContactRow serves the contacts page,
 * where several properties are second names for the same fields. The remaining classes are plain
 * holders for favorites, storage buckets, mention choices, form-editor rows, bubble layout data
 * and timing results.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using TelveVo.Shared;
using WinForms = System.Windows.Forms;

namespace TelveVo.Client
{
    public partial class MainWindow : Window
    {
        // ===== 数据行：包括会话/联系人/表单三种卡片 =====
        public sealed partial class ConvRow : INotifyPropertyChanged
        {
            /// <summary>
            /// Auto-properties like this raise no PropertyChanged, so a bound view reads them when
            /// it first binds or when a notification for the same name fires.
            /// </summary>
            public string Title { get; set; } = "";
            private string _avatarText = "";

            public bool ShowRowLine { get; set; } = true;
            public string AvatarSig { get; set; } = "";



            private string _subText = "";

            public List<string> MemberAvatars { get; set; } = new();  // 群成员头像
            public string UnreadText { get; set; } = "";   // 如 "12条未读" / "@未读" / ""
            public string TimeText { get; set; } = "";   // 如 "10:24" / "昨天" / ""
            private List<PreviewSeg> _previewSegs = new();

            public TelveVo.Shared.ConversationDto Raw { get; set; } = new();

            public string AvatarText
            {
                get => _avatarText;
                // The equality check skips redundant notifications. Besides AvatarText, it raises
                // the three font sizes, InitialText and InitialFontSize because they are all
                // computed from this value; without those extra raises the bound sizes and initial
                // would stay stale.
                set
                {
                    if (_avatarText == value) return;
                    _avatarText = value;
                    PropertyChanged?.Invoke(this, new(nameof(AvatarText)));
                    PropertyChanged?.Invoke(this, new(nameof(AvatarFontSize)));
                    PropertyChanged?.Invoke(this, new(nameof(AvatarFontSizeSmall)));
                    PropertyChanged?.Invoke(this, new(nameof(AvatarFontSizeNarrow)));
                    PropertyChanged?.Invoke(this, new(nameof(InitialText)));
                    PropertyChanged?.Invoke(this, new(nameof(InitialFontSize)));
                }
            }
            // 按 emoji 字符数调字号，让两字以上也能看清。
            public double AvatarFontSize => AvatarFontSizeFor(_avatarText, 30, 14);
            public double AvatarFontSizeSmall => AvatarFontSizeFor(_avatarText, 30, 13);
            /// <summary>
            /// The narrow variant passes MsgSideMargin as its first argument instead of the fixed
            /// 30 the other two use.
            /// </summary>
            public double AvatarFontSizeNarrow => AvatarFontSizeFor(_avatarText, MsgSideMargin, 16.8);
            public Brush? AvatarBg { get; set; }
            public Brush? AvatarFg { get; set; }
            /// <summary>
            /// Computed from Title on every read and never notified on its own.
            /// </summary>
            public string InitialFallback => TitleInitial(Title);
            public string? AvatarImage { get; set; }
            public ImageSource? AvatarSource
            {
                get => _avatarSource;
                // There is no equality check here, so assigning the same image still raises both
                // events; HasAvatar is raised because it is derived from the field.
                set
                {
                    _avatarSource = value;
                    PropertyChanged?.Invoke(this, new(nameof(AvatarSource)));
                    PropertyChanged?.Invoke(this, new(nameof(HasAvatar)));
                }
            }
            public bool HasAvatar => _avatarSource != null;
            public bool Narrow
            {
                get => _narrow;
                set
                {
                    if (_narrow == value) return;
                    _narrow = value;
                    PropertyChanged?.Invoke(this, new(nameof(Narrow)));
                }
            }
            /// <summary>
            /// A whitespace-only path counts as no image.
            /// </summary>
            public bool HasAvatarImage => !string.IsNullOrWhiteSpace(AvatarImage);
            public string SubText
            {
                get => _subText;
                set
                {
                    if (_subText == value) return;
                    _subText = value;
                    PropertyChanged?.Invoke(this, new(nameof(SubText)));
                }
            }

            public ImageSource? GroupAvatar
            {
                get => _groupAvatar;
                set
                {
                    // Reference comparison means a different ImageSource instance with identical
                    // content still counts as a change and notifies.
                    if (ReferenceEquals(_groupAvatar, value)) return;
                    _groupAvatar = value;
                    PropertyChanged?.Invoke(this, new(nameof(GroupAvatar)));
                    PropertyChanged?.Invoke(this, new(nameof(HasGroupAvatar)));
                }
            }
            public bool HasGroupAvatar => _groupAvatar != null;
            public bool IsMoreTile { get; set; }



            /// <summary>
            /// 格式化列表时间：
            /// 无效或 2000 年前 → ""；当日 → "HH:mm"；昨天 → "昨天"；七天内 → "星期X"；更早 → "M月d日"。
            /// </summary>
            public static string FormatListTime(DateTime? t)
            {
                // A null value or a year before 2000 gives an empty string, so unset or default
                // timestamps show nothing.
                if (t == null || t.Value.Year < 2000) return "";
                var now = DateTime.Now;
                // Whole local-calendar days between the two dates, with the time of day ignored:
                // 23:59 yesterday against 00:01 today gives 1. A future date gives a negative
                // value and falls through to the month-day form.
                var delta = (now.Date - t.Value.Date).Days;
                if (delta == 0) return t.Value.ToString("HH:mm");
                if (delta == 1) return "昨天";
                // Delta 2 to 6 only. For example, on a Wednesday, a timestamp from Monday gives
                // delta 2 and returns the Monday name, while delta 7 or more returns the form
                // "3月5日".
                if (delta > 1 && delta < 7)
                {
                    var names = new[] { "星期日", "星期一", "星期二", "星期三", "星期四", "星期五", "星期六" };
                    // DayOfWeek numbers Sunday as 0, which matches the array order starting at
                    // Sunday.
                    return names[(int)t.Value.DayOfWeek];
                }
                return $"{t.Value.Month}月{t.Value.Day}日";
            }

            public bool HasUnread { get; set; }
            public bool IsPinned { get; set; }
            public bool IsMuted { get; set; }

            public bool IsActive
            {
                get => _isActive;
                set { if (_isActive == value) return; _isActive = value; PropertyChanged?.Invoke(this, new(nameof(IsActive))); }
            }

            public event PropertyChangedEventHandler? PropertyChanged;

            public string MuteMark => IsMuted ? "🔕" : "";
            public string PinMark => IsPinned ? "📌" : "";
            public string InitialText
            {
                get
                {
                    // An empty avatar text or the "💬" placeholder both fall back to the title's
                    // initial.
                    if (string.IsNullOrWhiteSpace(AvatarText) || AvatarText == "💬") return TitleInitial(Title);
                    return AvatarText;
                }
            }
            public double InitialFontSize => AvatarFontSizeFor(InitialText, 46, 17);

            // 会话列表瓷砖需要一个“总是有颜色”的背景：AvatarBg 有效时用它，否则按 Id 取一档配色。
            public Brush TileBrush
            {
                get
                {
                    // Only a solid brush with a non-zero alpha is reused; a transparent or
                    // non-solid AvatarBg falls through to the Id-based palette colour.
                    if (AvatarBg is SolidColorBrush brush && brush.Color.A > 0)
                        return brush;
                    try
                    {
                        // Each read builds a new brush. If the palette string fails to convert,
                        // the catch returns SteelBlue so the tile still gets a colour.
                        return new SolidColorBrush((Color)ColorConverter.ConvertFromString(CircleBrush));
                    }
                    catch
                    {
                        return Brushes.SteelBlue;
                    }
                }
            }

            public string CircleBrush
            {
                get
                {
                    string[] brushes = { "#4E7A9B", "#7A6BA8", "#3F8F73", "#B07A3F", "#9B5B72",
                                         "#5B7FA6", "#6E8B3D", "#A05C5C", "#457B9D", "#8A6FA8" };
                    // The absolute Id modulo the ten entries picks a fixed colour per
                    // conversation. For example, Id -23 gives 23 % 10 = 3, which is "#B07A3F".
                    int idx = (int)(Math.Abs(Id) % brushes.Length);
                    return brushes[idx];
                }
            }

            public List<PreviewSeg> TitleSegs
            {
                // Until a list is assigned, each read builds fresh segments from Title with null
                // as the second argument; nothing is cached.
                get => _titleSegs ?? MainWindow.BuildHitSegs(Title, null);
                set => _titleSegs = value;
            }

            public List<PreviewSeg> PreviewSegs
            {
                get => _previewSegs;
                set
                {
                    // Assigning a new list always notifies. Adding to or removing from the current
                    // list in place raises nothing.
                    _previewSegs = value;
                    PropertyChanged?.Invoke(this, new(nameof(PreviewSegs)));
                }
            }
            public string? GroupTag { get; set; }
        }

        // ===== SidebarItem：侧边栏项目 =====
        public sealed class SidebarItem : INotifyPropertyChanged
        {
            private ConvRow? _conv;
            /// <summary>
            /// The old row's handler is detached before the new one is attached, so the item relays
            /// events only from its current row. Swapping Conv raises no change event on the item
            /// itself.
            /// </summary>
            public ConvRow? Conv { get => _conv; set { if (ReferenceEquals(_conv, value)) return; if (_conv != null) _conv.PropertyChanged -= OnConvPropertyChanged; _conv = value; if (_conv != null) _conv.PropertyChanged += OnConvPropertyChanged; } }

            private void OnConvPropertyChanged(object? sender, PropertyChangedEventArgs e)
            {
                // The same event args are re-raised with this item as sender. This works because
                // the pass-through properties below use the same names as ConvRow's, so a binding
                // on the item refreshes.
                PropertyChanged?.Invoke(this, e);
                // Conv.GroupAvatar 是透传：内层变了，SidebarItem 也得通知 HasGroupAvatar。
                if (e.PropertyName == nameof(ConvRow.GroupAvatar))
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasGroupAvatar)));
            }
            public ConversationDto? SearchConv { get; set; }
            public MessageDto? SearchMessage { get; set; }

            /// <summary>
            /// The Is* and Show* flags compare these exact lowercase strings, so any other value
            /// turns all of them false.
            /// </summary>
            public string Kind { get; set; } = "conv";  // "conv", "searchhit", "folded", "header", "pinGrid"

            public bool IsSearchHit => Kind == "searchhit";
            public bool IsFoldedEntry => Kind == "folded";
            public bool HasFoldedBadge { get; set; }
            public bool IsHeader => Kind == "header";
            /// <summary>
            /// Each pass-through below returns a neutral default (false, "", 0, null or an empty
            /// list) when no Conv is attached.
            /// </summary>
            public bool ShowRowLine => Conv?.ShowRowLine ?? false;
            public bool Narrow => Conv?.Narrow ?? false;
            public bool ShowPinGrid => Kind == "pinGrid";
            private bool _narrowHidden;
            public bool NarrowHidden
            {
                get => _narrowHidden;
                set { if (_narrowHidden == value) return; _narrowHidden = value; PropertyChanged?.Invoke(this, new(nameof(NarrowHidden))); }
            }
            public long Id => Conv?.Id ?? 0;
            public string Title => Conv?.Title ?? "";
            /// <summary>
            /// With no Conv, segments are built from the empty Title.
            /// </summary>
            public List<PreviewSeg> TitleSegs => Conv?.TitleSegs ?? MainWindow.BuildHitSegs(Title, null);
            public string AvatarText => Conv?.AvatarText ?? "";
            public Brush? AvatarBg => Conv?.AvatarBg;
            public Brush? AvatarFg => Conv?.AvatarFg;
            public string? AvatarImage => Conv?.AvatarImage;
            public ImageSource? AvatarSource => Conv?.AvatarSource;
            public bool HasAvatar => Conv?.HasAvatar ?? false;
            public bool HasAvatarImage => Conv?.HasAvatarImage ?? false;
            public string SubText => Conv?.SubText ?? "";
            /// <summary>
            /// A new empty list is created on every read while Conv is null.
            /// </summary>
            public List<PreviewSeg> PreviewSegs => Conv?.PreviewSegs ?? new();
            public string UnreadText => Conv?.UnreadText ?? "";
            public string TimeText => Conv?.TimeText ?? "";
            public List<string> MemberAvatars => Conv?.MemberAvatars ?? new();
            public ImageSource? GroupAvatar => Conv?.GroupAvatar;
            public bool HasGroupAvatar => Conv?.HasGroupAvatar ?? false;
            public bool HasUnread => Conv?.HasUnread ?? false;
            public bool IsPinned => Conv?.IsPinned ?? false;
            public bool IsMuted => Conv?.IsMuted ?? false;
            public string MuteMark => Conv?.MuteMark ?? "";
            public string PinMark => Conv?.PinMark ?? "";
            public string SearchTitle { get; set; } = "";
            public string SearchSnippet { get; set; } = "";
            public string SearchCountText { get; set; } = "";
            public List<PreviewSeg> SearchTitleSegs { get; set; } = new();
            public List<PreviewSeg> SearchSnippetSegs { get; set; } = new();
            public string FoldedText { get; set; } = "";
            public string FoldedBadge { get; set; } = "";
            public string HeaderText { get; set; } = "";
            public string HeaderCount { get; set; } = "";
            public List<ConvRow> Tiles { get; set; } = new();
            public event PropertyChangedEventHandler? PropertyChanged;
        }

        // ===== ContactRow：联系人/部门卡片 =====
        public sealed class ContactRow : INotifyPropertyChanged
        {
            /// <summary>
            /// Only AvatarSource raises PropertyChanged in this class; the other properties are
            /// read when the row is bound.
            /// </summary>
            public UserDto? User { get; set; }  // 有 User 字段说明是成员行
            public string Kind { get; set; } = "person";  // "header": 部门分组头
            public string HeaderText { get; set; } = "";
            public string Title { get; set; } = "";
            public string SubText { get; set; } = "";
            public string AvatarText { get; set; } = "";

            public string AvatarSig { get; set; } = "";
            private ImageSource? _avatarSource;
            public ImageSource? AvatarSource
            {
                get => _avatarSource;
                set
                {
                    // Like ConvRow.AvatarSource, this setter always notifies, even when the value
                    // is unchanged, and it raises HasAvatar along with it.
                    _avatarSource = value;
                    PropertyChanged?.Invoke(this, new(nameof(AvatarSource)));
                    PropertyChanged?.Invoke(this, new(nameof(HasAvatar)));
                }
            }
            public bool HasAvatar => _avatarSource != null;
            public string GroupKey { get; set; } = "";  // 用于折叠/展开的键
            public string ExpandMark { get; set; } = "";  // "▾" 或 "▸"
            public bool IsHeader => Kind == "header";
            // 通讯录页的叫法：名字、首字、组头、组名、折叠箭头就是上面那几个字段
            public string DisplayName { get => Title; set => Title = value; }
            public string ContactInitial { get => AvatarText; set => AvatarText = value; }
            /// <summary>
            /// Setting false writes "person" whatever Kind held before, and setting true writes
            /// "header".
            /// </summary>
            public bool IsGroupHeader { get => IsHeader; set => Kind = value ? "header" : "person"; }
            public string GroupTitle { get => HeaderText; set => HeaderText = value; }
            /// <summary>
            /// Reads and writes ExpandMark, so the arrow and ExpandMark stay one value under two
            /// names.
            /// </summary>
            public string GroupArrow { get => ExpandMark; set => ExpandMark = value; }
            public string PinyinIndex { get; set; } = "";   // 拼音首字母，如 "zs"
            public string JobNo { get; set; } = "";   // "工号 00000012"
            public string PillText { get; set; } = "";   // "● 在线" / "● 离线"
            public string PillColorKey { get; set; } = "";   // 药丸字色的资源名
            public event PropertyChangedEventHandler? PropertyChanged;
        }

        // ===== 收藏夹数据项 =====
        public sealed class FavoriteItem
        {
            public long MessageId { get; set; }
            public long ConversationId { get; set; }
            public string ConvTitle { get; set; } = "";
            public int Kind { get; set; }
            public string Sender { get; set; } = "";
            public string Preview { get; set; } = "";
            public DateTime SavedAt { get; set; }
        }

        // ===== 设置：存储空间 =====
        private sealed class StorageBucket
        {
            public string Name = "";   // 显示名
            public string Detail = "";   // 子目录用途说明
            public string Dir = "";   // 绝对路径（打开目录用）
            public bool Clearable;
            public long Bytes;
            public int Files;
            public bool IsDownloads;   // 是否为下载落点的子目录
            public string Consequence = "";   // 清空后果说明
        }

        // ===== @ 选择器项目 =====
        private sealed class MentionRow
        {
            public int Id;      // 0 = @全体成员
            public string Label = "";
            public string Token = "";
            public override string ToString() => Label;   // 显示 Label
        }

        // ===== 连接状态 UI 投影 =====
        // 顶栏文字 / 断线横幅两处都从同一份投影读。
        internal readonly record struct ConnUiProbe(string StatusText, string BannerText, bool BannerVisible, string DotColor, string RetryText);

        // ===== 表单编辑器：字段行 =====
        private sealed class FormEditorField
        {
            public TextBlock? OptionHint;
            public int Seq;
            /// <summary>
            /// Each instance creates its WPF controls when it is constructed, and WPF controls
            /// belong to the thread that creates them, so build these on the UI thread.
            /// </summary>
            public TextBox Key = new();
            public TextBox Label = new();
            public ComboBox Type = new();
            public TextBox Options = new();
            public CheckBox Required = new();
            public Grid Row = new();
            public StackPanel Box = new();
        }

        // ===== 表单编辑器：文本行 =====
        private sealed class FormEditorLine
        {
            public int Seq;
            /// <summary>
            /// Like the field row, this creates its controls at construction, so it must be built
            /// on the UI thread.
            /// </summary>
            public TextBox Input = new();
            public Grid Row = new();
            public StackPanel Box = new();
        }

        // ===== 气泡布局信息 =====
        private sealed class BubbleLayoutMeta
        {
            public bool Wide;
            public StackPanel? Body;
            public List<(RichTextBox, double)> Texts = new();
            public List<FrameworkElement> Cards = new();
        }

        // ===== 气泡测量结果 =====
        internal sealed class BubbleMeasureResult
        {
            public long BuildMs;
            public long LayoutMs;
            public int Nodes;
            /// <summary>
            /// Computed on every read from the two stored durations, so setting either part updates
            /// the total.
            /// </summary>
            public long TotalMs => BuildMs + LayoutMs;
        }
    }
}
