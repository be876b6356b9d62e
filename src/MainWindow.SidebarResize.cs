/*
 * Sets up the main window and manages the conversation sidebar, which can be full, narrow (avatars
 * only) or collapsed to zero width. Splitter drags, a double-click on the splitter, the restore
 * button and the window width all move the sidebar between these states. The flags _sideCollapsed
 * and _sideNarrow and the remembered widths _lastSideWidth and _lastNarrowWidth are shared by
 * every handler. The Apply* methods only change the UI, while the Set* methods also persist to
 * App.Ui unless in probe mode. Environment variables switch on demo sizing and a scripted table
 * self-test, and two timestamped log files trace drags and conversation clicks.
 */
using System.Collections.Generic;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using TelveVo.Shared;
using WinMedia = System.Windows.Media;
using WinMedia3D = System.Windows.Media.Media3D;

namespace TelveVo.Client
{
    public partial class MainWindow : System.Windows.Window
    {
        public MainWindow()
        {
            // InitializeComponent creates the named controls, so it has to run before any code
            // that touches SideCol, LstConv or the other panes.
            InitializeComponent();
            InitAfterUi();

            // Only the exact text "1" turns demo mode on under an ordinal comparison, so values
            // such as "true" or " 1" leave it off.
            bool demo = string.Equals(Environment.GetEnvironmentVariable("TELVEVO_DEMO"), "1", StringComparison.Ordinal);
            if (demo)
            {
                // The title is set now and again on Loaded, so a title assigned between
                // construction and load is overwritten.
                try { Title = "【演示】未名云·枢"; } catch { }
                Loaded += (_, _) =>
                {
                    try { Title = "【演示】未名云·枢"; } catch { }
                };

                // 演示窗口尺寸：宽x高，可带 @左,上
                var sizeSpec = Environment.GetEnvironmentVariable("TELVEVO_DEMO_SIZE");
                // The spec is "width x height", optionally followed by "@left,top". For example
                // "800x600@100,50" gives at=7, then pos=["100","50"], then spec="800x600", and the
                // window becomes 800 by 600 at (100,50).
                if (!string.IsNullOrWhiteSpace(sizeSpec))
                {
                    Loaded += (_, _) =>
                    {
                        try
                        {
                            // Layout is applied on Loaded rather than in the constructor, so it
                            // overrides whatever size and state the window comes up with.
                            var spec = (sizeSpec ?? "").Trim();
                            // NaN marks "no position given", so Left and Top are set only when a
                            // position part was present.
                            double left = double.NaN;
                            double top = double.NaN;
                            int at = spec.IndexOf('@');
                            // A spec that begins with '@' has at == 0, so the position part is not
                            // split off and the whole text then fails the size parse below.
                            if (at > 0)
                            {
                                var pos = spec.Substring(at + 1).Split(',');
                                if (pos.Length == 2)
                                {
                                    // A failed TryParse writes 0 into the out value rather than
                                    // keeping NaN, so an unparsable coordinate places that edge at
                                    // 0.
                                    double.TryParse(pos[0], out left);
                                    double.TryParse(pos[1], out top);
                                }
                                spec = spec.Substring(0, at);
                            }
                            // The width and height may be separated by 'x', 'X' or '×'. Any other
                            // count of parts, such as "800" or "8x6x4", changes nothing.
                            var size = spec.Split('x', 'X', '×');
                            if (size.Length == 2 && double.TryParse(size[0], out var width) && double.TryParse(size[1], out var height))
                            {
                                // The window leaves the maximized state first, because otherwise
                                // the new Width and Height would not show.
                                if (WindowState == WindowState.Maximized) WindowState = WindowState.Normal;
                                // Manual startup location is needed so that the assigned Left and
                                // Top are honoured.
                                WindowStartupLocation = WindowStartupLocation.Manual;
                                Width = width;
                                Height = height;
                                if (!double.IsNaN(left)) Left = left;
                                if (!double.IsNaN(top)) Top = top;
                                Topmost = true;
                            }
                        }
                        catch { }
                    };
                }
            }

            // Opening the tables page is tied to demo mode, so this flag does nothing on its own.
            if (demo && string.Equals(Environment.GetEnvironmentVariable("TELVEVO_DEMO_OPEN_TABLES"), "1", StringComparison.Ordinal))
            {
                Loaded += (_, _) =>
                {
                    try { ShowTablesPage(); } catch { }
                };
            }

            if (demo && string.Equals(Environment.GetEnvironmentVariable("TELVEVO_TABLES_DEBUG"), "1", StringComparison.Ordinal))
            {
                // The handler is async and runs a fixed script after load. Every step is wrapped
                // in try/catch so that a failure ends up as a line in the report instead of
                // escaping the handler.
                Loaded += async (_, _) =>
                {
                    // The report lives in the temp folder and WriteAllText below truncates it, so
                    // each run starts a fresh report that later steps append to.
                    var reportPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "tables-scroll-report.txt");
                    var shotDir = "D:\\未名云·枢\\verify\\collect-table-20261020\\demo";
                    // If the screenshot folder cannot be created, the error is ignored here and
                    // each later save failure lands in its own step's ERR line.
                    try { Directory.CreateDirectory(shotDir); } catch { }
                    try
                    {
                        // The fixed delays give the window and the tables pane time to load and
                        // lay out before their control values are read.
                        await Task.Delay(1800);
                        ShowTablesPage();
                        await Task.Delay(2200);
                        File.WriteAllText(reportPath, "=== 表格横向滚动实测（控件值，非截图）===" + Environment.NewLine);

                        // Each self-test group has its own try, so one failing group still lets
                        // the rest of the script run.
                        try
                        {
                            var editResult = await PaneTables.SelfTestEditAsync();
                            File.AppendAllText(reportPath, "【就地编辑自检】" + editResult + Environment.NewLine);
                            File.AppendAllText(reportPath, "【视图自检】" + PaneTables.SelfTestView() + Environment.NewLine);
                            File.AppendAllText(reportPath, "【列编辑器自检】" + PaneTables.SelfTestEditors() + Environment.NewLine);
                        }
                        catch (Exception ex)
                        {
                            File.AppendAllText(reportPath, "【就地编辑自检】ERR " + ex.Message + Environment.NewLine);
                        }

                        try
                        {
                            // The editor is opened, given time to appear, captured, and closed
                            // again before the UI edit test, which otherwise would start with an
                            // editor already open.
                            PaneTables.OpenEditorForTest();
                            await Task.Delay(700);
                            var editor = PaneTables.DebugEditorVisual;
                            if (editor != null)
                            {
                                // Measuring with infinite space yields the editor's natural size.
                                // Arrange then uses at least 1 by 1, because RenderTargetBitmap
                                // needs positive pixel sizes.
                                editor.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                                editor.Arrange(new Rect(0d, 0d, Math.Max(1d, editor.DesiredSize.Width), Math.Max(1d, editor.DesiredSize.Height)));
                                editor.UpdateLayout();
                                var dpi = VisualTreeHelper.GetDpi(editor);
                                // Pixel size is the size in DIPs times the DPI scale. For example,
                                // 150 by 30 DIPs at scale 1.5 gives a 225 by 45 bitmap at 144 dpi,
                                // so the capture matches the screen.
                                int pw = Math.Max(1, (int)Math.Ceiling(editor.ActualWidth * dpi.DpiScaleX));
                                int ph = Math.Max(1, (int)Math.Ceiling(editor.ActualHeight * dpi.DpiScaleY));
                                var rtb = new RenderTargetBitmap(pw, ph, 96d * dpi.DpiScaleX, 96d * dpi.DpiScaleY, PixelFormats.Pbgra32);
                                rtb.Render(editor);
                                SavePng(rtb, System.IO.Path.Combine(shotDir, "rtb-格子内嵌编辑框.png"));
                                File.AppendAllText(reportPath, "  [图] rtb-格子内嵌编辑框.png  " + pw.ToString() + "x" + ph.ToString() + "（点格子弹出的小编辑框，不是窗口）" + Environment.NewLine);
                            }
                            else
                            {
                                File.AppendAllText(reportPath, "  [图] 编辑框没打开（DebugEditorVisual=null）" + Environment.NewLine);
                            }
                            PaneTables.CloseEditorForTest();
                            await Task.Delay(300);
                        }
                        catch (Exception ex)
                        {
                            File.AppendAllText(reportPath, "  [图] 编辑框截图 ERR " + ex.Message + Environment.NewLine);
                        }

                        try
                        {
                            var uiEditResult = await PaneTables.SelfTestUiEditAsync();
                            File.AppendAllText(reportPath, "【UI就地编辑自检】" + uiEditResult + Environment.NewLine);
                        }
                        catch (Exception ex)
                        {
                            File.AppendAllText(reportPath, "【UI就地编辑自检】ERR " + ex.Message + Environment.NewLine);
                        }

                        try
                        {
                            // The script switches to the second table for its editor check, then
                            // back to index 0 so the width sweep below measures the first table.
                            await PaneTables.SelectIndexAsync(1);
                            await Task.Delay(1500);
                            File.AppendAllText(reportPath, "【第二张表列编辑器自检】" + PaneTables.SelfTestEditors() + Environment.NewLine);
                            await PaneTables.SelectIndexAsync(0);
                            await Task.Delay(1200);
                        }
                        catch (Exception ex)
                        {
                            File.AppendAllText(reportPath, "【第二张表列编辑器自检】ERR " + ex.Message + Environment.NewLine);
                        }

                        // The window is stepped down through these widths. Height is 900 from 1000
                        // upward and 400 below that, so 820 gets 400. Screenshots are saved only
                        // at 820 and 600.
                        foreach (var w in new[] { 1600d, 1200d, 1000d, 820d, 600d })
                        {
                            Width = w;
                            Height = w >= 1000d ? 900 : 400;
                            await Task.Delay(1300);
                            File.AppendAllText(reportPath, PaneTables.ScrollReport("窗口宽 " + ((int)w).ToString()) + Environment.NewLine);
                            if (w <= 820d) SaveDemoShot("w" + ((int)w).ToString(), reportPath, shotDir);
                        }

                        // At width 600 the table list is collapsed to compare scrolling with more
                        // room, then expanded again before the final pass.
                        PaneTables.SetListCollapsedForTest(true);
                        await Task.Delay(900);
                        File.AppendAllText(reportPath, PaneTables.ScrollReport("窗口宽 600 + 表列表收起") + Environment.NewLine);
                        SaveDemoShot("w600-收起列表", reportPath, shotDir);
                        PaneTables.SetListCollapsedForTest(false);
                        await Task.Delay(600);

                        Width = 600d;
                        Height = 400d;
                        await Task.Delay(900);
                        File.AppendAllText(reportPath, PaneTables.ScrollReport("演示窗口 600×400") + Environment.NewLine);
                        // The table is scrolled back to its left edge before the last screenshot,
                        // so the capture and the report show the starting column.
                        PaneTables.ScrollTableToStart();
                        await Task.Delay(400);
                        SaveDemoShot("演示窗口", reportPath, shotDir);
                        File.AppendAllText(reportPath, PaneTables.ScrollReport("演示窗口-滚回最左") + Environment.NewLine);
                        File.AppendAllText(reportPath, "DONE" + Environment.NewLine);
                    }
                    catch (Exception ex)
                    {
                        // The final write has its own try, because the report file itself may be
                        // the thing that failed.
                        try { File.AppendAllText(reportPath, "ERR " + ex.Message + Environment.NewLine); } catch { }
                    }
                };
            }
        }

