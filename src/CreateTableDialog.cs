using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TelveVo.Client.Services;

namespace TelveVo.Client;

/// 新建一张表：表名 + 说明 + 各列的列名（都先建成文本列，以后能改/插列）。样式同 InsertColumnDialog。
internal sealed class CreateTableDialog : Window {
    /// <summary>
    /// Stays null unless OK passes validation, so read it only after ShowDialog returns true.
    /// </summary>
    public CreateCollectTableReq Result { get; private set; }

    public CreateTableDialog() {
        Title = "新建表"; Width = 420; SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false; FontFamily = new System.Windows.Media.FontFamily("Microsoft YaHei UI, Microsoft YaHei");
        Background = (Brush)(Application.Current.TryFindResource("CardBg") ?? Brushes.White);

        var panel = new StackPanel { Margin = new Thickness(18) };
        var dim = (Brush)(Application.Current.TryFindResource("TextDim") ?? Brushes.Gray);
        panel.Children.Add(new TextBlock { Text = "表名", FontSize = 12, Margin = new Thickness(0, 0, 0, 6), Foreground = dim });
        var name = new TextBox { FontSize = 13, Padding = new Thickness(8, 6, 8, 6) };
        panel.Children.Add(name);
        panel.Children.Add(new TextBlock { Text = "说明（可以不填）", FontSize = 12, Margin = new Thickness(0, 12, 0, 6), Foreground = dim });
        var desc = new TextBox { FontSize = 13, Padding = new Thickness(8, 6, 8, 6) };
        panel.Children.Add(desc);
        panel.Children.Add(new TextBlock { Text = "列名（用逗号或顿号分隔，例：姓名,电话,人数）", FontSize = 12, Margin = new Thickness(0, 12, 0, 6), Foreground = dim });
        var cols = new TextBox { FontSize = 13, Padding = new Thickness(8, 6, 8, 6) };
        panel.Children.Add(cols);

        var bar = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
        var ok = new Button { Content = "建表", Width = 76, Height = 30, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
        var cancel = new Button { Content = "取消", Width = 76, Height = 30, IsCancel = true };
        ok.Click += (_, _) => {
            var n = (name.Text ?? "").Trim();
            if (n.Length == 0) { MessageBox.Show(this, "表名不能为空"); return; }
            // Same splitting and 24-character limit as the column names of InsertColumnDialog.
            var names = (cols.Text ?? "").Split(new[] { ',', '，', '、' }, System.StringSplitOptions.RemoveEmptyEntries)
                                         .Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            if (names.Count == 0) { MessageBox.Show(this, "至少填一列"); return; }
            if (names.Any(s => s.Length > 24)) { MessageBox.Show(this, "列名最多 24 个字"); return; }
            var d = (desc.Text ?? "").Trim();
            Result = new CreateCollectTableReq {
                name = n,
                description = d.Length == 0 ? null : d,
                fields = names.Select(s => new CreateCollectFieldReq { name = s, type = "text" }).ToList(),
            };
            DialogResult = true;
        };
        cancel.Click += (_, _) => DialogResult = false;
        bar.Children.Add(ok); bar.Children.Add(cancel); panel.Children.Add(bar);
        Content = panel;
        Loaded += (_, _) => name.Focus();
    }
}
