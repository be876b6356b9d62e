/*
 * Builds two modal WPF dialogs in code, with no XAML. InsertColumnDialog collects a column name, a
 * type tag and an option list, and sets Result only after validation passes. After that it sets
 * DialogResult to true, so a caller reads Result once ShowDialog returns true. InputDialog.Show
 * builds a one-off window, blocks on ShowDialog and returns the entered text, or null when the
 * window is closed without OK. Both dialogs look up the CardBg and TextDim brushes and fall back
 * to fixed colours when a key is missing.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TelveVo.Client.Services;

namespace TelveVo.Client;

/// 插入一列数据的对话框：列名 + 类型 +（单/多选）选项。
internal sealed class InsertColumnDialog : Window {
    /// <summary>
    /// Stays null unless OK passes validation; it is assigned before DialogResult, so it is ready
    /// when ShowDialog returns.
    /// </summary>
    public CreateCollectFieldReq Result { get; private set; }

    public InsertColumnDialog() {
        Title = "插入一列"; Width = 400; SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false; FontFamily = new System.Windows.Media.FontFamily("Microsoft YaHei UI, Microsoft YaHei");
        // TryFindResource returns null for a missing key, so White is used and the window still
        // renders.
        Background = (Brush)(Application.Current.TryFindResource("CardBg") ?? Brushes.White);

        var panel = new StackPanel { Margin = new Thickness(18) };
        var dim = (Brush)(Application.Current.TryFindResource("TextDim") ?? Brushes.Gray);
        panel.Children.Add(new TextBlock { Text = "列名", FontSize = 12, Margin = new Thickness(0, 0, 0, 6), Foreground = dim });
        var name = new TextBox { FontSize = 13, Padding = new Thickness(8, 6, 8, 6) };
        panel.Children.Add(name);

        panel.Children.Add(new TextBlock { Text = "类型", FontSize = 12, Margin = new Thickness(0, 12, 0, 6), Foreground = dim });
        var type = new ComboBox { FontSize = 13, Height = 30 };
        type.Items.Add(new ComboBoxItem { Content = "文本", Tag = "text" });
        type.Items.Add(new ComboBoxItem { Content = "数字", Tag = "number" });
        type.Items.Add(new ComboBoxItem { Content = "日期", Tag = "date" });
        type.Items.Add(new ComboBoxItem { Content = "单选", Tag = "select" });
        type.Items.Add(new ComboBoxItem { Content = "多选", Tag = "multiselect" });
        // This runs before the SelectionChanged handler below is attached, so no handler fires
        // here; the option inputs stay collapsed, which matches the default "text" type.
        type.SelectedIndex = 0;
        panel.Children.Add(type);

        var optHint = new TextBlock { Text = "选项（用逗号或顿号分隔，例：早班,晚班）", FontSize = 12, Margin = new Thickness(0, 12, 0, 6), Visibility = Visibility.Collapsed, Foreground = dim };
        var options = new TextBox { FontSize = 13, Padding = new Thickness(8, 6, 8, 6), Visibility = Visibility.Collapsed };
        panel.Children.Add(optHint); panel.Children.Add(options);
        // Only the two choice tags reveal the option inputs; hiding them does not clear any text
        // already typed.
        type.SelectionChanged += (_, _) => {
            var tag = (type.SelectedItem as ComboBoxItem)?.Tag as string;
            bool show = tag == "select" || tag == "multiselect";
            optHint.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            options.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        };

        var bar = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
        // IsDefault lets Enter trigger OK; IsCancel lets Esc trigger cancel, which closes a
        // ShowDialog window with DialogResult false.
        var ok = new Button { Content = "插入", Width = 76, Height = 30, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
        var cancel = new Button { Content = "取消", Width = 76, Height = 30, IsCancel = true };
        ok.Click += (_, _) => {
            var n = (name.Text ?? "").Trim();
            if (n.Length == 0) { MessageBox.Show(this, "列名不能为空"); return; }
            // Length counts UTF-16 code units, so a character outside the BMP uses two of the 24.
            if (n.Length > 24) { MessageBox.Show(this, "列名最多 24 个字"); return; }
            var tag = (type.SelectedItem as ComboBoxItem)?.Tag as string ?? "text";
            // The text is parsed whatever type is chosen; only choice types require a non-empty
            // result. Example: "A, B，,C" splits on ASCII comma, full-width comma or enumeration
            // comma and gives ["A","B","C"]; the Where drops whitespace-only pieces that
            // RemoveEmptyEntries keeps.
            var opts = options.Text.Split(new[] { ',', '，', '、' }, System.StringSplitOptions.RemoveEmptyEntries)
                                   .Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            if (tag == "select" || tag == "multiselect") {
                if (opts.Count == 0) { MessageBox.Show(this, "单选/多选至少填一个选项"); return; }
            }
            Result = new CreateCollectFieldReq { name = n, type = tag, options = opts };
            // Setting DialogResult on a window shown with ShowDialog also closes it.
            DialogResult = true;
        };
        cancel.Click += (_, _) => DialogResult = false;
        bar.Children.Add(ok); bar.Children.Add(cancel); panel.Children.Add(bar);
        Content = panel;
        Loaded += (_, _) => name.Focus();
    }
}

/// 极简单行输入框（复用于重命名归档/群名等）。
internal static class InputDialog {
    /// <summary>
    /// Returns the text untrimmed, possibly empty, when OK is clicked, and null on Cancel, Esc or
    /// the title-bar close; owner may be null, and the brushes then fall back to defaults.
    /// </summary>
    public static string Show(Window owner, string title, string hint, string initial) {
        var win = new Window {
            Title = title, Width = 380, SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = owner,
            ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false,
            FontFamily = new System.Windows.Media.FontFamily("Microsoft YaHei UI, Microsoft YaHei"),
            Background = (Brush)(owner?.TryFindResource("CardBg") ?? Brushes.White),
        };
        var panel = new StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(new TextBlock { Text = hint, FontSize = 12, Foreground = (Brush)(owner?.TryFindResource("TextDim") ?? Brushes.Gray), Margin = new Thickness(0, 0, 0, 8) });
        var tb = new TextBox { Text = initial, FontSize = 13, Padding = new Thickness(8, 6, 8, 6) };
        panel.Children.Add(tb);
        var bar = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
        string result = null;
        var ok = new Button { Content = "确定", Width = 76, Height = 30, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
        var cancel = new Button { Content = "取消", Width = 76, Height = 30, IsCancel = true };
        // result is set before Close, so it already holds the text when ShowDialog returns below.
        ok.Click += (_, _) => { result = tb.Text; win.Close(); };
        cancel.Click += (_, _) => win.Close();
        bar.Children.Add(ok); bar.Children.Add(cancel); panel.Children.Add(bar);
        win.Content = panel;
        win.Loaded += (_, _) => { tb.Focus(); tb.SelectAll(); };
        win.ShowDialog();
        return result;
    }
}
