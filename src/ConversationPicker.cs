using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TelveVo.Shared;

namespace TelveVo.Client;

/// 选一个聊天（发接龙卡片用）：列出会话，选中点「发到这里」（或双击）。
internal sealed class ConversationPicker : Window {
    /// <summary>The id of the picked conversation; 0 until OK is clicked with a row selected.</summary>
    public long PickedId { get; private set; }

    public ConversationPicker(List<ConversationDto> convs, string tableName) {
        Title = "发接龙"; Width = 380; Height = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false; FontFamily = new System.Windows.Media.FontFamily("Microsoft YaHei UI, Microsoft YaHei");
        Background = (Brush)(Application.Current.TryFindResource("CardBg") ?? Brushes.White);

        var dock = new DockPanel { Margin = new Thickness(18) };
        var dim = (Brush)(Application.Current.TryFindResource("TextDim") ?? Brushes.Gray);
        var head = new TextBlock { Text = $"把「{tableName}」的接龙发到哪个聊天？", FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8), Foreground = dim };
        DockPanel.SetDock(head, Dock.Top);
        dock.Children.Add(head);

        var bar = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        var ok = new Button { Content = "发到这里", Width = 86, Height = 30, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
        var cancel = new Button { Content = "取消", Width = 76, Height = 30, IsCancel = true };
        bar.Children.Add(ok); bar.Children.Add(cancel);
        DockPanel.SetDock(bar, Dock.Bottom);
        dock.Children.Add(bar);

        // Groups come first, then direct chats, each in the order the server listed them.
        var list = new ListBox { FontSize = 13 };
        foreach (var c in convs.OrderBy(c => c.Kind == ConversationKind.Group ? 0 : 1))
            list.Items.Add(new ListBoxItem { Content = (c.Kind == ConversationKind.Group ? "👥 " : "💬 ") + c.Title, Tag = c.Id, Padding = new Thickness(6, 4, 6, 4) });
        dock.Children.Add(list);

        void Pick() {
            if (list.SelectedItem is not ListBoxItem { Tag: long id }) { MessageBox.Show(this, "先选一个聊天"); return; }
            PickedId = id;
            DialogResult = true;
        }
        ok.Click += (_, _) => Pick();
        list.MouseDoubleClick += (_, _) => { if (list.SelectedItem != null) Pick(); };
        cancel.Click += (_, _) => DialogResult = false;
        Content = dock;
    }
}
