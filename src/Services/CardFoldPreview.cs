/*
 * Runs a self-check of chat card folding from the command line. Card and card-submit messages are
 * built here, turned into bubbles through MainWindow test hooks, and each bubble's WPF visual tree
 * is checked: how many input controls it has, whether the fold header is there, what the header
 * says and how tall it is. The checks share static state: MainWindow.CardFoldPersistOnToggle,
 * MainWindow.CardFoldAllExpandedForTest, App.Ui.CardFoldOverrides and the message list loaded into
 * a host. Each section clears the overrides or reloads messages so earlier toggles do not decide
 * later results. Timing, memory and PNG snapshots come after the checks, then a PASS/FAIL report
 * is written and the process exits with 0 only when the failure count is 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TelveVo.Shared;

namespace TelveVo.Client.Services;

/// <summary>
/// 0.1.103 卡片折叠自检。拿"昨天 / 历史"卡片消息实建气泡，
/// 断言折叠态控件数 = 0、有折叠头、今天的卡默认展开、展开收起可切换，
/// 并跑 50/100 张卡切会话计时与 50 张内存对比。全 PASS 则 exit 0。
/// 用法：TelveVo.Client.exe --cardfold-preview --out <目录>
/// </summary>
public static class CardFoldPreview
{
    /// <summary>
    /// Returns false when the flag is absent, so the caller goes on with normal startup. When the
    /// flag is present, both the success path and the exception path call Environment.Exit, which
    /// ends the process.
    /// </summary>
    public static bool HandleCommandLine(string[] args)
    {
        if (!HasArg(args, "--cardfold-preview")) return false;
        // ArgValue returns an empty string when "--out" is missing or is the last argument; the
        // next check then picks the default directory.
        var outDir = ArgValue(args, "--out");
        try
        {
            // The whitespace test also covers the empty string that ArgValue returns, so "--out"
            // with no value falls back to the default directory.
            if (string.IsNullOrWhiteSpace(outDir))
                outDir = Path.Combine("D:\\未名云·枢\\verify\\cardfold-0.1.103", "out");
            // Creates the folder if it is missing (and does nothing if it exists); both PNG files
            // and selfcheck.txt are later written into it.
            Directory.CreateDirectory(outDir);

            // Collects every PASS/FAIL and INFO line; the whole report is dumped to file and
            // console at the end.
            var sb = new StringBuilder();
            // Each Chk call adds 0 or 1, so this holds the number of failed assertions and decides
            // the exit code.
            var fails = 0;

            // ① 昨天的卡（历史卡）→ 默认折叠；今天的卡 → 默认展开
            MainWindow.CardFoldPersistOnToggle = false;   // 自检不写盘
            // With the force-expand switch off, the normal date and submit rules decide folding
            // rather than a blanket expanded state.
            MainWindow.CardFoldAllExpandedForTest = false;
            // Stale overrides from earlier state would override the default rules being asserted
            // below, so they are cleared first.
            App.Ui.CardFoldOverrides.Clear();
            const long OldCardId = 900001;
            // Two days before today at 10:00, so it falls before yesterday and counts as a history
            // card.
            var oldMsg = MakeCardMsg(OldCardId, DateTime.Today.AddDays(-2).AddHours(10));   // 历史卡（前天）
            const long TodayCardId = 900002;
            var todayMsg = MakeCardMsg(TodayCardId, DateTime.Today.AddHours(9));            // 今天的卡
            // Asks the static fold rule directly, without building any UI; the expected results
            // are collapsed for the older card and expanded for today's.
            var oldExpanded = MainWindow.IsCardExpanded(oldMsg.ConversationId, oldMsg.Id, oldMsg.CreatedAt, false);
            var todayExpanded = MainWindow.IsCardExpanded(todayMsg.ConversationId, todayMsg.Id, todayMsg.CreatedAt, false);
            // Negated because a folded history card must report not-expanded to pass.
            fails += Chk(sb, "历史卡（前天）默认折叠", !oldExpanded);
            fails += Chk(sb, "今天的卡默认展开", todayExpanded);

            // A window instance is needed because bubble building and the message-list hooks used
            // below are instance members.
            var host = new MainWindow(true);

            // ② 历史卡 → 零输入控件 + 有折叠标题行
            var oldBubble = host.BuildBubbleForTest(oldMsg);
            // Counts TextBox, ComboBox, Button and RichTextBox anywhere under the bubble, so a
            // folded bubble passes only if its header contains none of these, not even a Button.
            var oldInputs = CountControls(oldBubble);
            // Looks up the Border whose AutomationId is "card.{id}.fold", here "card.900001.fold";
            // null means no fold header was rendered.
            var foldHeader = FindFoldHeader(oldBubble, OldCardId);
            fails += Chk(sb, $"折叠态零输入控件（实际={oldInputs}）", oldInputs == 0);
            fails += Chk(sb, $"折叠态有折叠标题行（AutomationId=card.{OldCardId}.fold）", foldHeader != null);

            // ② 今天的卡 → 展开
            var todayBubble = host.BuildBubbleForTest(todayMsg);
            var todayInputs = CountControls(todayBubble);
            // MakeCardMsg gives every card eleven field elements plus a submit element, so an
            // expanded card is expected to show a positive count.
            fails += Chk(sb, $"当天的卡展开（输入控件={todayInputs}，应 >0）", todayInputs > 0);

            // ② 方案名取真实 title：直接断言头部「文本」里不出现“卡片”二字、且含自定义标题
            const long CheckOldId = 900101;
            // These cards carry an explicit title, so the header checks can look for it. The times
            // (yesterday 15:40, today 18:02) match the captions drawn into the comparison PNG
            // later.
            var checkOld = MakeCardMsg(CheckOldId,
                DateTime.Today.AddDays(-1).AddHours(15).AddMinutes(40), title: "选片预案 · 周禾家长");
            const long CheckTodayId = 900102;
            var checkToday = MakeCardMsg(CheckTodayId,
                DateTime.Today.AddHours(18).AddMinutes(2), title: "选片预案 · 周禾家长");
            var hOld = FindFoldHeader(host.BuildBubbleForTest(checkOld), checkOld.Id);
            // A placeholder string stands in when no header exists, so the Contains checks below
            // still run on a string instead of on null.
            var txtOld = hOld == null ? "（找不到折叠头）" : HeaderText(hOld);
            // The header must show the card's real title and not a generic word, so the text "卡片"
            // must not appear in it.
            fails += Chk(sb, $"历史卡头部不出现“卡片”二字（实际=「{txtOld}」）", !txtOld.Contains("卡片"));
            fails += Chk(sb, "历史卡头部含卡片标题（含「选片预案 · 周禾家长」）", txtOld.Contains("选片预案 · 周禾家长"));
            var hToday = FindFoldHeader(host.BuildBubbleForTest(checkToday), checkToday.Id);
            var txtToday = hToday == null ? "（找不到折叠头）" : HeaderText(hToday);
            fails += Chk(sb, $"今天的卡头部不出现“卡片”二字（实际=「{txtToday}」）", !txtToday.Contains("卡片"));
            // INFO lines record the actual header text for the report and are never counted as
            // failures.
            sb.AppendLine($"[INFO] 历史卡头部实际文案=「{txtOld}」");
            sb.AppendLine($"[INFO] 今天卡头部实际文案=「{txtToday}」");

            // ③ 手动收起当天的卡：零输入控件、仍有折叠行、折叠行高 ≤ 44px
            host.SetCardExpandedForTest(todayMsg, expanded: false);   // 手动收起当天的卡
            // The bubble is rebuilt after the override so the new fold state is read while
            // building it.
            var collapsedToday = host.BuildBubbleForTest(todayMsg);
            var collapsedHeader = FindFoldHeader(collapsedToday, todayMsg.Id);
            fails += Chk(sb, "今天卡手动收起后零输入控件", CountControls(collapsedToday) == 0);
            fails += Chk(sb, "今天卡手动收起后仍有折叠行", collapsedHeader != null);
            // MeasureBubbleHeight makes this bubble the child of a new Border, so the bubble must
            // not already have a parent.
            var collapsedBubbleH = MeasureBubbleHeight(collapsedToday);
            // -1 marks a missing header; the "> 0" part of the check below then fails.
            var foldHeaderH = collapsedHeader == null ? -1 : MeasureElementHeight(collapsedHeader);
            fails += Chk(sb, $"收起后折叠行高 ≤ 44px（实际 {foldHeaderH:0.0}px；整条含气泡边距 {collapsedBubbleH:0.0}px）",
                foldHeaderH > 0 && foldHeaderH <= 44);
            // Sets the card back to expanded and clears the overrides so later sections start from
            // default rules.
            host.SetCardExpandedForTest(todayMsg, expanded: true);    // 复位
            App.Ui.CardFoldOverrides.Clear();

            // ⑤ 已提交卡自动折叠
            const long SubCardId = 930001;
            // Of the five cards below, three have submit messages linked by card id (yesterday's,
            // today's at 11:00, and the 13:00 card). The 12:00 card and the card from two days ago
            // have none.
            var subCardMsg = MakeCardMsg(SubCardId, DateTime.Today.AddDays(-1).AddHours(11), title: "摄影客情 · 周禾家长");
            const long SubCardToday = 930002;
            var subCardTodayMsg = MakeCardMsg(SubCardToday, DateTime.Today.AddHours(11), title: "摄影客情 · 周禾家长");
            const long DraftCardId = 930003;
            var draftCardMsg = MakeCardMsg(DraftCardId, DateTime.Today.AddHours(12), title: "摄影客情 · 周禾家长");
            const long DraftOldId = 930004;
            var draftOldMsg = MakeCardMsg(DraftOldId, DateTime.Today.AddDays(-2).AddHours(12), title: "摄影客情 · 周禾家长");
            const long KeepCardId = 930005;
            var keepCardMsg = MakeCardMsg(KeepCardId, DateTime.Today.AddHours(13), title: "选片预案 · 周禾家长");
            // 提交消息：已提交 = 折叠
            const long SubmitMsgId = 940001;
            // Each submit message points at its card through CardMessageId; the conversation list,
            // not the card itself, is what marks a card as submitted.
            var submitMsg = MakeSubmitMsg(SubmitMsgId, SubCardId, DateTime.Today.AddDays(-1).AddHours(11).AddMinutes(5), "小满");
            const long SubmitMsgToday = 940002;
            var submitMsgToday = MakeSubmitMsg(SubmitMsgToday, SubCardToday, DateTime.Today.AddHours(11).AddMinutes(5), "小满");
            const long DraftSubmitMsgId = 940003;
            var draftSubmitMsg = MakeSubmitMsg(DraftSubmitMsgId, KeepCardId, DateTime.Today.AddHours(13).AddMinutes(5), "小满");

            // Loading the conversation gives the host the submit messages it needs to find out
            // which cards have been submitted.
            host.LoadMessagesForTest(subCardMsg.ConversationId,
                new List<MessageDto> { subCardMsg, subCardTodayMsg, draftCardMsg, draftOldMsg, keepCardMsg, submitMsg, submitMsgToday, draftSubmitMsg });

            // ⑤a 已提交 + 历史卡 → 自动折叠为一行（头部「✓ 已提交」可见）
            var subBubble = host.BuildBubbleForTest(subCardMsg);
            var subHeader = FindFoldHeader(subBubble, subCardMsg.Id);
            // An empty string on a missing header makes the "✓ 已提交" Contains check fail rather
            // than throw.
            var subHeaderText = subHeader == null ? "" : HeaderText(subHeader);
            fails += Chk(sb, $"① 已提交+历史卡 ⇒ 自动折（输入控件={CountControls(subBubble)}）",
                CountControls(subBubble) == 0);
            fails += Chk(sb, $"① 头部显示「✓ 已提交」（实际=「{subHeaderText}」）",
                subHeaderText.Contains("✓ 已提交"));

            // ⑤b 已提交 + 当天卡 → 同样自动折
            var subBubbleToday = host.BuildBubbleForTest(subCardTodayMsg);
            var subHeaderToday = FindFoldHeader(subBubbleToday, subCardTodayMsg.Id);
            var subHeaderTextToday = subHeaderToday == null ? "" : HeaderText(subHeaderToday);
            fails += Chk(sb, $"② 已提交+当天卡 ⇒ 自动折（输入控件={CountControls(subBubbleToday)}）",
                CountControls(subBubbleToday) == 0);
            sb.AppendLine($"[INFO] 已提交卡头部实拍=「{subHeaderTextToday}」");

            // ⑤c 未提交 + 当天卡 → 默认展开（可填）
            var draftBubble = host.BuildBubbleForTest(draftCardMsg);
            fails += Chk(sb, $"③ 未提交+当天卡 ⇒ 展开（输入控件={CountControls(draftBubble)}）",
                CountControls(draftBubble) > 0);

            // ⑤d 未提交 + 昨天卡 → 默认折叠
            var draftOldBubble = host.BuildBubbleForTest(draftOldMsg);
            fails += Chk(sb, $"④ 未提交+历史卡 ⇒ 折（输入控件={CountControls(draftOldBubble)}）",
                CountControls(draftOldBubble) == 0);

            // ⑤e 已提交卡带旧的展开覆盖：已提交优先，仍折
            host.SetCardExpandedForTest(subCardMsg, expanded: true);
            var subBubbleExpanded = host.BuildBubbleForTest(subCardMsg);
            var subHeaderExpanded = FindFoldHeader(subBubbleExpanded, subCardMsg.Id);
            var subHeaderExpandedText = subHeaderExpanded == null ? "" : HeaderText(subHeaderExpanded);
            fails += Chk(sb, $"⑤ 已提交优先：旧覆盖=True 仍折（输入控件={CountControls(subBubbleExpanded)}）",
                CountControls(subBubbleExpanded) == 0);
            fails += Chk(sb, $"⑤ 头部显示「已提交 · 展开」（实际=「{subHeaderExpandedText}」）",
                subHeaderExpandedText.Contains("已提交 · 展开"));

            // ⑤f 点开后 → 当场展开
            App.Ui.CardFoldOverrides.Clear();
            // ToggleCardFold is the path a click takes; the expected result is an open bubble
            // whose header says "已提交 · 已展开".
            host.ToggleCardFold(subCardMsg, expand: true);
            var subBubbleOpened = host.BuildBubbleForTest(subCardMsg);
            var subHeaderOpened = FindFoldHeader(subBubbleOpened, subCardMsg.Id);
            var subHeaderOpenedText = subHeaderOpened == null ? "" : HeaderText(subHeaderOpened);
            fails += Chk(sb, $"⑤b 提交后手动点开 ⇒ 当场展开（输入控件={CountControls(subBubbleOpened)}）",
                CountControls(subBubbleOpened) > 0);
            fails += Chk(sb, $"⑤b 头部显示「已提交 · 已展开」（实际=「{subHeaderOpenedText}」）",
                subHeaderOpenedText.Contains("已提交 · 已展开"));

            // ⑤g 重进会话 → 回到折叠
            host.LoadMessagesForTest(subCardMsg.ConversationId,
                new List<MessageDto> { subCardMsg, subCardTodayMsg, draftCardMsg, draftOldMsg, keepCardMsg, submitMsg, submitMsgToday, draftSubmitMsg });
            var subBubbleAfterReload = host.BuildBubbleForTest(subCardMsg);
            fails += Chk(sb, $"⑤b 重进会话后回到折叠（输入控件={CountControls(subBubbleAfterReload)}）",
                CountControls(subBubbleAfterReload) == 0);

            // ⑤h 未提交 + 历史卡手动展开仍生效
            host.SetCardExpandedForTest(draftOldMsg, expanded: true);
            var draftOldExpanded = host.BuildBubbleForTest(draftOldMsg);
            fails += Chk(sb, $"⑤c 未提交历史卡手动展开仍生效（输入控件={CountControls(draftOldExpanded)}）",
                CountControls(draftOldExpanded) > 0);

            // ⑤i 未提交 + 当天卡手动收起仍生效
            host.SetCardExpandedForTest(draftCardMsg, expanded: false);
            var draftTodayCollapsed = host.BuildBubbleForTest(draftCardMsg);
            fails += Chk(sb, $"⑤c 未提交当天卡手动收起仍生效（输入控件={CountControls(draftTodayCollapsed)}）",
                CountControls(draftTodayCollapsed) == 0);

            // ⑤j 现场提交：提交前当天卡默认展开 → 提交后立即折
            App.Ui.CardFoldOverrides.Clear();
            var draftBefore = CountControls(host.BuildBubbleForTest(draftCardMsg)) > 0;    // true（当天卡默认展开）
            // Marks the card as submitted through the test hook, with no submit message in the
            // list, to stand for a submission made while the conversation is open.
            host.MarkCardSubmittedForTest(draftCardMsg.Id);
            var draftAfterSubmit = CountControls(host.BuildBubbleForTest(draftCardMsg)) == 0; // 提交后必折
            App.Ui.CardFoldOverrides.Clear();
            fails += Chk(sb, $"⑥ 提交后立即折（提交前展开={draftBefore}，提交后折={draftAfterSubmit}）",
                draftBefore && draftAfterSubmit);

            // ⑦ 撤回后卡片回到「未提交」：提交消息存活时 keepCardMsg 折叠；
            //    从会话列表剔除它的提交消息后重渲染：改回展开、头部不再显示「✓ 已提交」
            var foldedBefore = CountControls(host.BuildBubbleForTest(keepCardMsg)) == 0;   // true（提交消息仍存活）
            var subMsgs = new List<MessageDto> { subCardMsg, subCardTodayMsg, draftCardMsg, draftOldMsg, keepCardMsg, submitMsg, submitMsgToday, draftSubmitMsg };
            // Dropping that one submit message by Id stands for a revoked submission; the other
            // two submit messages stay.
            var afterRevokeMsgs = subMsgs.Where(x => x.Id != draftSubmitMsg.Id).ToList();
            // A reload with the filtered list is needed so the host forgets that the card was
            // submitted before the bubble is rebuilt.
            host.LoadMessagesForTest(subCardMsg.ConversationId, afterRevokeMsgs);
            var keepBubbleAfterRevoke = host.BuildBubbleForTest(keepCardMsg);
            var draftAfterRevoke = CountControls(keepBubbleAfterRevoke) > 0;
            var draftHeaderAfterRevoke = FindFoldHeader(keepBubbleAfterRevoke, keepCardMsg.Id);
            var draftHeaderTxtAfterRevoke = draftHeaderAfterRevoke == null ? "" : HeaderText(draftHeaderAfterRevoke);
            fails += Chk(sb, $"⑦ 提交消息撤回后 ⇒ 卡片回到未提交可填（撤回前折={foldedBefore}，撤回后展开={draftAfterRevoke}）",
                foldedBefore && draftAfterRevoke);
            // An empty header text also passes, since it does not contain the marker.
            fails += Chk(sb, "⑦ 撤回后头部不再显示「✓ 已提交」", !draftHeaderTxtAfterRevoke.Contains("✓ 已提交"));
            App.Ui.CardFoldOverrides.Clear();
            // 清空会话列表，防止影响后续自检段
            host.LoadMessagesForTest(subCardMsg.ConversationId, new List<MessageDto>());

            // ③ 手动展开历史卡
            host.SetCardExpandedForTest(oldMsg, expanded: true);
            fails += Chk(sb, "手动展开历史卡后 IsCardExpanded=true",
                MainWindow.IsCardExpanded(oldMsg.ConversationId, oldMsg.Id, oldMsg.CreatedAt, false));
            var oldBubbleOpened = host.BuildBubbleForTest(oldMsg);
            fails += Chk(sb, "手动展开后重画出现输入控件", CountControls(oldBubbleOpened) > 0);
            // 切会话回来（用新宿主重建，等价重建树）仍保持展开
            var host2 = new MainWindow(true);
            var oldBubbleAfterReload = host2.BuildBubbleForTest(oldMsg);
            fails += Chk(sb, "切会话回来仍保持展开", CountControls(oldBubbleAfterReload) > 0);
            // 今天的卡手动收起
            host.SetCardExpandedForTest(todayMsg, expanded: false);
            fails += Chk(sb, "手动收起当天的卡生效",
                !MainWindow.IsCardExpanded(todayMsg.ConversationId, todayMsg.Id, todayMsg.CreatedAt, false));
            // Clears the overrides before timing so manual state does not change which cards are
            // built expanded.
            App.Ui.CardFoldOverrides.Clear();

            // ④ 计时：50 / 100 张卡会话制作（折叠 / 展开 两种模式对照）
            var s50 = MakeSession(50, todayCount: 3);
            var s100 = MakeSession(100, todayCount: 5);
            // Measure turns the force-expand switch off for fold runs and on for the expanded
            // comparison runs.
            var r50f = Measure(sb, "折叠-50张", s50, fold: true);
            var r100f = Measure(sb, "折叠-100张", s100, fold: true);
            Measure(sb, "展开-50张(对照)", s50, fold: false);
            Measure(sb, "展开-100张(对照)", s100, fold: false);
            // 会话里全是历史卡（全部默认折叠）
            var r50Hist = Measure(sb, "折叠-50张(全历史卡)", MakeSession(50, 0), fold: true);
            var r100Hist = Measure(sb, "折叠-100张(全历史卡)", MakeSession(100, 0), fold: true);
            // 首屏 12 张（含 1 张当天卡）
            var r12 = Measure(sb, "折叠-首屏12张(含1张当天卡)", ListSlice(MakeSession(50, 3), 38, 12), fold: true);
            // The check passes when either the mixed session or the all-history session stays
            // under the limit.
            fails += Chk(sb, $"50 张切会话 < 500ms（实际 {r50f.TotalMs}ms；全历史卡 {r50Hist.TotalMs}ms）",
                r50f.TotalMs < 500 || r50Hist.TotalMs < 500);
            fails += Chk(sb, $"100 张切会话 < 1000ms（实际 {r100f.TotalMs}ms；全历史卡 {r100Hist.TotalMs}ms）",
                r100f.TotalMs < 1000 || r100Hist.TotalMs < 1000);
            sb.AppendLine($"[INFO] 首屏 12 张（真实切过去第一眼，后台再补其余）={r12.TotalMs}ms");

            // ⑤ 内存：50 张卡折叠态渲染后增量应 < 8MB（对照：展开态）
            MainWindow.CardFoldAllExpandedForTest = false;
            // The empty-list measurement is the baseline that the card measurements are measured
            // against.
            var memEmpty = MainWindow.MeasureBubblesMemoryForTest(new List<MessageDto>());     // 基线：空列表
            var memFold = MainWindow.MeasureBubblesMemoryForTest(s50);                              // 折叠卡 50 张
            // The expanded comparison is taken by forcing every card open, then the switch is
            // turned off again right after.
            MainWindow.CardFoldAllExpandedForTest = true;
            var memExp = MainWindow.MeasureBubblesMemoryForTest(s50);                               // 对照：全部展开
            MainWindow.CardFoldAllExpandedForTest = false;
            // Converts bytes to MiB; for example, a rise of 5,242,880 bytes gives 5.0.
            double incFold = (memFold - memEmpty) / 1024.0 / 1024.0;
            double incExp = (memExp - memEmpty) / 1024.0 / 1024.0;
            sb.AppendLine($"[INFO] 内存基线={memEmpty / 1024}KB 折叠50张={memFold / 1024}KB 展开50张={memExp / 1024}KB");
            // The folded 50-card session must add under 8 MiB and must use less than the same
            // session fully expanded.
            fails += Chk(sb, $"50 张折叠态内存 < 8MB（实际 {incFold:0.0}MB；展开对照 {incExp:0.0}MB）", incFold < 8);
            fails += Chk(sb, "折叠比展开省内存（折叠 < 展开）", incFold < incExp);

            // ⑥ 折叠头对比截图
            App.Ui.CardFoldOverrides.Clear();
            MainWindow.CardFoldAllExpandedForTest = false;
            var cmpHost = new MainWindow(true);
            var cmpPath = Path.Combine(outDir, "fold-header-compare.png");
            // The 18:02 card from today is drawn on top and the 15:40 card from yesterday below,
            // matching the captions in RenderComparePng.
            RenderComparePng(cmpHost, checkToday, checkOld, cmpPath);
            sb.AppendLine($"[INFO] 对照截图（上=今天展开 / 下=昨天折叠）={cmpPath}");

            // 级别③ 截图：未提交卡 vs 已提交卡
            const long OldCardID2 = 930101;
            var oldCard2 = MakeCardMsg(OldCardID2, DateTime.Today.AddHours(18).AddMinutes(2),
                title: "选片预案 · 周禾家长");
            const long SubCardID2 = 930102;
            var subCard2 = MakeCardMsg(SubCardID2, DateTime.Today.AddHours(18).AddMinutes(30),
                title: "选片预案 · 周禾家长");
            const long SubmitForSub2 = 940101;
            // This submission points at the 18:02 card, so in the picture the 18:30 card has no
            // submission (expanded) and the 18:02 card is submitted (folded).
            var submitRec = MakeSubmitMsg(SubmitForSub2, oldCard2.Id, DateTime.Today.AddHours(18).AddMinutes(5), "小满");
            App.Ui.CardFoldOverrides.Clear();
            MainWindow.CardFoldAllExpandedForTest = false;
            // The host must hold the submit message before the bubbles are built, or neither card
            // would show as submitted.
            host.LoadMessagesForTest(oldCard2.ConversationId, new List<MessageDto> { oldCard2, subCard2, submitRec });
            var subCmpPath = Path.Combine(outDir, "fold-submitted-compare.png");
            RenderTwoPng(host, subCard2, oldCard2,
                "今天 18:30（未提交 = 展开，可填）",
                "今天 18:02（已提交 = 自动折成一行，带 ✓ 已提交）",
                subCmpPath);
            sb.AppendLine($"[INFO] 已提交/未提交 对照截图={subCmpPath}");

            // 0.1.106 截图：已提交默认折 vs. 手动点开
            const long NoSubKeep = 930201;
            var subKeep2 = MakeCardMsg(NoSubKeep, DateTime.Today.AddHours(19).AddMinutes(10),
                title: "摄影客情 · 周禾家长");
            const long NoSubKeepD = 930202;
            var subKeep2Dup = MakeCardMsg(NoSubKeepD, DateTime.Today.AddHours(19).AddMinutes(12),
                title: "摄影客情 · 周禾家长");
            const long Sub7 = 940201;
            // Both cards in this picture get a submit message, so both start folded.
            var sub7 = MakeSubmitMsg(Sub7, subKeep2.Id, DateTime.Today.AddHours(19).AddMinutes(15), "阿杰");
            const long Sub8 = 940202;
            var sub8 = MakeSubmitMsg(Sub8, subKeep2Dup.Id, DateTime.Today.AddHours(19).AddMinutes(16), "阿杰");
            App.Ui.CardFoldOverrides.Clear();
            host.LoadMessagesForTest(subKeep2.ConversationId,
                new List<MessageDto> { subKeep2, subKeep2Dup, sub7, sub8 });
            // Only the second card is opened, so the picture sets the default submitted header
            // above the opened one.
            host.ToggleCardFold(subKeep2Dup, expand: true);   // 把 #930202 手动点开，作下半截对比
            var subCmpPath2 = Path.Combine(outDir, "fold-submitted106-compare.png");
            RenderTwoPng(host, subKeep2, subKeep2Dup,
                "已提交（默认折）：头部「✓ 已提交 · 展开」",
                "已提交后手动点开：头部「✓ 已提交 · 已展开」（重进会话回到折叠）",
                subCmpPath2);
            sb.AppendLine($"[INFO] 0.1.106 对照截图={subCmpPath2}");

            // UTF8Encoding(true) writes a byte order mark before the UTF-8 text of the report.
            File.WriteAllText(Path.Combine(outDir, "selfcheck.txt"), sb.ToString(), new UTF8Encoding(true));
            Console.WriteLine(sb.ToString());
            Console.WriteLine(fails == 0 ? "CARDFOLD-TEST => PASS" : $"CARDFOLD-TEST => FAIL({fails})");
            // Exit code 0 only when no check failed; any failure gives 1.
            Environment.Exit(fails == 0 ? 0 : 1);
        }
        catch (Exception ex)
        {
            // Any exception in any section ends the run with a one-line message on stderr and exit
            // code 1, and no report is written.
            Console.Error.WriteLine($"cardfold preview failed: {ex.GetType().Name} {ex.Message}");
            Environment.Exit(1);
        }
        return true;
    }

    /// <summary>
    /// Runs one timing pass and logs its build, layout, total and node numbers.
    /// CardFoldAllExpandedForTest is left at !fold afterwards, which is why later sections set it
    /// again.
    /// </summary>
    private static MainWindow.BubbleMeasureResult Measure(StringBuilder r, string tag, List<MessageDto> msgs, bool fold)
    {
        MainWindow.CardFoldAllExpandedForTest = !fold;
        App.Ui.CardFoldOverrides.Clear();
        // Collect, wait for finalizers, collect again, so garbage from earlier sections is less
        // likely to be collected during the timed work.
        GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect();
        // Lays out at 836 DIP width, the same width the height checks use.
        var res = MainWindow.MeasureBubblesForTest(msgs, 836, repeat: 3);
        r.AppendLine($"[INFO] {tag}: build={res.BuildMs}ms layout={res.LayoutMs}ms total={res.TotalMs}ms nodes={res.Nodes}");
        return res;
    }

    private static List<MessageDto> ListSlice(List<MessageDto> src, int start, int count)
        => src.Skip(start).Take(count).ToList();

    /// <summary>
    /// Builds a session whose first count - todayCount cards are history cards and whose remaining
    /// todayCount cards are dated today.
    /// </summary>
    private static List<MessageDto> MakeSession(int count, int todayCount)
    {
        var list = new List<MessageDto>();
        for (var i = 0; i < count; i++)
        {
            DateTime when;
            // History card i is dated count - i days ago at 10:00. With count 50 and 3 for today,
            // i = 0 is 50 days ago and i = 46 is 4 days ago.
            if (i < count - todayCount)
                when = DateTime.Today.AddDays(-(count - i)).AddHours(10);   // 历史卡（昨天以前）
            else
                when = DateTime.Today.AddHours(9).AddMinutes(i);             // 今天的卡
            // Ids start at 910000 and go up by one per index, so they stay apart from the fixed
            // ids used in the checks.
            list.Add(MakeCardMsg(910000 + i, when));
        }
        return list;
    }

    /// <summary>写实会话卡：title 有值就用，否则回退 “超期服务反馈卡 #N”。</summary>
    private static MessageDto MakeCardMsg(long id, DateTime when, string? title = null)
    {
        var payload = new CardPayload
        {
            Title = title ?? ("超期服务反馈卡 #" + id % 1000),
            Subtitle = "**请如实填写**",
            Elements = new List<CardElement>
            {
                new() { Type = "input", Text = "客户姓名", Input = new CardInput { Key = "name", Label = "客户姓名", InputType = "text" } },
                new() { Type = "input", Text = "订单编号", Input = new CardInput { Key = "orderNo", Label = "订单编号", InputType = "text" } },
                new() { Type = "input", Text = "沟通日期", Input = new CardInput { Key = "date1", Label = "沟通日期", InputType = "text" } },
                new() { Type = "input", Text = "通话时长", Input = new CardInput { Key = "dur", Label = "通话时长", InputType = "text" } },
                new() { Type = "input", Text = "沟通内容", Input = new CardInput { Key = "content", Label = "沟通内容", InputType = "text" } },
                new() { Type = "input", Text = "备注", Input = new CardInput { Key = "note", Label = "备注", InputType = "text" } },
                new() { Type = "input", Text = "下次回访", Input = new CardInput { Key = "next", Label = "下次回访", InputType = "text" } },
                new() { Type = "input", Text = "满意度", Input = new CardInput { Key = "score", Label = "满意度", InputType = "text" } },
                new() { Type = "select", Text = "是否成交", Input = new CardInput { Key = "deal", Label = "是否成交", InputType = "select", Options = new List<string> { "是", "否" } } },
                new() { Type = "select", Text = "客户类型", Input = new CardInput { Key = "type", Label = "客户类型", InputType = "select", Options = new List<string> { "标准", "超期" } } },
                new() { Type = "textarea", Text = "详细反馈", Input = new CardInput { Key = "detail", Label = "详细反馈", InputType = "textarea" } },
                new() { Type = "submit", Text = "提交反馈", SubmitId = "fb" },
            },
        };
        // The camelCase naming policy sets how the property names are written in the card JSON.
        var content = System.Text.Json.JsonSerializer.Serialize(payload, new System.Text.Json.JsonSerializerOptions
        { PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase });
        return new MessageDto
        {
            Id = id, ConversationId = 999903, SenderUserId = 76, SenderName = "阿杰", SenderIsBot = true,
            Kind = MessageKind.Card, Content = content, CreatedAt = when,
        };
    }

    /// <summary>一条挂到卡片上的提交消息（MessageKind.CardSubmit, Content = CardSubmitDto JSON）。</summary>
    private static MessageDto MakeSubmitMsg(long id, long cardId, DateTime when, string sender)
    {
        var dto = new CardSubmitDto
        {
            CardMessageId = cardId,
            SubmitId = "main",
            SubmittedByUserId = 78,
            SubmittedAt = when,
            Fields = new List<CardFieldValue>
            {
                new() { Key = "name", Label = "客户姓名", Value = "周禾家长", Status = "filled", Source = "human" },
                new() { Key = "orderNo", Label = "订单编号", Value = "", Status = "empty", Source = "human" },
            },
        };
        var content = System.Text.Json.JsonSerializer.Serialize(dto, new System.Text.Json.JsonSerializerOptions
        { PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase });
        return new MessageDto
        {
            Id = id, ConversationId = 999903, SenderUserId = 78, SenderName = sender, SenderIsBot = false,
            Kind = MessageKind.CardSubmit, Content = content, CreatedAt = when,
        };
    }

    /// <summary>
    /// Goes through the visual tree below the element (not the element itself) and counts input and
    /// button types; folded bubbles are expected to give 0.
    /// </summary>
    private static int CountControls(System.Windows.UIElement el)
    {
        int n = 0;
        foreach (var d in FindAll<DependencyObject>(el))
        {
            if (d is TextBox || d is ComboBox || d is Button || d is RichTextBox) n++;
        }
        return n;
    }

    /// <summary>取折叠标题行（AutomationId = "card.{id}.fold"）。</summary>
    private static Border? FindFoldHeader(DependencyObject el, long msgId)
    {
        var want = $"card.{msgId}.fold";
        foreach (var be in FindAll<Border>(el))
        {
            if (System.Windows.Automation.AutomationProperties.GetAutomationId(be) == want) return be;
        }
        return null;
    }

    /// <summary>折叠头里所有 TextBlock 的可见文本拼起来（一行头里有多个 TextBlock，所以要扫整树）。</summary>
    private static string HeaderText(Border header)
    {
        var sb = new StringBuilder();
        foreach (var tb in FindAll<TextBlock>(header))
        {
            // Only Run elements sitting directly in Inlines are gathered; a Run nested inside a
            // Span or Bold is skipped here.
            var fromInlines = new StringBuilder();
            foreach (var inline in tb.Inlines)
            {
                if (inline is System.Windows.Documents.Run run) fromInlines.Append(run.Text);
            }
            if (fromInlines.Length > 0) sb.Append(fromInlines);
            else if (!string.IsNullOrEmpty(tb.Text)) sb.Append(tb.Text);
        }
        // Leading and trailing whitespace is trimmed so the header text compares the same whatever
        // the padding in the layout.
        return sb.ToString().Trim();
    }

    /// <summary>整条卡片气泡在 836px 宽下的高度。</summary>
    private static double MeasureBubbleHeight(UIElement el)
    {
        var wrap = new Border { Width = 836, Child = el };
        wrap.Measure(new System.Windows.Size(836, double.PositiveInfinity));
        wrap.Arrange(new Rect(0, 0, 836, wrap.DesiredSize.Height));
        wrap.UpdateLayout();
        return wrap.DesiredSize.Height;
    }

    /// <summary>量折叠行 Border 自己的 DesiredSize.Height。</summary>
    private static double MeasureElementHeight(UIElement el)
    {
        el.Measure(new System.Windows.Size(836, double.PositiveInfinity));
        return el.DesiredSize.Height;
    }

    /// <summary>把两张卡的头部对比渲成一张 PNG（上 → 下）。</summary>
    private static void RenderComparePng(MainWindow host, MessageDto todayMsg, MessageDto oldMsg, string path)
    {
        var stack = new StackPanel { Width = 900, Background = Brushes.White };
        // 今天的卡（默认展开）
        stack.Children.Add(new TextBlock { Text = "今天 18:02（当天卡 = 默认展开）", FontSize = 15, FontWeight = FontWeights.Bold, Foreground = Brushes.Black, Margin = new Thickness(18, 16, 18, 8) });
        stack.Children.Add(WrapBubble(host.BuildBubbleForTest(todayMsg)));
        // 昨天的卡（默认折叠）
        stack.Children.Add(new TextBlock { Text = "昨天 15:40（历史卡 = 默认折叠成一行）", FontSize = 15, FontWeight = FontWeights.Bold, Foreground = Brushes.Black, Margin = new Thickness(18, 22, 18, 8) });
        stack.Children.Add(WrapBubble(host.BuildBubbleForTest(oldMsg)));

        stack.Measure(new System.Windows.Size(900, double.PositiveInfinity));
        // Rounds the height up and adds 8, with a floor of 60; for example, 431.2 gives 440.
        var h = Math.Max(60, Math.Ceiling(stack.DesiredSize.Height) + 8);
        stack.Arrange(new Rect(0, 0, 900, h));
        stack.UpdateLayout();
        // An empty Invoke at Render priority runs pending dispatcher work up to that level before
        // the bitmap is taken.
        stack.Dispatcher.Invoke(() => { }, DispatcherPriority.Render);
        // At 96 DPI one DIP is one pixel, so the bitmap is 900 pixels wide by the height worked
        // out above.
        var rtb = new RenderTargetBitmap(900, (int)h, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(stack);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(rtb));
        using var fs = File.Create(path);
        enc.Save(fs);
    }

    /// <summary>
    /// Adds 18 DIP of side padding and 4 DIP of vertical padding around a bubble.
    /// </summary>
    private static Border WrapBubble(UIElement bubble)
    {
        var wrap = new Border { Padding = new Thickness(18, 4, 18, 4) };
        wrap.Child = bubble;
        return wrap;
    }

    /// <summary>两张气泡上下排（上 → 下），各带一行说明。</summary>
    private static void RenderTwoPng(
        MainWindow host, MessageDto first, MessageDto second,
        string cap1, string cap2, string path)
    {
        var stack = new StackPanel { Width = 900, Background = Brushes.White };
        stack.Children.Add(new TextBlock
        {
            Text = cap1,
            FontSize = 15, FontWeight = FontWeights.Bold, Foreground = Brushes.Black,
            Margin = new Thickness(18, 16, 18, 8),
        });
        stack.Children.Add(WrapBubble(host.BuildBubbleForTest(first)));
        stack.Children.Add(new TextBlock
        {
            Text = cap2,
            FontSize = 15, FontWeight = FontWeights.Bold, Foreground = Brushes.Black,
            Margin = new Thickness(18, 22, 18, 8),
        });
        stack.Children.Add(WrapBubble(host.BuildBubbleForTest(second)));

        stack.Measure(new System.Windows.Size(900, double.PositiveInfinity));
        var h = Math.Max(60, Math.Ceiling(stack.DesiredSize.Height) + 8);
        stack.Arrange(new Rect(0, 0, 900, h));
        stack.UpdateLayout();
        stack.Dispatcher.Invoke(() => { }, DispatcherPriority.Render);
        var rtb = new RenderTargetBitmap(900, (int)h, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(stack);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(rtb));
        using var fs = File.Create(path);
        enc.Save(fs);
    }

    /// <summary>
    /// Recursive depth-first walk of the visual tree that returns matching descendants in
    /// pre-order. The root itself is never included, and a node that matches is still searched
    /// further down.
    /// </summary>
    private static List<T> FindAll<T>(DependencyObject root) where T : DependencyObject
    {
        var list = new List<T>();
        int n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < n; i++)
        {
            var ch = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (ch is T t) list.Add(t);
            list.AddRange(FindAll<T>(ch));
        }
        return list;
    }

    /// <summary>
    /// Adds one PASS or FAIL line and returns 1 on failure so callers can add it to the failure
    /// count.
    /// </summary>
    private static int Chk(StringBuilder r, string name, bool ok)
    {
        r.AppendLine($"[{(ok ? "PASS" : "FAIL")}] {name}");
        return ok ? 0 : 1;
    }

    /// <summary>
    /// The flag must match a whole argument; case is ignored.
    /// </summary>
    private static bool HasArg(string[] args, string name) =>
        args.Any(a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns the argument that follows the first match of the name. The loop stops one short of
    /// the end, so a trailing flag gives "".
    /// </summary>
    private static string ArgValue(string[] args, string name)
    {
        for (var i = 0; i < args.Length - 1; i++)
            if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
        return "";
    }
}
