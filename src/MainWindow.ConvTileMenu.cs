using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace TelveVo.Client;

// 置顶区磁贴的右键菜单（MainWindow.xaml 里的 ConvTileMenu）：每一项对磁贴那条会话做左栏右键同样的事。
public partial class MainWindow : Window
{
    /// <summary>菜单所在的磁贴（「…」磁贴不算）。菜单项的 sender 是 MenuItem，菜单本身的 sender 是 ContextMenu。</summary>
    private static ConvRow? TileMenuRow(object sender)
    {
        var menu = sender as ContextMenu ?? (sender as MenuItem)?.Parent as ContextMenu;
        return (menu?.PlacementTarget as FrameworkElement)?.DataContext is ConvRow { IsMoreTile: false } row ? row : null;
    }

    /// <summary>打开：按磁贴那条会话写「置顶 / 免打扰」两项的字，磁贴先亮起来表示正在对它操作。</summary>
    private void ConvTileMenu_Opened(object sender, RoutedEventArgs e)
    {
        if (sender is not ContextMenu menu) return;
        var row = TileMenuRow(menu);
        if (row == null) { menu.IsOpen = false; return; }
        foreach (var mi in menu.Items.OfType<MenuItem>())
        {
            if (mi.Name == "MenuConvPin") mi.Header = row.Raw.IsPinned ? "取消置顶" : "置顶";
            if (mi.Name == "MenuConvMute") mi.Header = row.Raw.IsMuted ? "关闭消息免打扰" : "开启消息免打扰";
        }
        row.IsActive = true;
    }

    /// <summary>关上：磁贴的亮起回到跟当前会话一致。</summary>
    private void ConvTileMenu_Closed(object sender, RoutedEventArgs e) => SyncPinTileActive(_currentConvId);

    private async void MenuConvTile_MarkRead(object sender, RoutedEventArgs e)
    {
        if (TileMenuRow(sender) is not { } row) return;
        var resp = await App.Api.MarkReadAsync(row.Id);
        if (!resp.Success) { MessageBox.Show(resp.Message ?? "没成功", "青禾·讯"); return; }
        await LoadConversationsAsync();
        LblStatusBar.Text = $"「{row.Title}」已标为已读";
    }

    private async void MenuConvTile_Pin(object sender, RoutedEventArgs e)
    {
        if (TileMenuRow(sender) is not { } row) return;
        var c = row.Raw;
        var resp = await App.Api.SetPrefsAsync(c.Id, !c.IsPinned, null, null);
        if (!resp.Success) { MessageBox.Show(resp.Message ?? "没成功", "青禾·讯"); return; }
        // c still holds the state from before the toggle.
        await LoadConversationsAsync(); LblStatusBar.Text = c.IsPinned ? "已取消置顶" : "已置顶";
    }

    private async void MenuConvTile_Mute(object sender, RoutedEventArgs e)
    {
        if (TileMenuRow(sender) is not { } row) return;
        var c = row.Raw;
        var resp = await App.Api.SetPrefsAsync(c.Id, null, null, !c.IsMuted);
        if (!resp.Success) { MessageBox.Show(resp.Message ?? "没成功", "青禾·讯"); return; }
        await LoadConversationsAsync();
        LblStatusBar.Text = c.IsMuted ? $"「{c.Title}」已取消免打扰" : $"「{c.Title}」已设为免打扰（不弹提醒、不显示红点）";
    }

    /// <summary>释放会话：只在本机收进「折叠的聊天」（置顶区不再占位），不动服务端，随时可移出折叠。</summary>
    private void MenuConvTile_SoftDelete(object sender, RoutedEventArgs e)
    {
        if (TileMenuRow(sender) is not { } row) return;
        App.Ui.FoldedConvIds ??= new();
        if (!App.Ui.FoldedConvIds.Contains(row.Id)) App.Ui.FoldedConvIds.Add(row.Id);
        if (!_probeMode) App.Ui.Save();
        RenderConvRows(_allConvs);
        LblStatusBar.Text = $"「{row.Title}」已释放（收进底部「📦 折叠的聊天」）";
    }

    /// <summary>删除：选中这条会话，走左栏右键「删除会话」（确认、删除、清聊天区都在那里）。</summary>
    private void MenuConvTile_Delete(object sender, RoutedEventArgs e)
    {
        if (TileMenuRow(sender) is not { } row || FindRowByConvId(row.Id) is not { } item) return;
        LstConv.SelectedItem = item;
        ConvDelete_Click(sender, e);
    }

    /// <summary>成员列表：打开这条会话，再弹群成员窗（BtnMembers_Click）。</summary>
    private void MenuConvTile_Members(object sender, RoutedEventArgs e)
    {
        if (TileMenuRow(sender) is not { } row || FindRowByConvId(row.Id) is not { } item) return;
        LstConv.SelectedItem = item;
        BtnMembers_Click(sender, e);
    }
}
