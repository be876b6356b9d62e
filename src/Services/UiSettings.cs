/*
 * Holds the client's interface preferences and persists them as indented JSON in ui.json under
 * AppPaths.Dir. Load returns a fresh default instance when the file is missing, holds JSON null or
 * cannot be read, so callers never get null. Property initializers supply defaults for any field
 * the JSON omits. Save first trims CardFoldOverrides with PruneCardFoldOverrides, then writes the
 * whole object, and any error in either step is swallowed. The static Themes list is the single
 * source of colours: Current resolves the Theme key against it, and Theme reads it too.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Collections.Generic;
using System.Linq;

namespace TelveVo.Client.Services;

/// <summary>界面偏好：侧边栏收起状态（对齐 Win 端 sidebar_collapsed）</summary>
public sealed partial class UiSettings
{
    /// <summary>主题 key（sunny/mint/sky/peach/paper/ink）</summary>
    public string Theme { get; set; } = "sunny";
    public bool SidebarCollapsed { get; set; }
    public bool SidebarNarrow { get; set; }

    /// <summary>聊天气泡配色（浅色主题）</summary>
    public string BubbleSelfBg { get; set; }
    public string BubbleSelfText { get; set; }
    public string BubbleOtherBg { get; set; }
    public string BubbleOtherText { get; set; }
    public string BubbleBotBg { get; set; }
    public string BubbleBotText { get; set; }
    /// <summary>聊天气泡配色（深色主题）</summary>
    public string BubbleSelfBgDark { get; set; }
    public string BubbleSelfTextDark { get; set; }
    public string BubbleOtherBgDark { get; set; }
    public string BubbleOtherTextDark { get; set; }
    public string BubbleBotBgDark { get; set; }
    public string BubbleBotTextDark { get; set; }

    /// <summary>快捷栏是否收收窄（仅图标）</summary>
    public bool QuickCollapsed { get; set; } = true;
    /// <summary>关闭时最小化到托盘</summary>
    public bool CloseToTray { get; set; } = true;
    /// <summary>回车发送（Shift+回车换行）</summary>
    public bool EnterToSend { get; set; } = true;
    /// <summary>关闭到托盘时弹一次提示该气泡</summary>
    public bool ShowTrayTip { get; set; } = true;

    // ===== 通知设置 =====

    /// <summary>新消息提示方式：0=关闭 / 1=仅图标闪烁 / 2=弹气泡横幅 / 3=图标+横幅提示音播提示音</summary>
    public int NotifyMode { get; set; } = 1;
    /// <summary>会话列表栏宽度（拖拽调整；收起时为头像栏宽度）</summary>
    public double SidebarWidth { get; set; } = 256;

    /// <summary>新消息提示音（开关 + 音色）</summary>
    public bool   NotifySoundEnabled { get; set; } = true;
    public string NotifySoundKey     { get; set; } = "ding";

    /// <summary>窄版侧栏宽度（"收窄/宽"切换按钮：宽256↔此值）</summary>
    public double SidebarNarrowWidth { get; set; } = 110;
    /// <summary>已收纳（收起）的会话 Id 集合</summary>
    public List<long> FoldedConvIds { get; set; } = new();

    /// <summary>通讯录分组收纳状态（折叠的分组名；置顶/蓝标/年级可折叠，默认都展开）</summary>
    public List<string> CollapsedContactGroups { get; set; } = new();

    /// <summary>是否自动登录（启动时用已保存凭据直接进主界面，跳过登录页）</summary>
    public bool AutoLogin { get; set; } = true;

    /// <summary>上次主窗口大小/最大化状态（重启还原；SizeToContent 保持自适应显示）</summary>
    public double WindowW { get; set; } = 1180;
    public double WindowH { get; set; } = 780;

    // === 聊天输入区(气泡对话框上方)高度，光标拖拽可调 ===
    // 默认 66px(一次能看到 3 行输入)。每次拖拉都会保存，下次启动按此高度渲染。
    public double InputBoxHeight { get; set; } = 66;

    /// <summary>我已经添加群/人,不想在「快捷群聊/私聊邀请」里再看到的 id(快捷面板里"移出"加进来)。</summary>
    public List<long> HiddenQuickIds { get; set; } = new();

    /// <summary>折叠状态 overrides: convId -> (cardKey -> expanded)。
    /// 即「最近一次手动折叠过/展开过」的卡片;没手动操作过的卡片,按时间分发
    /// (CardCategory.ComputeFoldMap):旧轮次(非最新一轮)自动折叠,新轮次默认展开。</summary>
    public Dictionary<string, Dictionary<long, bool>> CardFoldOverrides { get; set; } = new();

    /// <summary>切会话时调用:裁掉老会话的折叠记忆,纯助手任务多年后记忆不会无限涨。
    /// 上限:按「会话内最大卡片 id(id 越大越新)」保留最近 N 个会话,
    /// 同时每个会话内最多保留最近 N 个卡片的折叠状态(超出的按 id 升序剪掉)。</summary>
    public void PruneCardFoldOverrides(int maxConvs = 50, int maxIdsPerConv = 200)
    {
        // Any exception stops pruning silently and leaves the dictionary as far as it got.
        try
        {
            if (CardFoldOverrides.Count > maxConvs)
            {
                // Conversations are ranked by their largest card id, and an empty map counts as 0
                // so it sorts last. Example with maxConvs 2: A{5,9}, B{}, C{3} score 9, 0 and 3,
                // so A and C are kept and B is removed.
                var keep = CardFoldOverrides.OrderByDescending(kv => kv.Value.Count == 0 ? 0L : kv.Value.Keys.Max())
                    .Take(maxConvs).Select(kv => kv.Key).ToHashSet();
                // Keys are copied with ToList first, so removal does not happen while the live key
                // collection is being enumerated.
                foreach (var k in CardFoldOverrides.Keys.Where(k => !keep.Contains(k)).ToList()) CardFoldOverrides.Remove(k);
            }
            // This second pass runs on the survivors of the first, so a conversation kept above
            // can still lose its oldest entries here.
            foreach (var k in CardFoldOverrides.Keys.ToList())
            {
                var d = CardFoldOverrides[k];
                if (d.Count <= maxIdsPerConv) continue;
                // Higher ids are newer, so the largest are kept. Example with maxIdsPerConv 200
                // and ids 1–250: ids 51–250 stay and 1–50 are dropped. A map of exactly 200 is
                // skipped by the check above.
                var keepIds = d.Keys.OrderByDescending(x => x).Take(maxIdsPerConv).ToHashSet();
                // The map is rebuilt and reassigned rather than edited in place, and each
                // surviving id keeps its expanded flag.
                CardFoldOverrides[k] = d.Where(kv => keepIds.Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);
            }
        }
        catch { }
    }

    /// <summary>
    /// Dir and CfgFile resolve through AppPaths on every access.
    /// </summary>
    private static string Dir => AppPaths.Dir;
    private static string CfgFile => AppPaths.File("ui.json");

    /// <summary>读取 ui.json；不存在或解析失败时返回默认设置。</summary>
    public static UiSettings Load()
    {
        // Every failure, including an unreadable file or malformed JSON, yields defaults. A broken
        // ui.json therefore resets all preferences instead of throwing.
        try
        {
            if (!File.Exists(CfgFile)) return new UiSettings();
            // Deserialize returns null for a file holding the JSON literal null, hence the second
            // fallback.
            return JsonSerializer.Deserialize<UiSettings>(File.ReadAllText(CfgFile)) ?? new UiSettings();
        }
        catch { return new UiSettings(); }
    }

    /// <summary>保存到 ui.json（保存前先裁剪折叠记忆）。</summary>
    public void Save()
    {
        try
        {
            // Pruning runs before every write with the same limits as the parameter defaults, so
            // the file stays bounded to 50 conversations of at most 200 cards each.
            PruneCardFoldOverrides(50, 200);
            // Creates the settings folder on first save and does nothing if it already exists.
            Directory.CreateDirectory(Dir);
            // Errors from writing are swallowed, so a failed save reports nothing to the caller.
            File.WriteAllText(CfgFile, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    /// <summary>当前主题定义（找不到时取第一套）</summary>
    public ThemeDef Current => Themes.FirstOrDefault(t => t.Key == Theme) ?? Themes[0];

    // ——可用主题（6 套：5 浅 + 1 深） id(snake_case) / 显示名 ——
    public sealed record ThemeDef(string Key, string Name,
        string SideBg, string SideHover, string SideActive, string SideFg, string SideFgDim, string SideLine, string SideAvatar,
        string ChatBg, string TopBg, string CardBg, string ChatAreaBg);
    /// <summary>
    /// Order here is the settings page order, and the first entry is the fallback for Current and
    /// Theme.Apply. Arguments are positional, so the last four colours are ChatBg, TopBg, CardBg
    /// and ChatAreaBg in record order, not in the order Apply sets them.
    /// </summary>
    public static readonly List<ThemeDef> Themes = new()
    {
        new("sunny",  "☀️ 阳光白", "#F6F3EC", "#EDE8DE", "#DDEFE4", "#2A2F36", "#8A8578", "#E6E1D6", "#E6E1D6", "#FBFAF6", "#FFFFFF", "#FFFFFF",  "#FFFFFF"),
        new("mint",   "🌿 薄荷绿", "#EAF6F0", "#DCEFE5", "#CFE9DC", "#22402F", "#6E8C7C", "#D5E9DE", "#D5E9DE", "#F4FBF7", "#FFFFFF", "#FFFFFF",  "#FFFFFF"),
        new("sky",    "🌤 天空蓝", "#ECF3FB", "#DEEAF7", "#D2E5F7", "#22364A", "#6C8199", "#D8E5F2", "#D8E5F2", "#F6FAFF", "#FFFFFF", "#FFFFFF",  "#FFFFFF"),
        new("peach",  "🍑 暖杏",   "#FDF2E9", "#F8E6D6", "#F5DFC9", "#4A382A", "#9A8574", "#F0DDCB", "#F0DDCB", "#FFFBF7", "#FFFFFF", "#FFFFFF",  "#FFFFFF"),
        new("paper",  "📄 素白",   "#F1F3F6", "#E6E9EE", "#DDEBE4", "#242A31", "#7E8894", "#E2E6EB", "#E2E6EB", "#FFFFFF", "#FFFFFF", "#FFFFFF",  "#FFFFFF"),
        new("ink",    "🌙 深色",   "#232C37", "#2C3846", "#37475A", "#E8EDF5", "#8B97A5", "#33404F", "#3D4A59", "#1B222B", "#1F2733", "#2A333F",  "#1B222B"),
    };
}