        /// <summary>
        /// The stored widths are clamped into their bands: the full width into [SideFullMin, 420]
        /// and the narrow width into [SideNarrowMin, SideFullMin]. For example, a stored full width
        /// of 500 loads as 420. Only Apply* methods are called, so startup writes nothing back.
        /// </summary>
        void InitSidebarWidth()
        {
            try
            {
                _lastSideWidth = Math.Clamp(App.Ui.SidebarWidth, SideFullMin, 420d);
                _lastNarrowWidth = Math.Clamp(App.Ui.SidebarNarrowWidth, SideNarrowMin, SideFullMin);
                // _sideNarrow has to be set before ApplySideCollapsed runs, because that method
                // reads it to pick the width and the row mode.
                _sideNarrow = App.Ui.SidebarNarrow;
                // Collapsed wins over narrow, so a saved state with both flags set opens collapsed
                // while still remembering narrow for when it is restored.
                if (App.Ui.SidebarCollapsed)
                {
                    ApplySideCollapsed(true);
                }
                else if (_sideNarrow)
                {
                    SideCol.Width = new GridLength(_lastNarrowWidth);
                    BtnSideRestore.Visibility = Visibility.Collapsed;
                    ApplySideNarrow(true);
                }
                else
                {
                    SideCol.Width = new GridLength(_lastSideWidth);
                    BtnSideRestore.Visibility = Visibility.Collapsed;
                    ApplySideNarrow(false);
                }
            }
            catch { }
        }

