/*
 * Builds a modal form dialog from the JSON template on a quick command, rebuilds the message text
 * from field values and built-in values on every edit, and on confirm places that text in the chat
 * input box. When FormDialogCapturePng is set, the dialog is instead filled with sample values,
 * rendered offscreen to a PNG, and its text is stored in FormDialogCapturedText; FormFillSelfTest
 * uses this path to check several template files. The input box's Ctrl+V and Enter keys are
 * handled here, sending clipboard images or files or triggering a send. The screenshot flow runs a
 * capture overlay, then an editor, then copies, saves, attaches or sends the image as a
 * timestamped PNG. One attached image at a time is tracked in _pendingShotPath and shown in the
 * pending-image panel, and replacing or removing it deletes the earlier file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TelveVo.Shared;

namespace TelveVo.Client;

public partial class MainWindow : Window
{
    /// <summary>
    /// Parses cmd.FormJson into a FormDef and builds the whole dialog in code. Every input rebuilds
    /// the preview when it changes, so the preview always matches what the OK button would produce.
    /// </summary>
    private void OpenFormDialog(QuickCommandDto cmd)
    {
            FormDef? def;
            try
            {
                // A malformed template throws here, and the catch reports it and returns before
                // any window is created.
                def = JsonSerializer.Deserialize<FormDef>(cmd.FormJson, FileJsonOpts);
            }
            catch (Exception ex)
            {
                MessageBox.Show("表单模板坏了：" + ex.Message, "未名云·枢");
                return;
            }
            // A template with no fields would give a dialog with nothing to fill, so it is refused
            // the same way.
            if (def == null || def.Fields.Count == 0)
            {
                MessageBox.Show("这个表单是空的", "未名云·枢");
                return;
            }

            var me = App.Api.Me;
            var now = DateTime.Now;
            // These built-in values are seeded into every build, so a template can use the store,
            // the user and the date without defining fields for them. A blank store name or a null
            // user falls back to a default. Example: the fifth day of month 3 gives "3.5", with no
            // zero padding.
            var builtins = new Dictionary<string, string>
            {
                ["_门店"] = string.IsNullOrWhiteSpace(me?.StoreName) ? "本店" : me!.StoreName,
                ["_我"] = me?.DisplayName ?? "我",
                ["_今天"] = now.ToString("yyyy-MM-dd"),
                ["_今天月日"] = $"{now.Month}.{now.Day}"
            };

            // Owner is set only when the main window is visible, because WPF throws when the owner
            // is a window that has never been shown.
            var dlg = new Window
            {
                Title = def.Title,
                Width = 560,
                Height = 640,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = IsVisible ? this : null,
                Background = Brushes.White,
                ShowInTaskbar = false,
                FontFamily = new FontFamily("Microsoft YaHei UI, Microsoft YaHei")
            };

            // DockPanel order matters here. The header is docked top. The buttons are docked
            // bottom first and the preview second, so the preview sits just above the buttons. The
            // scroll area is added last and fills the remaining middle space.
            var root = new DockPanel { Margin = new Thickness(18) };

            // ---- 顶：标题 ----
            var hdr = new StackPanel();
            hdr.Children.Add(new TextBlock
            {
                Text = def.Title + "　（发给机器人：" + def.Bot + "）",
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1F2733"))
            });
            hdr.Children.Add(new TextBlock
            {
                Text = "填完自动生成规范格式 —— 不用手打、不用删示例、不会格式错。",
                FontSize = 11.5,
                Margin = new Thickness(0, 4, 0, 12),
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#8B97A5"))
            });
            DockPanel.SetDock(hdr, Dock.Top);
            root.Children.Add(hdr);

            // ---- 底：按钮 ----
            var btns = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 12, 0, 0)
            };
            var btnCancel = new Button { Content = "取消", Width = 84, Height = 34, Margin = new Thickness(0, 0, 10, 0), Style = (Style)FindResource("QuickBtn") };
            var btnOk = new Button { Content = "填入输入框", Width = 120, Height = 34, Style = (Style)FindResource("MainBtn") };
            btns.Children.Add(btnCancel);
            btns.Children.Add(btnOk);
            DockPanel.SetDock(btns, Dock.Bottom);
            root.Children.Add(btns);

            // ---- 底上面：实时预览（用户点的就是它）----
            var preview = new TextBox
            {
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                AcceptsReturn = true,
                Height = 190,
                FontFamily = new FontFamily("Consolas, Microsoft YaHei UI"),
                FontSize = 12.5,
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F7F9FB")),
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D7DEE6")),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            var previewPanel = new StackPanel();
            previewPanel.Children.Add(new TextBlock
            {
                Text = "↓ 这就是将要发进群里的内容（机器人一定认得）",
                FontSize = 11.5,
                Margin = new Thickness(0, 8, 0, 4),
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#8B97A5"))
            });
            previewPanel.Children.Add(preview);
            DockPanel.SetDock(previewPanel, Dock.Bottom);
            root.Children.Add(previewPanel);

            // ---- 中：字段区，用滚动条收纳 ----
            var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            var stack = new StackPanel();

            // Pairs each field with its control in template order. The preview lambdas close over
            // this list, so every later rebuild sees all rows.
            var inputs = new List<(FormField Field, Control Input)>();
            foreach (var f in def.Fields)
            {
                var grid = new Grid { Margin = new Thickness(0, 0, 0, 10) };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var lab = new TextBlock
                {
                    Text = f.Label + (f.Required ? " *" : ""),
                    FontSize = 13,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextAlignment = TextAlignment.Right,
                    Margin = new Thickness(0, 0, 10, 0),
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#46525F"))
                };
                Grid.SetColumn(lab, 0);
                grid.Children.Add(lab);

                // 字段自动化 ID 用「界面出现顺序」——UIA 里叫 TxtFormField_1 … TxtFormField_N。
                int formFieldUiaIndex = def.Fields.IndexOf(f) + 1;
                Control input;
                // A select field with an empty options list falls through to a plain text box.
                if (f.Type == "select" && f.Options.Count > 0)
                {
                    var combo = new ComboBox { FontSize = 13, Height = 32 };
                    foreach (var o in f.Options)
                        combo.Items.Add(string.IsNullOrEmpty(o) ? CardComboSentinel : o);
                    // The first option is preselected. ReadInput treats index 0 as no choice, so
                    // an untouched combo gives an empty value. This runs before the handler is
                    // attached, so it does not trigger a rebuild.
                    combo.SelectedIndex = 0;
                    input = combo;
                    AutomationProperties.SetAutomationId(combo, "TxtFormField_" + formFieldUiaIndex.ToString());
                    AutomationProperties.SetName(combo, f.Label);
                }
                else
                {
                    var tb = new TextBox { FontSize = 13, Height = 32, Padding = new Thickness(8, 5, 8, 5) };
                    // A date field with a blank default starts at today in yyyy-MM-dd form; every
                    // other field takes f.Default unchanged.
                    tb.Text = f.Type == "date" && string.IsNullOrWhiteSpace(f.Default)
                        ? now.ToString("yyyy-MM-dd")
                        : f.Default;
                    input = tb;
                    AutomationProperties.SetAutomationId(tb, "TxtFormField_" + formFieldUiaIndex.ToString());
                    AutomationProperties.SetName(tb, f.Label);
                }
                input.Tag = f;
                Grid.SetColumn(input, 1);
                grid.Children.Add(input);

                // Handlers are attached after the initial text and selection are set, so building
                // the rows never triggers a partial rebuild.
                if (input is TextBox tbox)
                    tbox.TextChanged += (_, __) => preview.Text = BuildFromForm(def, inputs, builtins);
                if (input is ComboBox cbox)
                    cbox.SelectionChanged += (_, __) => preview.Text = BuildFromForm(def, inputs, builtins);

                inputs.Add((f, input));
                stack.Children.Add(grid);
            }
            scroll.Content = stack;
            root.Children.Add(scroll);

            // The first preview is built once all rows exist, because the handlers only fire on
            // later edits.
            preview.Text = BuildFromForm(def, inputs, builtins);

            btnCancel.Click += (_, __) => dlg.Close();
            btnOk.Click += (_, __) =>
            {
                // The text is rebuilt here, not read from the preview. Only a blank result is
                // rejected and reported as unfilled required fields; any non-blank text is
                // accepted.
                var text = BuildFromForm(def, inputs, builtins);
                if (string.IsNullOrWhiteSpace(text))
                {
                    MessageBox.Show("必填项没填完", "未名云·枢");
                    return;
                }
                // The sentinel is stripped again before the text reaches TxtInput. The caret moves
                // to the end so typing continues after the inserted text.
                TxtInput.Text = text.Replace(CardComboSentinel, "");
                TxtInput.CaretIndex = TxtInput.Text.Length;
                dlg.Close();
                TxtInput.Focus();
            };

            // Capture mode: the dialog is never shown, and control returns to the caller with the
            // text and image already produced.
            if (FormDialogCapturePng != null)
            {
                // 自测：把每个字段填成和示例一模一样的样子，截成图再关掉
                foreach (var (f, box) in inputs)
                {
                    // Sample values are chosen as follows. A select takes its first non-blank
                    // option. A date takes today. Any other field gets "测" followed by its label,
                    // so a field labelled X becomes "测X".
                    string v = f.Type == "select"
                        ? f.Options.FirstOrDefault(o => !string.IsNullOrWhiteSpace(o)) ?? ""
                        : f.Type == "date" ? now.ToString("yyyy-MM-dd") : "测" + f.Label;
                    if (box is TextBox tb2) tb2.Text = v;
                    else if (box is ComboBox cb)
                    {
                        // A select whose options are all blank yields v = "". The combo holds the
                        // sentinel, not "", so IndexOf returns -1 and the selection stays at index
                        // 0.
                        int idx = cb.Items.IndexOf(v);
                        if (idx >= 0) cb.SelectedIndex = idx;
                    }
                }
                preview.Text = BuildFromForm(def, inputs, builtins);
                // The content is assigned but the window is never shown. Measure, Arrange and
                // UpdateLayout at a fixed 560×640 lay out the tree so RenderTargetBitmap at 96 DPI
                // can draw it at the dialog's nominal size.
                dlg.Content = root;
                root.Measure(new Size(560, 640));
                root.Arrange(new Rect(0, 0, 560, 640));
                root.UpdateLayout();
                try
                {
                    var bmp = new RenderTargetBitmap(560, 640, 96, 96, PixelFormats.Pbgra32);
                    bmp.Render(root);
                    var enc = new PngBitmapEncoder();
                    enc.Frames.Add(BitmapFrame.Create(bmp));
                    // Any failure while rendering, creating the folder or writing the file is
                    // swallowed, so the captured text below is still recorded.
                    Directory.CreateDirectory(Path.GetDirectoryName(FormDialogCapturePng)!);
                    using (var fs = File.Create(FormDialogCapturePng)) enc.Save(fs);
                }
                catch { }
                // The caller reads this field after the method returns; ShowDialog is never
                // reached in this mode.
                FormDialogCapturedText = preview.Text;
                return;
            }

            dlg.Content = root;
            dlg.ShowDialog();
    }

    /// <summary>
    /// For each case, reads a template file from baseDir, fills in the user-name placeholder, and
    /// runs OpenFormDialog in capture mode. It then checks the captured text and returns a one-line
    /// report ending in PASS or FAIL.
    /// </summary>
    internal string FormFillSelfTest(string baseDir, string pngOut)
    {
        // 6个真实表单：依次弹、填上占位符、截图、看输出。
        // "应用"是 OpenFormDialog 不变——只有读模板的方式变了（读文件 = 应用里选一次）
        var cases = new[]
        {
            ("dryrun-永州-安安.json",      "安安", 16, "邀约客服安安"),
            ("dryrun-永州-乐乐.json",      "乐乐", 16, "邀约客服乐乐"),
            ("dryrun-祁阳-宁宁.json",      "宁宁", 15, "邀约客服宁宁"),
            ("dryrun-郴州-悦悦.json",      "悦悦", 19, "邀约客服悦悦"),
            ("dryrun-郴州-朵朵.json",      "朵朵", 19, "邀约客服朵朵"),
            ("dryrun-岳阳-欣欣.json",      "欣欣", 16, "邀约客服欣欣"),
        };
        // Each tuple holds: the file name, the name substituted for the {_我} placeholder, the
        // minimum line count, and a text the output must contain.
        bool allOk = true;
        var report = new System.Text.StringBuilder();
        foreach (var (file, myName, expectLines, knownChecker) in cases)
        {
            string path = Path.Combine(baseDir, file);
            if (!File.Exists(path)) { allOk = false; report.Append($"{myName}=缺文件; "); continue; }
            // The name is replaced textually before deserialization. The other built-ins are
            // supplied by OpenFormDialog at build time.
            string wrapper = File.ReadAllText(path, System.Text.Encoding.UTF8)
                .Replace("{_我}", myName); // 只有用户名由运行时给的
            // The text is reset for each case, so a case that captures nothing is checked against
            // an empty string rather than the previous output.
            FormDialogCapturedText = null;
            // Only one case writes to pngOut; the others write to temp files. The final screenshot
            // check therefore reflects that one case only.
            FormDialogCapturePng = myName == "欣欣" ? pngOut
                : Path.Combine(Path.GetTempPath(), "obderel-formcap-" + myName + ".png");
            try
            {
                OpenFormDialog(new QuickCommandDto { Id = 0, Label = "📞 邀约接龙（表单）", FormJson = wrapper, BotName = "机器人" });
            }
            catch (Exception ex) { allOk = false; report.Append($"{myName}=异常({ex.GetType().Name}); "); continue; }
            finally { FormDialogCapturePng = null; }

            string txt = FormDialogCapturedText ?? "";
            bool hasChecker = txt.Contains(knownChecker);
            // The regex \{[^}]+\} flags any placeholder left in braces with at least one character
            // inside.
            bool noPlaceholderLeft = !System.Text.RegularExpressions.Regex.IsMatch(txt, @"\{[^}]+\}");
            bool hasOver16 = txt.Contains("测预约拍摄日期");
            // Splitting on '\n' gives one piece more than there are newlines. Example: text with
            // 15 newlines gives 16 pieces, which meets an expectLines of 16.
            bool linesOk = txt.Split('\n').Length >= expectLines;
            bool pass = hasChecker && noPlaceholderLeft && hasOver16 && linesOk;
            allOk &= pass;
            report.Append($"{myName}({expectLines}项)={(pass ? "PASS" : "FAIL")} 行数={txt.Split('\n').Length}; ");
        }
        report.Append($"截图={(File.Exists(pngOut) ? "有" : "无")}");
        // Concatenating the StringBuilder with a string calls its ToString.
        return report + (allOk ? " => PASS" : " => FAIL");
    }

    /// <summary>
    /// Only TextBox and ComboBox inputs are created, and anything other than a ComboBox is cast to
    /// TextBox. A combo gives its item text only when the selected index is above 0; a null TextBox
    /// text becomes "".
    /// </summary>
    private static string ReadInput(Control c)
    {
        if (c is ComboBox cb)
            return cb.SelectedIndex > 0 ? cb.SelectedItem?.ToString() ?? "" : ""; // 第0项是占位
        return ((TextBox)c).Text ?? "";
    }

    private static string BuildFromForm(
        FormDef def,
        List<(FormField Field, Control Input)> inputs,
        Dictionary<string, string> builtins)
    {
        // Copies the built-ins so that field values written during one build never leak into the
        // shared dictionary. A field key equal to a built-in key overrides it for that build.
        var vals = new Dictionary<string, string>(builtins);
        foreach (var (f, box) in inputs)
            vals[f.Key] = ReadInput(box);
        return def.Build(vals).Replace(CardComboSentinel, "");
    }
    // 输入框：回车发送（可配置），换行键另算。用 PreviewKeyDown，否则发不出去
    private async void TxtInput_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // 剪贴板里是图（截图工具/微信复制）：直接发出去，像微信那样粘进去就成
        if (e.Key == Key.V && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
        {
            // An image is checked before a file list. If the clipboard holds neither, the event
            // stays unhandled and the TextBox pastes normally.
            if (Clipboard.ContainsImage())
            {
                e.Handled = true;
                await SendClipboardImageAsync();
                return;
            }
            if (Clipboard.ContainsFileDropList())
            {
                var files = Clipboard.GetFileDropList();
                // An empty file list is likewise left to the default paste.
                if (files.Count > 0)
                {
                    e.Handled = true;
                    await SendFilesAsync(files.Cast<string>().ToArray());
                }
            }
            // Returns in every Ctrl+V case, so a paste never falls through to the Enter logic
            // below.
            return;
        }

        if (e.Key != Key.Enter) return;
        // With EnterToSend on, Enter and Ctrl+Enter send and Shift+Enter inserts a newline. With
        // it off, only combinations that include Ctrl send.
        bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        // 回车发送模式：回车发、Shift+回车换行；否则 Ctrl+回车发
        if (App.Ui.EnterToSend ? !shift : ctrl)
        {
            // Marking the event handled stops the TextBox from inserting the newline that Enter
            // would otherwise add.
            e.Handled = true;
            BtnSend_Click(sender, e);
        }
    }

    // 把剪贴板里的图存成文件再发。截图工具/微信复制的都是位图数据，先落盘才有地址可发
    private async Task SendClipboardImageAsync()
    {
        if (_currentConvId == 0) { MessageBox.Show("先在左边选一个会话", "未名云·枢"); return; }
        try
        {
            var path = ClipboardImageToTempPng();
            // A null path ends the paste silently, with no status change.
            if (path == null) return;
            LblStatusBar.Text = "已把剪贴板里的图存下来，正在发送…";
            await SendFilesAsync(new[] { path });
        }
        catch (Exception ex)
        {
            MessageBox.Show("粘贴图片失败：" + ex.Message, "未名云·枢", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void BtnScreenshot_Click(object sender, RoutedEventArgs e)
    {
        BeginScreenshotCapture();
    }

    // ---- 截图：抓屏 -> 选区 -> 编辑预览(复制/保存/放进输入框/发送/重选) ----

    /// <summary>截图抓屏功能</summary>
    private void BeginScreenshotCapture()
    {
        try
        {
            // Any running poll timer is stopped and released before a new capture begins.
            _shotPollTimer?.Stop();
            _shotPollTimer = null;

            var bmp = Services.ScreenshotOverlay.CaptureVirtualScreen();
            var overlay = new Services.ScreenshotOverlay(bmp);
            BitmapSource? cropped = null;
            // ShowDialog blocks until the overlay closes, and Result is read at that point. A null
            // result means nothing was captured, and the flow ends.
            overlay.Closed += (_, __) => { cropped = overlay.Result; };
            overlay.ShowDialog();
            if (cropped == null) return;

            var sel = overlay.SelectionPixels;
            // An empty selection becomes a rectangle the size of the cropped image. The editor
            // receives the full captured bitmap together with the selection in pixel coordinates.
            if (sel.IsEmpty)
                sel = new Rect(0, 0, cropped.PixelWidth, cropped.PixelHeight);

            var editor = new Services.ScreenshotEditorWindow(bmp, sel);
            editor.ShowDialog();
            var result = editor.Result;

            if (result == null) return;
            switch (result.Action)
            {
                // Reselect restarts the whole flow by recursion, adding one call frame per
                // reselect.
                case Services.ShotEditorAction.Reselect:
                    BeginScreenshotCapture();
                    break;

                case Services.ShotEditorAction.Copy:
                    if (result.Image != null) CopyShotToClipboard(result.Image);
                    break;
                case Services.ShotEditorAction.Save:
                    if (result.Image != null) SaveShotToPictures(result.Image);
                    break;
                case Services.ShotEditorAction.Complete:
                    if (result.Image != null) AttachShotImage(result.Image);
                    break;
                // The image is first saved to a temp file. Without a selected conversation it is
                // put on the clipboard instead of sent. Otherwise the send runs without being
                // awaited, and SendShotNowAsync catches its own send errors.
                case Services.ShotEditorAction.SendNow:
                    if (result.Image != null)
                    {
                        var path = SaveShotToTemp(result.Image);
                        if (path != null)
                        {
                            if (_currentConvId == 0)
                            {
                                try { Services.MessageClipboard.PackImageFile(path); } catch { }
                                break;
                            }
                            _ = SendShotNowAsync(path);
                        }
                    }
                    break;
            }
        }
        catch { }
    }

    /// <summary>
    /// The file name includes milliseconds, so saves in different milliseconds get distinct names;
    /// File.Create overwrites a same-named file. Returns null on any failure.
    /// </summary>
    private string? SaveShotToTemp(BitmapSource bmp)
    {
        try
        {
            var dir = Path.Combine(Path.GetTempPath(), "TelveVo", "shots");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "shot-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".png");
            using var fs = File.Create(path);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            enc.Save(fs);
            return path;
        }
        catch { return null; }
    }

    private void CopyShotToClipboard(BitmapSource bmp)
    {
        // Copying goes through a temp PNG file, and PackImageFile receives the file path rather
        // than the bitmap.
        var path = SaveShotToTemp(bmp);
        if (path == null) { LblStatusBar.Text = "复制失败：保存临时图失败"; return; }
        try
        {
            Services.MessageClipboard.PackImageFile(path);
            LblStatusBar.Text = "截图已复制到剪贴板";
        }
        catch (Exception ex) { LblStatusBar.Text = "复制失败：" + ex.Message; }
    }

    /// <summary>
    /// Saves under a subfolder of the user's Pictures folder, with a name resolved to the second.
    /// The status bar reports the path or the error.
    /// </summary>
    private string? SaveShotToPictures(BitmapSource bmp)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "未名云截图");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "截图-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".png");
            using var fs = File.Create(path);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            enc.Save(fs);
            LblStatusBar.Text = "截图已保存：" + path;
            return path;
        }
        catch (Exception ex) { LblStatusBar.Text = "保存失败：" + ex.Message; return null; }
    }

    private async Task SendShotNowAsync(string path)
    {
        // _busy prevents a second send from starting during a send, and the Send button stays
        // disabled until finally restores both.
        if (_busy || _currentConvId == 0) return;
        _busy = true;
        try
        {
            BtnSend.IsEnabled = false;
            await SendFilesAsync(new[] { path });
            LblStatusBar.Text = "截图已发送";
        }
        catch (Exception ex)
        {
            LblStatusBar.Text = "截图发送失败：" + ex.Message;
        }
        finally
        {
            _busy = false;
            BtnSend.IsEnabled = true;
        }
    }

    /// <summary>
    /// If the folder cannot be created, the error is ignored here and File.Create fails instead,
    /// which returns silently without a status message.
    /// </summary>
    internal void AttachShotImage(BitmapSource bmp)
    {
        var dir = Path.Combine(Path.GetTempPath(), "TelveVo", "shots");
        try { Directory.CreateDirectory(dir); } catch { }
        var path = Path.Combine(dir, "shot-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".png");
        try
        {
            using (var fs = File.Create(path))
            {
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(bmp));
                enc.Save(fs);
            }
        }
        catch { return; }

        if (_currentConvId == 0)
        {
            // 没选会话时：别发出去，就放剪贴板，粘到哪都行（输入框、评价框）。
            try { Services.MessageClipboard.PackImageFile(path); } catch { }
            return;
        }

        AttachShotPath(path);
    }

    private void AttachShotPath(string path)
    {
        // 丢掉上一张还没发的（只是换了一张图，不是放弃）
        try { if (!string.IsNullOrWhiteSpace(_pendingShotPath) && File.Exists(_pendingShotPath)) File.Delete(_pendingShotPath); } catch { }
        // The path is recorded before the preview loads, so it stays pending even if the preview
        // below fails.
        _pendingShotPath = path;

        try
        {
            var img = new BitmapImage();
            img.BeginInit();
            // OnLoad reads the whole file at EndInit so the file is not kept locked and
            // ClearPendingShot can delete it later. IgnoreImageCache forces a fresh read. Freeze
            // makes the image immutable.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            img.UriSource = new Uri(path);
            img.EndInit();
            img.Freeze();
            ImgPendingShot.Source = img;
            PnlPendingShot.Visibility = Visibility.Visible;
        }
        catch { }

        LblStatusBar.Text = "截图已放进输入框，可直接加字后发送（也可以点删除）";
    }

    /// <summary>把剪贴板里的图放进输入框，等待发送</summary>
    private void CaptureClipboardImageToInput()
    {
        // Without a selected conversation this does nothing, unlike AttachShotImage, which puts
        // the image on the clipboard.
        if (_currentConvId == 0) return;
        string? path = ClipboardImageToTempPng();
        if (path == null)
        {
            return;
        }
        AttachShotPath(path);
    }

    private void BtnRemovePendingShot_Click(object sender, RoutedEventArgs e)
    {
        ClearPendingShot(deleteFile: true);
    }

    private void ClearPendingShot(bool deleteFile)
    {
        // The field is cleared before the UI is touched, so the image no longer counts as pending
        // even if hiding the panel throws. The file is deleted only when deleteFile is true, which
        // the remove button passes.
        string? path = _pendingShotPath;
        _pendingShotPath = null;
        try
        {
            PnlPendingShot.Visibility = Visibility.Collapsed;
            ImgPendingShot.Source = null;
        }
        catch { }
        if (deleteFile && !string.IsNullOrWhiteSpace(path))
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
    }
}
