/*
 * Builds the local settings dialog: close-to-tray, notification mode, Enter-to-send, notification
 * sound, background theme, and disk usage with cleanup. A theme takes effect and is saved as soon
 * as its radio is clicked. The other options are written to App.Ui only when Save is clicked. The
 * storage section shares the buckets list among three local functions. Load measures on a worker
 * thread and then calls Render, which rebuilds the rows and totals. Clear filters the buckets,
 * asks for confirmation, deletes each directory off the UI thread, then calls Load again.
 * btnClearCache and resultLine are declared as null! before those functions and assigned further
 * down, before Load first runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using TelveVo.Client.Assets;
using TelveVo.Client.Services;
using TelveVo.Shared;

namespace TelveVo.Client;

public partial class MainWindow
{
void OpenSettings()
    {
        var dlg = ModalDialog.Create("设置", 540, 600, 460, 460);

        var root = new StackPanel();
        root.Children.Add(new TextBlock { Text = "设置 · 这台电脑上的软件", FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("PrimaryBrush") });
        root.Children.Add(new TextBlock { Text = "发消息、出现通知气泡都会一直跑 —— 想让它安安静静待着就关掉。这些设置只在这台电脑上生效，不会影响旁人。", FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 14), Foreground = (Brush)FindResource("MutedBrush") });

        // 关闭窗口
        var cbClose = new CheckBox { Content = "  点窗口右上角的「×」时，最小化到右下角托盘继续跑（关掉就彻底退出）", IsChecked = App.Ui.CloseToTray, Margin = new Thickness(0, 0, 0, 10), Foreground = (Brush)FindResource("TextBrush") };
        AutomationProperties.SetName(cbClose, "点窗口右上角的「×」时，最小化到右下角托盘继续跑");
        root.Children.Add(cbClose);

        // 桌面通知
        var t1 = new TextBlock { Text = "出现通知气泡的时机", FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("TextBrush"), Margin = new Thickness(0, 4, 0, 6) };
        root.Children.Add(t1);
        // NotifyMode 2 means every message, 1 only mentions, and 0 none. A stored value outside
        // these leaves all three radios unchecked.
        var rbNotifyAll = new RadioButton { Content = "有新消息就出现（除了你正对着看的那个聊天）", GroupName = "notify", IsChecked = App.Ui.NotifyMode == 2, Margin = new Thickness(0, 2, 0, 0), Foreground = (Brush)FindResource("TextBrush") };
        AutomationProperties.SetName(rbNotifyAll, "有新消息就出现");
        root.Children.Add(rbNotifyAll);
        var rbNotifyOnlyAt = new RadioButton { Content = "只有「有人 @ 你」的消息才出现", GroupName = "notify", IsChecked = App.Ui.NotifyMode == 1, Margin = new Thickness(0, 2, 0, 0), Foreground = (Brush)FindResource("TextBrush") };
        AutomationProperties.SetName(rbNotifyOnlyAt, "只有「有人 @ 你」的消息才出现");
        root.Children.Add(rbNotifyOnlyAt);
        var rbNotifyOff = new RadioButton { Content = "不出现气泡（未读的数字照样在）", GroupName = "notify", IsChecked = App.Ui.NotifyMode == 0, Margin = new Thickness(0, 2, 0, 10), Foreground = (Brush)FindResource("TextBrush") };
        AutomationProperties.SetName(rbNotifyOff, "不出现气泡");
        root.Children.Add(rbNotifyOff);

        // 按 Enter
        var cbEnter = new CheckBox { Content = "  按 Enter 直接发送（关掉的话就用「Ctrl+Enter 发送、Enter 换行」）", IsChecked = App.Ui.EnterToSend, Margin = new Thickness(0, 6, 0, 14), Foreground = (Brush)FindResource("TextBrush") };
        AutomationProperties.SetName(cbEnter, "按 Enter 直接发送");
        root.Children.Add(cbEnter);

        // 消息提示音
        var cbSound = new CheckBox { Content = "  有人给你发消息的时候，响一声", IsChecked = App.Ui.NotifySoundEnabled, Margin = new Thickness(0, 0, 0, 8), Foreground = (Brush)FindResource("TextBrush") };
        AutomationProperties.SetName(cbSound, "有人给你发消息的时候响一声");
        root.Children.Add(cbSound);

        // Pairs each sound radio with its sound key. Both the preview handler and Save read the
        // checked entry from this list.
        var soundRadios = new List<(RadioButton Rb, string Key)>();

        void PreviewNotifySound(object sender, RoutedEventArgs _)
        {
            // If no radio is checked, FirstOrDefault returns a default tuple whose Key is null, so
            // the preview falls back to "ding".
            var key = soundRadios.FirstOrDefault(r => r.Rb.IsChecked == true).Key ?? "ding";
            // Stop is called first so the previous preview does not play at the same time as the
            // new one.
            NotifySound.Stop();
            NotifySound.Play(key);
        }

        var soundBox = new StackPanel { Margin = new Thickness(24, 0, 0, 14) };
        root.Children.Add(soundBox);
        foreach (var snd in NotifySound.All)
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 5), MaxWidth = 460 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // A radio starts checked only when its key equals the stored key. If the stored key
            // matches no sound, none start checked.
            var rb = new RadioButton { GroupName = "notifySound", IsChecked = App.Ui.NotifySoundKey == snd.Key, VerticalAlignment = VerticalAlignment.Center, Foreground = (Brush)FindResource("TextBrush") };
            AutomationProperties.SetName(rb, $"消息提示音「{snd.Name}」");
            row.Children.Add(rb);
            var nameT = new TextBlock { Text = snd.Name, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center, Foreground = (Brush)FindResource("TextBrush"), TextTrimming = TextTrimming.CharacterEllipsis };
            Grid.SetColumn(nameT, 1); row.Children.Add(nameT);
            var pv = new Button { Content = "试听", FontSize = 11.5, Padding = new Thickness(8, 0, 8, 0), Height = 26 };
            AutomationProperties.SetName(pv, $"试听「{snd.Name}」");
            var key = snd.Key;
            // The Try button plays this row's sound without changing the selection.
            pv.Click += (_, _) => { NotifySound.Stop(); NotifySound.Play(key); };
            Grid.SetColumn(pv, 2); row.Children.Add(pv);
            // Clicking a radio also plays the sound it just selected.
            rb.Click += PreviewNotifySound;   // 点到哪个响哪个
            soundRadios.Add((rb, snd.Key));
            soundBox.Children.Add(row);
        }

        root.Children.Add(new TextBlock { Text = "背景", FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("TextBrush"), Margin = new Thickness(0, 0, 0, 6) });
        var themeBox = new StackPanel { Margin = new Thickness(0, 0, 0, 4) };
        root.Children.Add(themeBox);
        // Theme.Ordered sets the display order, and Theme.All supplies each key's definition.
        foreach (var key in Theme.Ordered)
        {
            var def = Theme.All[key];
            var row = new Grid { Margin = new Thickness(0, 0, 0, 5), MaxWidth = 460 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var rb = new RadioButton { GroupName = "theme", IsChecked = App.Ui.Theme == key, VerticalAlignment = VerticalAlignment.Center, Foreground = (Brush)FindResource("TextBrush") };
            AutomationProperties.SetName(rb, $"背景「{def.Name}」");
            row.Children.Add(rb);
            var nameT = new TextBlock { Text = def.Name, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center, Foreground = (Brush)FindResource("TextBrush"), TextTrimming = TextTrimming.CharacterEllipsis };
            Grid.SetColumn(nameT, 1); row.Children.Add(nameT);
            var sample = new Border { Width = 48, Height = 34, CornerRadius = new CornerRadius(6), Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center, BorderThickness = new Thickness(1),
                Background = new LinearGradientBrush((Color)ColorConverter.ConvertFromString(def.FromA), (Color)ColorConverter.ConvertFromString(def.FromB), 0.35)
            };
            // FindResource throws when a key is missing. The catch then leaves the sample without
            // a border brush.
            try { sample.BorderBrush = (Brush)FindResource("Line"); } catch { }
            var glassStyle = FindResource(def.GlassStyle) as Style;
            try
            {
                // The resource key comes from the theme key: "starmoon" maps to StarMoonBase,
                // "custom" to CustomBase, and a numeric key like "3" to Theme3Base. Any other key
                // makes int.Parse throw, and the catch keeps the FromA/FromB gradient set above.
                var baseName = key == "starmoon" ? "StarMoonBase" : key == "custom" ? "CustomBase" : $"Theme{int.Parse(key)}Base";
                sample.Background = new LinearGradientBrush(
                    (Color)ColorConverter.ConvertFromString((string)FindResource(baseName)),
                    (Color)ColorConverter.ConvertFromString((string)FindResource("CanvasBase")), 0.35) { Opacity = 0.78 };
            }
            catch { }
            var snap = new Border { Width = 16, Height = 11, CornerRadius = new CornerRadius(4), Style = glassStyle, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 4, 4), IsHitTestVisible = false };
            // A translucent tint is chosen by key and layered under the small glass sample, which
            // sits in the bottom-right corner.
            var tone = new System.Windows.Shapes.Rectangle { IsHitTestVisible = false,
                Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(key == "custom" ? "#40182234" : key == "starmoon" ? "#40282E60" : "#1AFEFEFE"))
            };
            sample.Child = new Grid { Children = { tone, snap } };
            Grid.SetColumn(sample, 2);
            row.Children.Add(sample);
            // The theme is saved and applied right away, separately from Save, so closing the
            // dialog without saving does not undo a theme change.
            rb.Click += (_, _) => { App.Ui.Theme = key; App.Ui.Save(); Theme.Apply(key); LblStatusBar.Text = "背景已换成「" + App.Ui.Current.Name + "」"; };
            themeBox.Children.Add(row);
        }

        root.Children.Add(new TextBlock { Text = "这台电脑上文件占的地方", FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("TextBrush"), Margin = new Thickness(0, 12, 0, 6) });
        root.Children.Add(new TextBlock { Text = "软件为了显示得快、不用每次重新下载，会把看过的图片、收到的文件留在这台电脑上。\n下面是它们一共占了多少。★ 想省硬盘就点「清理」—— 清理不会丢任何东西：聊天记录在服务器上，文件删了也能再下载回来。", FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12), Foreground = (Brush)FindResource("MutedBrush") });

        var rowsBox = new StackPanel();
        root.Children.Add(rowsBox);

        var cacheTotal = new TextBlock { FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0), Foreground = (Brush)FindResource("SubTextBrush") };
        root.Children.Add(cacheTotal);
        // Holds the last measurement, shared by Render, Clear and Load.
        List<StorageBucket> buckets = [];
        Button btnClearCache = null!;
        TextBlock resultLine = null!;

        void Render()
        {
            rowsBox.Children.Clear();
            long cacheBytes = 0, downBytes = 0;
            foreach (var b in buckets)
            {
                // Download buckets always add to downBytes. Other buckets add to cacheBytes only
                // when clearable. Example: a clearable image cache of 30 MB, a non-clearable
                // bucket of 5 MB and downloads of 12 MB give cache 30 MB and downloads 12 MB.
                if (b.IsDownloads) downBytes += b.Bytes; else if (b.Clearable) cacheBytes += b.Bytes;

                var line = new Grid { Margin = new Thickness(0, 0, 0, 7) };
                line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var nameBox = new StackPanel { MaxWidth = 1180 };
                nameBox.Children.Add(new TextBlock { Text = b.Name, FontSize = 13, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1F2733")) });
                nameBox.Children.Add(new TextBlock { Text = b.Detail + (b.Clearable ? "" : "　（不能清理）"), FontSize = 10.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 12, 0), Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#9AA5B1")) });
                Grid.SetColumn(nameBox, 0);
                line.Children.Add(nameBox);

                // The file count is added on a second line only when Files is above zero. Sizes
                // that cannot be cleared are shown in grey.
                var size = new TextBlock { Text = SizeText(b.Bytes) + (b.Files > 0 ? $"\n{b.Files} 个文件" : ""), FontSize = 12.5, TextAlignment = TextAlignment.Right, TextWrapping = TextWrapping.Wrap, MinWidth = 110, VerticalAlignment = VerticalAlignment.Center, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(b.Clearable ? "#1A6B47" : "#9AA5B1")) };
                Grid.SetColumn(size, 1);
                line.Children.Add(size);

                rowsBox.Children.Add(line);
            }
            cacheTotal.Text = $"本机缓存一共占用：★ {SizeText(cacheBytes)}（清理后会自动重新下载）\n" + $"别人发给你、已下载的文件：{SizeText(downBytes)}";
            AutomationProperties.SetName(cacheTotal, cacheTotal.Text);
            // The cache button is enabled only when there are clearable non-download bytes. The
            // downloads button is never disabled here, and Clear reports when there is nothing to
            // remove.
            btnClearCache.IsEnabled = cacheBytes > 0;
        }

        async void Load()
        {
            // MeasureStorage runs on a worker thread. The await returns to the UI thread, so
            // replacing buckets and calling Render touch the controls safely.
            var m = await Task.Run(MeasureStorage);
            buckets.Clear(); buckets.AddRange(m);
            Render();
        }

        async void Clear(bool downloads)
        {
            // The updater check applies only to cache clearing, never to downloads.
            var updaterBusy = !downloads && UpdaterIsRunning();
            // A bucket is selected when it is clearable, in the requested category and non-empty.
            // While the updater runs, the bucket named for staged update packages is left out.
            var hit = buckets.Where(b => b.Clearable && b.IsDownloads == downloads && b.Bytes > 0 && !(updaterBusy && b.Name == "更新包暂存")).ToList();
            // When nothing qualifies, the message says whether this is because the updater is
            // busy.
            if (hit.Count == 0) { resultLine.Text = updaterBusy ? "正在自动更新，更新包暂存这次先不动 —— 等更新完再清。" : "这一类现在没有可清理的东西。"; return; }
            long total = hit.Sum(b => b.Bytes);

            var sb = new System.Text.StringBuilder();
            sb.AppendLine(downloads ? "将从这台电脑上删掉这些已下载的文件：" : "将清理这些缓存：");
            foreach (var b2 in hit) sb.AppendLine($"　· {b2.Name}　{SizeText(b2.Bytes)}（{b2.Files} 个文件）");
            sb.AppendLine($"共约 {SizeText(total)}。");
            sb.AppendLine();
            sb.AppendLine(downloads ? "★ 删掉之后：文件不在本机了，但服务器上还留着 —— 在聊天里再点一次那个文件就能重新下。" : "★ 删掉之后：图片/头像下次看时会自动重新下载；旧版残留和更新包不会再回来。");
            sb.AppendLine();
            sb.AppendLine("★ 聊天记录在服务器上，这一步【不会】删掉聊天记录。");
            // Any answer other than OK returns before anything is deleted.
            if (MessageBox.Show(sb.ToString(), "确认清理", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;

            // 把这一类下的所有子目录逐个清掉
            long freed = 0; int skipped = 0, failed = 0;
            foreach (var b2 in hit)
            {
                // Each directory is cleared on a worker thread. The three tuple items are bytes
                // freed, files skipped and files that failed, and they are summed across buckets.
                var result = await Task.Run(() => ClearDirFiles(b2.Dir));
                freed += result.Item1; skipped += result.Item2; failed += result.Item3;
            }

            // Load re-measures so the rows and totals reflect the deletion. It is async void, so
            // the result text below is set before that measurement finishes.
            Load();
            var msg = $"★ 已清理 {SizeText(freed)}。";
            if (updaterBusy) msg += "\n（正在自动更新 ⇒ 更新包暂存这次没动，等更新完再清。）";
            if (skipped > 0) msg += $"\n（有 {skipped} 个文件正被别的程序占用，这次跳过了 —— 关掉那个程序再清一次就行。）";
            if (failed > 0) msg += $"\n（有 {failed} 个没删掉。）";
            resultLine.Text = msg;
        }

        var btnBar = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        btnClearCache = new Button { Content = "清理缓存", Width = 110, Height = 30, FontSize = 12, Style = (Style)FindResource("MainBtn"), IsEnabled = false };
        btnClearCache.Click += (_, _) => Clear(downloads: false);
        btnBar.Children.Add(btnClearCache);
        var btnClearDownloads = new Button { Content = "清理已下载的文件", Width = 130, Height = 30, FontSize = 12, Margin = new Thickness(8, 0, 0, 0), Style = (Style)FindResource("QuickBtn") };
        btnClearDownloads.Click += (_, _) => Clear(downloads: true);
        btnBar.Children.Add(btnClearDownloads);
        root.Children.Add(btnBar);

        resultLine = new TextBlock { FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), Foreground = (Brush)FindResource("MutedBrush") };
        root.Children.Add(resultLine);

        // 底部按钮条
        var bar = new Grid { Margin = new Thickness(0, 16, 0, 0) };
        var footerAccount = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
        var footerAvatar = new Border { Width = 24, Height = 24, CornerRadius = new CornerRadius(12), Background = (Brush)FindResource("CardHover"), Margin = new Thickness(0, 0, 7, 0), SnapsToDevicePixels = true };
        AutomationProperties.SetName(footerAvatar, $"账号「{MyName}」");
        if (MyAvatarImage() is { } footerImg) footerAvatar.Child = new System.Windows.Shapes.Ellipse { Fill = new ImageBrush(footerImg) { Stretch = System.Windows.Media.Stretch.UniformToFill } };
        footerAccount.Children.Add(footerAvatar);
        footerAccount.Children.Add(new TextBlock { Text = MyName, FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, Foreground = (Brush)FindResource("MutedBrush"), TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 180 });
        bar.Children.Add(footerAccount);
        // 点底部的账号（头像 + 名字）⇒ 我的资料：换头像、切换账号、退出登录。
        footerAccount.Cursor = System.Windows.Input.Cursors.Hand;
        // Closing the dialog before opening the profile discards any option changes that were not
        // saved.
        footerAccount.MouseLeftButtonUp += (_, _) => { dlg.Close(); OpenSelfProfileDialog(); };

        var box = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        var btnSave = new Button { Content = "保存并退出", Width = 110, Height = 32, Margin = new Thickness(4, 0, 0, 0), Style = (Style)FindResource("MainBtn") };

        btnSave.Click += (_, _) =>
        {
            App.Ui.CloseToTray = cbClose.IsChecked == true;
            App.Ui.EnterToSend = cbEnter.IsChecked == true;
            // If neither "off" nor "every message" is checked, the stored mode becomes 1.
            App.Ui.NotifyMode = rbNotifyOff.IsChecked == true ? 0 : rbNotifyAll.IsChecked == true ? 2 : 1;
            App.Ui.NotifySoundEnabled = cbSound.IsChecked == true;
            // NormalizeKey receives null when no sound radio is checked.
            App.Ui.NotifySoundKey = NotifySound.NormalizeKey(soundRadios.FirstOrDefault(r => r.Rb.IsChecked == true).Key);
            App.Ui.Save();
            // Refreshes the input box hint so it matches the new Enter-to-send choice.
            UpdateInputHint();
            dlg.Close();
        };
        box.Children.Add(btnSave);
        bar.Children.Add(box);
        root.Children.Add(bar);

        SetModalContent(dlg, root);
        // Load starts before ShowModal. Because it is async void, the measurement runs while the
        // dialog is already on screen, and the clear-cache button stays disabled until Render
        // runs.
        Load();
        ModalDialog.ShowModal(dlg, this);
    }
}