        /// <summary>
        /// Collapsing sets the column width to 0. Expanding returns to the remembered narrow or
        /// full width according to _sideNarrow. The call to ApplySideNarrow at the end re-syncs
        /// rows and header visibility with the current mode.
        /// </summary>
        void ApplySideCollapsed(bool collapsed)
        {
            _sideCollapsed = collapsed;
            SideCol.Width = collapsed ? new GridLength(0d) : new GridLength(_sideNarrow ? _lastNarrowWidth : _lastSideWidth);
            try { BtnSideRestore.Visibility = collapsed ? Visibility.Visible : Visibility.Collapsed; } catch { }
            ApplySideNarrow(_sideNarrow);
        }

        /// <summary>
        /// Only UI state and the flag change here; the column width is left alone. Conversation
        /// rows are switched to narrow display, while other rows are hidden while narrow.
        /// </summary>
        void ApplySideNarrow(bool narrow)
        {
            _sideNarrow = narrow;
            try
            {
                foreach (var row in _rows)
                {
                    if (row.Conv != null) row.Conv.Narrow = narrow;
                    else row.NarrowHidden = narrow;
                }
                // In narrow mode the pinned area stays hidden even when it has tiles. In full mode
                // it shows only if _pinnedAreaHasTiles.
                PinAreaBox.Visibility = narrow ? Visibility.Collapsed : (_pinnedAreaHasTiles ? Visibility.Visible : Visibility.Collapsed);
                try { MsgSearchBox.Visibility = narrow ? Visibility.Collapsed : Visibility.Visible; } catch { }
                try { MsgHeaderRow.Visibility = narrow ? Visibility.Collapsed : Visibility.Visible; } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Passing save=false, or being in probe mode, changes the UI without touching the stored
        /// settings.
        /// </summary>
        void SetSideCollapsed(bool collapsed, bool save = true)
        {
            ApplySideCollapsed(collapsed);
            if (save && !_probeMode) SaveSideState();
        }

        void SetSideNarrow(bool narrow, bool save = true)
        {
            ApplySideNarrow(narrow);
            if (save && !_probeMode) SaveSideState();
        }

        /// <summary>
        /// Widths are clamped again on save, so values from drags or double-click stay inside the
        /// same bands that InitSidebarWidth enforces.
        /// </summary>
        void SaveSideState()
        {
            try
            {
                App.Ui.SidebarCollapsed = _sideCollapsed;
                App.Ui.SidebarNarrow = _sideNarrow;
                App.Ui.SidebarWidth = Math.Clamp(_lastSideWidth, SideFullMin, 420d);
                App.Ui.SidebarNarrowWidth = Math.Clamp(_lastNarrowWidth, SideNarrowMin, SideFullMin);
                App.Ui.Save();
            }
            catch { }
        }

        /// <summary>
        /// Restoring returns to whichever mode _sideNarrow holds, so a sidebar collapsed from
        /// narrow comes back narrow.
        /// </summary>
        void BtnSideRestore_Click(object sender, RoutedEventArgs e)
        {
            SetSideCollapsed(false, true);
        }

        /// <summary>
        /// The log is kept under the per-user local application data folder. The path is rebuilt on
        /// each call, and the folder is created on demand.
        /// </summary>
        static string SideDragLogPath => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelveVo", "logs", "side-drag.log");
        static void SideDragLog(string line)
        {
            try
            {
                var p = SideDragLogPath;
                var dir = System.IO.Path.GetDirectoryName(p);
                if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir!);
                // Each line starts with a millisecond timestamp, and UTF-8 is written without a
                // byte-order mark. Any I/O error drops that line silently.
                File.AppendAllText(p, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + line + Environment.NewLine, new UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>
        /// ProbeClickConvLog reads this file back and checks it for the step markers.
        /// </summary>
        static string ClickConvLogPath => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelveVo", "logs", "click-conv.log");
        static void ClickConvLog(string line)
        {
            try
            {
                var p = ClickConvLogPath;
                var dir = System.IO.Path.GetDirectoryName(p);
                if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir!);
                File.AppendAllText(p, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + line + Environment.NewLine, new UTF8Encoding(false));
            }
            catch { }
        }

        // 点开会话后计时：消息区里可见图片全部拿到 Source 为止（最多约 3 秒）
        async Task WatchConvImagesAsync(long convId, Stopwatch sw)
        {
            // The loop polls every 50 ms for at most 60 rounds, which is about 3 seconds. sw is
            // the caller's stopwatch, so the logged times are measured from the click and not from
            // the start of this method.
            try
            {
                // Awaiting an empty action at Loaded priority lets pending data binding and render
                // work run first, so the message images exist before they are counted.
                await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Loaded);
                for (int i = 0; i < 60; i++)
                {
                    if (CountPendingImages(MsgPanel) == 0)
                    {
                        ClickConvLog("  ④图片到位 conv=" + convId.ToString() + " 剩0张 距点击=" + sw.ElapsedMilliseconds.ToString() + "ms");
                        return;
                    }
                    await Task.Delay(50);
                }
                ClickConvLog("  ④图片超时 conv=" + convId.ToString() + " 还剩" + CountPendingImages(MsgPanel).ToString() + "张 距点击=" + sw.ElapsedMilliseconds.ToString() + "ms");
            }
            catch (Exception ex)
            {
                ClickConvLog("  ④图片计时异常 " + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// The visual tree is walked depth-first. A visible Image whose Source is still null counts
        /// as pending, and every child's subtree is searched as well. A node whose child count
        /// cannot be read adds 0.
        /// </summary>
        static int CountPendingImages(DependencyObject root)
        {
            int pending = 0;
            int count;
            try { count = VisualChildCount(root); }
            catch { return 0; }
            for (int i = 0; i < count; i++)
            {
                var child = VisualChildAt(root, i);
                // Only the image's own Visibility is checked, so an image inside a collapsed
                // parent can still be counted as pending.
                if (child is System.Windows.Controls.Image img && img.Visibility == Visibility.Visible && img.Source == null) pending++;
                pending += CountPendingImages(child);
            }
            return pending;
        }

        /// <summary>
        /// The probe drives three selections against two made-up conversations, A then B then A
        /// again, and checks the click log for each step marker. It returns a one-line PASS/FAIL
        /// summary. The log is deleted first so that only this run's lines are matched.
        /// </summary>
        internal string ProbeClickConvLog()
        {
            // Pump runs a nested dispatcher loop for ms milliseconds. This lets queued UI work and
            // async continuations execute while the probe method itself stays blocked on the UI
            // thread.
            void Pump(int ms)
            {
                var frame = new System.Windows.Threading.DispatcherFrame();
                var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ms) };
                timer.Tick += (_, _) =>
                {
                    timer.Stop();
                    frame.Continue = false;
                };
                timer.Start();
                System.Windows.Threading.Dispatcher.PushFrame(frame);
            }

            try
            {
                var logPath = ClickConvLogPath;
                try { if (File.Exists(logPath)) File.Delete(logPath); } catch { }
                // Probe mode makes Set* skip saving, so the test clicks do not overwrite the
                // user's sidebar settings.
                _probeMode = true;
                var savedFolded = App.Ui.FoldedConvIds;
                // Folded ids are emptied so neither test conversation is folded away. The saved
                // list is put back before returning.
                App.Ui.FoldedConvIds = new List<long>();
                var now = DateTime.Now;

                MessageDto Msg(long cid, long mid) => new MessageDto
                {
                    Id = mid,
                    ConversationId = cid,
                    SenderName = "测试",
                    Kind = MessageKind.Text,
                    Content = "测试消息",
                    CreatedAt = now
                };

                var convs = new List<ConversationDto>
                {
                    new ConversationDto { Id = 9501L, Title = "点击测A", Kind = ConversationKind.Direct, LastMessageAt = now, LastMessage = Msg(9501L, 1L) },
                    new ConversationDto { Id = 9502L, Title = "点击测B", Kind = ConversationKind.Direct, LastMessageAt = now.AddMinutes(-1d), LastMessage = Msg(9502L, 2L) },
                };
                // Clearing the current id and the opened set makes the first selection of A and of
                // B log a first open, and the return to A log a reopen.
                _currentConvId = 0L;
                _openedConvIds.Clear();
                RenderConvRows(convs);
                LstConv.ItemsSource = _rows;
                if (Content is FrameworkElement root)
                {
                    // The root is laid out at a fixed 1200 by 760, so the list has containers to
                    // select even if the window has not been shown.
                    root.Measure(new Size(1200d, 760d));
                    root.Arrange(new Rect(0d, 0d, 1200d, 760d));
                    root.UpdateLayout();
                }

                LstConv.SelectedItem = FindRowByConvId(9501L);
                Pump(4500);
                LstConv.SelectedItem = FindRowByConvId(9502L);
                Pump(4500);
                LstConv.SelectedItem = FindRowByConvId(9501L);
                Pump(4500);

                var log = File.Exists(logPath) ? File.ReadAllText(logPath) : "";
                bool firstOpen = log.Contains("首次打开=True");
                bool reopened = log.Contains("首次打开=False");
                bool prepared = log.Contains("②准备界面完成");
                bool requested = log.Contains("③开始请求消息");
                bool responded = log.Contains("③响应回来");
                bool sameConv = log.Contains("点击同一会话（不重载）");
                bool finished = log.Contains("⑤收尾完成");
                _currentConvId = 0L;
                App.Ui.FoldedConvIds = savedFolded ?? new List<long>();
                // PASS needs five markers. The same-conversation and finish markers are reported
                // but not required, as the summary text notes.
                bool pass = firstOpen & reopened & prepared & requested & responded;
                // Click lines are counted by splitting on '\n', and each line holding the click
                // marker counts once.
                int clicks = log.Split('\n').Count(l => l.Contains("①点击"));
                return "CLICK-CONV-LOG-TEST  点击行=" + clicks.ToString() + " 首次打开=" + firstOpen.ToString() + " 已打开过=" + reopened.ToString() + " 准备界面=" + prepared.ToString() + " 请求=" + requested.ToString() + " 响应=" + responded.ToString() + "（需真登录才有的两项：同一会话=" + sameConv.ToString() + " 收尾=" + finished.ToString() + "） 日志字节=" + log.Length.ToString() + (pass ? " => PASS" : " => FAIL");
            }
            catch (Exception ex)
            {
                return "CLICK-CONV-LOG-TEST => FAIL (" + ex.Message + ")";
            }
        }

        void SideDrag_Started(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
        {
            try
            {
                _sideDragging = true;
                _dragTotal = 0d;
                // A collapsed sidebar starts from 0, so dragging right from the collapsed state
                // grows it from nothing.
                _dragStartWidth = _sideCollapsed ? 0d : Math.Clamp(SideCol.Width.Value, 0d, 420d);
                // MaxValue is a sentinel meaning "no positive width seen yet". SideDrag_Completed
                // checks for it.
                _dragMinActual = double.MaxValue;
                SideDragLog("开始拖 起点宽=" + Math.Round(_dragStartWidth).ToString() + " 收起=" + _sideCollapsed.ToString() + " 窄栏=" + _sideNarrow.ToString());
            }
            catch { }
        }

        /// <summary>
        /// The target is the start width plus the total movement, clamped to [0, 420]. Below
        /// SideNarrowMin the sidebar collapses, below SideFullMin it becomes narrow, and otherwise
        /// it is full. For example, start 0 and +500 gives 420, which is full.
        /// </summary>
        void SideDrag_Delta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            if (!_sideDragging) return;
            try
            {
                // 只信累计位移，不拿分割条实时坐标当基准
                _dragTotal += e.HorizontalChange;
                double target = Math.Clamp(_dragStartWidth + _dragTotal, 0d, 420d);
                if (target < SideNarrowMin)
                {
                    // The collapse and its log line happen once, on the move that crosses below
                    // SideNarrowMin; later moves in that band change nothing.
                    if (!_sideCollapsed)
                    {
                        ApplySideCollapsed(true);
                        SideDragLog("拖动中 到 " + Math.Round(target).ToString() + "px < " + SideNarrowMin.ToString() + " ⇒ 立即收起");
                    }
                }
                else if (target < SideFullMin)
                {
                    if (_sideCollapsed)
                    {
                        // ApplySideWidth clears the collapsed flag and hides the restore button.
                        // The width is set before narrow mode is applied.
                        ApplySideWidth(target);
                        ApplySideNarrow(true);
                        SideDragLog("拖动中 到 " + Math.Round(target).ToString() + "px（" + SideNarrowMin.ToString() + "~" + SideFullMin.ToString() + "）⇒ 展开成窄栏（只留头像）");
                    }
                    else
                    {
                        ApplySideWidth(target);
                        if (!_sideNarrow)
                        {
                            ApplySideNarrow(true);
                            SideDragLog("拖动中 到 " + Math.Round(target).ToString() + "px（" + SideNarrowMin.ToString() + "~" + SideFullMin.ToString() + "）⇒ 切成窄栏（只留头像）");
                        }
                    }
                }
                else if (_sideCollapsed || _sideNarrow)
                {
                    ApplySideWidth(target);
                    ApplySideNarrow(false);
                    SideDragLog("拖动中 回到 " + Math.Round(target).ToString() + "px ≥ " + SideFullMin.ToString() + " ⇒ 完整（头像＋名字＋预览）");
                }
                else
                {
                    // Within the full band, only the width follows the pointer, and no row flags
                    // change.
                    SideCol.Width = new GridLength(target);
                }
                SideDragLog("拖动中 累计位移=" + Math.Round(_dragTotal).ToString() + " 目标宽=" + Math.Round(target).ToString() + " 实际宽=" + Math.Round(SideCol.ActualWidth).ToString() + " 实际收起=" + _sideCollapsed.ToString());
                try
                {
                    // ActualWidth can trail Width until the next layout pass. The smallest
                    // positive value seen is kept only for the completion log.
                    double actual = SideCol.ActualWidth;
                    if (actual > 0d && actual < _dragMinActual) _dragMinActual = actual;
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// The final state comes from ActualWidth and not from the last target, and it is persisted
        /// through the Set* methods. Only the band the sidebar ends in updates its remembered
        /// width, so a collapse keeps both earlier widths for a later restore.
        /// </summary>
        void SideDrag_Completed(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            try
            {
                _sideDragging = false;
                double actual = Math.Round(SideCol.ActualWidth);
                double minActual = _dragMinActual == double.MaxValue ? actual : Math.Round(_dragMinActual);
                // If the sidebar ends collapsed, or is laid out below SideNarrowMin, the drag
                // finishes as a collapse.
                if (_sideCollapsed || SideCol.ActualWidth < SideNarrowMin)
                {
                    SetSideCollapsed(true, true);
                    SideDragLog("拖完 actualWidth=" + actual.ToString() + " 拖动期间最小实际宽=" + minActual.ToString() + " 累计位移=" + Math.Round(_dragTotal).ToString() + " ⇒ 收起");
                }
                else if (SideCol.ActualWidth < SideFullMin)
                {
                    // For example, a narrow end width is clamped into [SideNarrowMin, SideFullMin]
                    // and becomes the width used the next time narrow mode is restored.
                    _lastNarrowWidth = Math.Clamp(SideCol.ActualWidth, SideNarrowMin, SideFullMin);
                    SetSideNarrow(true, true);
                    SideDragLog("拖完 actualWidth=" + actual.ToString() + " 拖动期间最小实际宽=" + minActual.ToString() + " 累计位移=" + Math.Round(_dragTotal).ToString() + " ⇒ 窄栏（只留头像）记住窄宽=" + Math.Round(_lastNarrowWidth).ToString());
                }
                else
                {
                    // For example, an end width of 360 that is at least SideFullMin is stored as
                    // _lastSideWidth = 360, up to the cap of 420.
                    _lastSideWidth = Math.Clamp(SideCol.ActualWidth, SideFullMin, 420d);
                    SetSideNarrow(false, true);
                    SideDragLog("拖完 actualWidth=" + actual.ToString() + " 拖动期间最小实际宽=" + minActual.ToString() + " 累计位移=" + Math.Round(_dragTotal).ToString() + " ⇒ 完整 记住宽=" + Math.Round(_lastSideWidth).ToString());
                }
            }
            catch { }
        }

        /// <summary>
        /// The collapsed flag is cleared but narrow mode is left as it is, so callers follow this
        /// with ApplySideNarrow.
        /// </summary>
        void ApplySideWidth(double width)
        {
            _sideCollapsed = false;
            SideCol.Width = new GridLength(Math.Clamp(width, 0d, 420d));
            try { BtnSideRestore.Visibility = Visibility.Collapsed; } catch { }
        }

        // 双击分割条：回到默认宽的完整卡片
        void SideSplitter_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The handler also fires on single clicks; only a second click in a row resets the
            // sidebar.
            if (e.ClickCount < 2) return;
            try
            {
                _lastSideWidth = SideDefaultWidth;
                // Narrow is cleared before SetSideCollapsed, so ApplySideCollapsed picks
                // _lastSideWidth (the default just set) rather than the narrow width.
                ApplySideNarrow(false);
                SetSideCollapsed(false, true);
                e.Handled = true;
            }
            catch { }
        }

        /// <summary>
        /// The sidebar collapses without saving, so the stored sidebar state is unchanged.
        /// </summary>
        internal void CollapseSideForPreview()
        {
            ApplySideCollapsed(true);
        }

        /// <summary>
        /// A width of 0 or less is ignored. Below WindowNarrowThreshold an expanded sidebar
        /// collapses and is marked as auto-collapsed. Widening again restores it only if that mark
        /// is set, so a collapse the user chose stays. Neither change is saved.
        /// </summary>
        void ApplyWindowWidth(double width)
        {
            try
            {
                if (width <= 0d) return;
                bool narrowWindow = width < WindowNarrowThreshold;
                // Below 560 the chat search button is hidden, whatever the sidebar state.
                try { BtnChatSearch.Visibility = width < 560d ? Visibility.Collapsed : Visibility.Visible; } catch { }
                if (narrowWindow && !_sideCollapsed)
                {
                    _autoCollapsedByWindow = true;
                    ApplySideCollapsed(true);
                    // The restore button is forced hidden again after ApplySideCollapsed has made
                    // it visible, so an automatic collapse shows no restore button.
                    try { BtnSideRestore.Visibility = Visibility.Collapsed; } catch { }
                    SideDragLog("窗口宽=" + Math.Round(width).ToString() + " < " + WindowNarrowThreshold.ToString() + " ⇒ 自动收起会话列表");
                }
                else if (!narrowWindow && _autoCollapsedByWindow)
                {
                    _autoCollapsedByWindow = false;
                    ApplySideCollapsed(false);
                    // ApplySideCollapsed(false) brings back the remembered narrow or full width,
                    // since _sideNarrow was not changed by the auto-collapse.
                    try { BtnSideRestore.Visibility = Visibility.Collapsed; } catch { }
                    SideDragLog("窗口宽=" + Math.Round(width).ToString() + " ≥ " + WindowNarrowThreshold.ToString() + " ⇒ 自动还原会话列表");
                }
            }
            catch { }
        }

        /// <summary>
        /// The first six conversation rows get one solid colour each, in list order. Rows without a
        /// conversation are skipped and do not use up a colour.
        /// </summary>
        internal void SeedPreviewAvatars()
        {
            try
            {
                var colors = new[] { "#E57373", "#64B5F6", "#81C784", "#FFB74D", "#BA68C8", "#4DB6AC" };
                int n = 0;
                foreach (var row in _rows)
                {
                    if (row.Conv == null) continue;
                    row.Conv.AvatarSource = MakeSolidBitmap(colors[n % colors.Length]);
                    n++;
                    // The loop stops after six, so the modulo never wraps and no colour repeats.
                    if (n >= colors.Length) break;
                }
            }
            catch { }
        }

        /// <summary>
        /// A 64 by 64 square is drawn at 96 dpi, so pixels equal DIPs. A colour string that cannot
        /// be parsed throws, and SeedPreviewAvatars' try/catch absorbs that.
        /// </summary>
        static BitmapSource MakeSolidBitmap(string color)
        {
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                dc.DrawRectangle(new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)), null, new Rect(0d, 0d, 64d, 64d));
            }
            var bmp = new RenderTargetBitmap(64, 64, 96d, 96d, PixelFormats.Pbgra32);
            bmp.Render(visual);
            // Freezing makes the bitmap read-only, which lets it be shared by several image
            // controls and used from other threads.
            bmp.Freeze();
            return bmp;
        }
    }
}
