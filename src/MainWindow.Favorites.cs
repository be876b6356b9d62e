using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using TelveVo.Client.Services;
using TelveVo.Shared;

namespace TelveVo.Client;

/// 收藏夹：服务端没有收藏接口，收藏只存在这台电脑上（设置目录里，每个账号一份 favorites-{用户id}.json）。
public partial class MainWindow
{
    /// <summary>Set only by FavoriteSelfTest, so the test never touches the real favourites file.</summary>
    internal string? FavoritesFileForTest;

    private string FavoritesFile => FavoritesFileForTest ?? AppPaths.File($"favorites-{App.Api.Me?.Id ?? 0}.json");

    /// <summary>第一次用到时从文件读；文件没有或读坏了就是空收藏夹。</summary>
    private List<FavoriteItem> Favorites()
    {
        if (_favorites != null) return _favorites;
        try
        {
            _favorites = File.Exists(FavoritesFile)
                ? JsonSerializer.Deserialize<List<FavoriteItem>>(File.ReadAllText(FavoritesFile)) ?? new()
                : new();
        }
        catch { _favorites = new(); }
        return _favorites;
    }

    private void SaveFavorites()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FavoritesFile)!);
            File.WriteAllText(FavoritesFile, JsonSerializer.Serialize(Favorites(), new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) { LblStatusBar.Text = "收藏没存上：" + ex.Message; }
    }

    private bool IsFavorite(long convId, long msgId)
        => Favorites().Any(f => f.ConversationId == convId && f.MessageId == msgId);

    /// <summary>收藏 / 取消收藏一条消息（已收藏就取消）。</summary>
    private void ToggleFavorite(MessageDto m)
    {
        var list = Favorites();
        var had = list.RemoveAll(f => f.ConversationId == m.ConversationId && f.MessageId == m.Id) > 0;
        if (!had)
        {
            list.Add(new FavoriteItem
            {
                MessageId = m.Id,
                ConversationId = m.ConversationId,
                ConvTitle = _allConvs.FirstOrDefault(c => c.Id == m.ConversationId)?.Title ?? "",
                Kind = (int)m.Kind,
                Sender = m.SenderName,
                Preview = Trunc(Flatten(PreviewText(m)), 200),
                SavedAt = DateTime.Now,
            });
        }
        SaveFavorites();
        LblStatusBar.Text = had ? "已取消收藏" : "已收藏（左边「收藏」里能看到）";
    }

    private Task ToggleFavoriteAsync(MessageDto m)
    {
        ToggleFavorite(m);
        return Task.CompletedTask;
    }

    /// <summary>收藏夹弹窗：新收藏的在上面；「打开」跳到那个聊天，「取消收藏」当场拿掉。</summary>
    private void OpenFavoritesDialog()
    {
        var dlg = ModalDialog.Create("收藏", 520, 560, 420, 360);
        var root = new StackPanel();
        root.Children.Add(new TextBlock { Text = "收藏的消息", FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("PrimaryBrush") });
        root.Children.Add(new TextBlock { Text = "在消息上点右键 →「⭐ 收藏这条」就会出现在这里。收藏只存在这台电脑上。", FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 12), Foreground = (Brush)FindResource("MutedBrush") });
        var list = new StackPanel();
        root.Children.Add(list);

        void Render()
        {
            list.Children.Clear();
            var items = Favorites().OrderByDescending(f => f.SavedAt).ToList();
            if (items.Count == 0)
            {
                list.Children.Add(new TextBlock { Text = "还没有收藏。", FontSize = 13, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#8B97A5")) });
                return;
            }
            foreach (var f in items)
            {
                var wrap = new Border { BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E1E7EE")), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 0, 8) };
                var inner = new StackPanel();
                inner.Children.Add(new TextBlock { Text = $"{f.Sender}　·　{f.ConvTitle}", FontSize = 12, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6B7885")), TextTrimming = TextTrimming.CharacterEllipsis });
                inner.Children.Add(new TextBlock { Text = f.Preview, FontSize = 13.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4), Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1F2733")) });
                var foot = new DockPanel();
                var btns = new StackPanel { Orientation = Orientation.Horizontal };
                DockPanel.SetDock(btns, Dock.Right);
                var open = new Button { Content = "打开", Width = 64, Height = 26, FontSize = 12, Margin = new Thickness(0, 0, 6, 0), Style = (Style)FindResource("QuickBtn") };
                var fav = f;
                open.Click += async (_, _) => { dlg.Close(); await OpenFavoriteAsync(fav); };
                var remove = new Button { Content = "取消收藏", Width = 76, Height = 26, FontSize = 12, Style = (Style)FindResource("QuickBtn") };
                AutomationProperties.SetName(remove, "取消收藏");
                remove.Click += (_, _) =>
                {
                    Favorites().RemoveAll(x => x.ConversationId == fav.ConversationId && x.MessageId == fav.MessageId);
                    SaveFavorites();
                    Render();
                };
                btns.Children.Add(open); btns.Children.Add(remove);
                foot.Children.Add(btns);
                foot.Children.Add(new TextBlock { Text = "收藏于 " + f.SavedAt.ToString("yyyy-MM-dd HH:mm"), FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#9AA5B1")) });
                inner.Children.Add(foot);
                wrap.Child = inner;
                list.Children.Add(wrap);
            }
        }

        Render();
        SetModalContent(dlg, root);
        ModalDialog.ShowModal(dlg, this);
    }

    /// <summary>切到消息页、选中那个聊天；已经开着的就直接跳到那条消息。</summary>
    private async Task OpenFavoriteAsync(FavoriteItem f)
    {
        Nav_Click(NavMsg, new RoutedEventArgs());
        if (f.ConversationId == _currentConvId)
        {
            await JumpToMessageAsync(new MessageDto { Id = f.MessageId, ConversationId = f.ConversationId });
            return;
        }
        var row = _rows.FirstOrDefault(r => r.Conv?.Id == f.ConversationId);
        if (row == null) { LblStatusBar.Text = "这个聊天不在列表里了（可能已经退出或删掉）"; return; }
        LstConv.SelectedItem = row;
        LstConv.ScrollIntoView(row);
    }

    /// <summary>--favorites-test：收藏一条 → 重新从文件读（等于重启）还在 → 再点一次就没了。用临时文件，不碰真的收藏。</summary>
    internal string FavoriteSelfTest()
    {
        var tmp = Path.Combine(Path.GetTempPath(), "TelveVo", "favorites-selftest.json");
        try { File.Delete(tmp); } catch { }
        FavoritesFileForTest = tmp;
        _favorites = null;
        try
        {
            var m = new MessageDto { Id = 9901, ConversationId = 9902, SenderName = "测试甲", Kind = MessageKind.Text, Content = "收藏测试", CreatedAt = DateTime.Now };
            ToggleFavorite(m);
            var added = IsFavorite(9902, 9901);
            _favorites = null;   // 像重启一样，从文件重新读
            var kept = IsFavorite(9902, 9901) && Favorites().Count == 1 && Favorites()[0].Sender == "测试甲";
            ToggleFavorite(m);
            _favorites = null;
            var removed = !IsFavorite(9902, 9901);
            var ok = added && kept && removed;
            return $"收藏后={added} 重读后还在={kept} 取消后没了={removed} => {(ok ? "PASS" : "FAIL")}";
        }
        finally
        {
            FavoritesFileForTest = null;
            _favorites = null;
            try { File.Delete(tmp); } catch { }
        }
    }
}
