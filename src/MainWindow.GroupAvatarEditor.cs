/*
 * Builds the modal editor for a group's colour-plus-text avatar and wires its controls to a
 * GroupAvatarEditorScope. That scope holds the editor state: auto mode, the chosen colour, the two
 * text lines, the dialog and its controls. The starting state comes from the group's current
 * avatar. A parsed colour+text value loads as it is, and anything else starts in auto mode with
 * the title's default colour. A swatch click sets a fixed colour and leaves auto mode, then
 * redraws the swatches and the preview. Saving hands the state to SaveConvAvatarAsync, whose
 * callback writes the resulting avatar value into the settings scope's uploadedAvatar.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TelveVo.Client;

public partial class MainWindow
{
    private sealed partial class GroupAvatarEditorScope
    {
        /// <summary>点一个色块：退出「自动判断」，用这个颜色当底色。</summary>
        public void OnSwatchClick(object sender, RoutedEventArgs e)
        {
            // The colour is read back from the clicked button's own background brush, so it equals
            // the palette colour that button was built with.
            chosenColor = ((SolidColorBrush)((Button)sender).Background).Color;
            autoMode = false;
            // The state is set before both refreshes, so they draw the new choice.
            RefreshSwatches();
            RefreshPreview();
        }

        /// <summary>保存：直接提交服务端（SaveConvAvatarAsync），生成的头像值同步回群设置窗。</summary>
        public async void OnOkClick(object sender, RoutedEventArgs e)
            => await settings.window.SaveConvAvatarAsync(dlg, ok, settings.c, autoMode, chosenColor, line1 ?? "", line2 ?? "", v => settings.uploadedAvatar = v);
    }

    /// <summary>群头像「纯色＋文字」编辑窗：选底色（或自动判断）、写两行短字，预览即所见。</summary>
    private void OpenGroupAvatarEditor(GroupSettingsScope s)
    {
        // swatchButtons starts empty. It is filled below with one button per palette colour and
        // then the auto button, in that order.
        var ed = new GroupAvatarEditorScope { settings = s, swatchButtons = new List<Button>() };
        // A colour+text avatar opens as it is; anything else (image, emoji, empty) opens in auto
        // mode, with the title's own colour ready for the first swatch click.
        if (ParseColorTextAvatar(s.c.Avatar ?? "") is { } cur)
        {
            ed.autoMode = false;
            ed.chosenColor = cur.Item1;
            // The stored text holds the two lines separated by a newline, and only the first two
            // pieces are used.
            var lines = cur.Item2.Split('\n');
            ed.line1 = TruncateAvatarLine(lines[0], AvatarLine1MaxUnits);
            ed.line2 = lines.Length > 1 ? TruncateAvatarLine(lines[1], AvatarLineMaxUnits) : "";
        }
        else
        {
            ed.autoMode = true;
            ed.chosenColor = ((SolidColorBrush)GroupDefaultAvatarBrush(s.c.Title ?? "")).Color;
            // Both lines start empty in auto mode. The hint beside the preview says an empty first
            // line falls back to the group name's first character.
            ed.line1 = "";
            ed.line2 = "";
        }

        // The dialog is owned by the group settings dialog and centred on it. Its width is fixed
        // at 420 and its height follows the content.
        ed.dlg = new Window { Title = "群头像", Width = 420, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = s.dlg, ResizeMode = ResizeMode.NoResize, Background = Brushes.White, ShowInTaskbar = false, FontFamily = new FontFamily("Microsoft YaHei UI, Microsoft YaHei") };
        var root = new StackPanel { Margin = new Thickness(22) };
        var dim = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#8B97A5"));

        // ── 预览
        var top = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 16) };
        ed.previewText = new TextBlock { Foreground = Brushes.White, TextAlignment = TextAlignment.Center, FontFamily = new FontFamily("Segoe UI Emoji, Microsoft YaHei UI"), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        // The 64×64 preview gets its background and text from RefreshPreview.
        ed.preview = new Border { Width = 64, Height = 64, CornerRadius = new CornerRadius(12), Child = ed.previewText };
        top.Children.Add(ed.preview);
        top.Children.Add(new TextBlock { Text = "选一个底色，再写一两行短字；\n第一行留空就用群名首字。\n保存后全群都会看到。", FontSize = 12, Margin = new Thickness(14, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center, Foreground = dim });
        root.Children.Add(top);

        // ── 底色：调色板 + 「自动判断」
        root.Children.Add(new TextBlock { Text = "底色", FontSize = 12, Margin = new Thickness(0, 0, 0, 5), Foreground = dim });
        var swatches = new WrapPanel();
        foreach (var hex in GroupAvatarPalette)
        {
            // Each swatch keeps its hex string in Tag and in the tooltip, and its background brush
            // carries the colour that OnSwatchClick reads.
            var b = new Button { Tag = hex, Width = 26, Height = 26, Margin = new Thickness(0, 0, 6, 6), Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)), Cursor = System.Windows.Input.Cursors.Hand, ToolTip = hex };
            b.Click += ed.OnSwatchClick;
            ed.swatchButtons.Add(b);
            swatches.Children.Add(b);
        }
        // The auto button is tagged "AUTO". It goes into swatchButtons alongside the colour
        // swatches, but its click runs OnAutoClick instead.
        var auto = new Button { Tag = "AUTO", Content = "自动判断", Height = 26, FontSize = 12, Padding = new Thickness(10, 0, 10, 0), Margin = new Thickness(0, 0, 6, 6), Background = Brushes.White, Cursor = System.Windows.Input.Cursors.Hand, ToolTip = "按群名自动配色＋首字（不用下面的文字）" };
        auto.Click += ed.OnAutoClick;
        ed.swatchButtons.Add(auto);
        swatches.Children.Add(auto);
        root.Children.Add(swatches);

        // ── 两行文字
        root.Children.Add(new TextBlock { Text = "头像文字（每行最多 4 个字，英文/数字按半个算）", FontSize = 12, Margin = new Thickness(0, 10, 0, 5), Foreground = dim });
        var lineRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        ed.tb1 = new TextBox { Text = ed.line1, FontSize = 14, Width = 150, Padding = new Thickness(8, 5, 8, 5), Margin = new Thickness(0, 0, 10, 0), ToolTip = "第一行" };
        ed.tb2 = new TextBox { Text = ed.line2, FontSize = 14, Width = 150, Padding = new Thickness(8, 5, 8, 5), ToolTip = "第二行（可不填）" };
        lineRow.Children.Add(ed.tb1);
        lineRow.Children.Add(ed.tb2);
        root.Children.Add(lineRow);
        // The hint starts collapsed.
        ed.hintText = new TextBlock { FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#B4690E")) };
        root.Children.Add(ed.hintText);

        // ── 底部按钮
        var bottom = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
        var cancelBtn = new Button { Content = "取消", Width = 76, Height = 30, Margin = new Thickness(0, 0, 8, 0), Style = (Style)FindResource("QuickBtn") };
        ed.ok = new Button { Content = "保存", Width = 90, Height = 30, Style = (Style)FindResource("MainBtn") };
        bottom.Children.Add(cancelBtn);
        bottom.Children.Add(ed.ok);
        root.Children.Add(bottom);

        // Handlers go on after the boxes hold their starting text, so the first fill is not
        // clamped or hinted.
        ed.tb1.TextChanged += ed.OnLine1Changed;
        ed.tb2.TextChanged += ed.OnLine2Changed;
        ed.tb1.KeyDown += ed.OnLine1KeyDown;
        ed.tb2.KeyDown += ed.OnLine2KeyDown;
        cancelBtn.Click += ed.OnCancelClick;
        ed.ok.Click += ed.OnOkClick;
        // One refresh before showing makes the dialog open with the current choice highlighted and
        // drawn.
        ed.RefreshSwatches();
        ed.RefreshPreview();
        ed.dlg.Content = root;
        // ShowDialog blocks until the dialog closes, so OpenGroupAvatarEditor returns only after
        // the dialog is closed.
        ed.dlg.ShowDialog();
    }
}
