using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using TelveVo.Shared;

namespace TelveVo.Client;

// 会话行的另一半（Id 和属性背后的字段），以及置顶区磁贴跟着当前会话走。
public partial class MainWindow : Window
{
    public sealed partial class ConvRow
    {
        public long Id { get; set; }
        private ImageSource? _avatarSource;
        private bool _narrow;
        private ImageSource? _groupAvatar;
        private bool _isActive;
        private List<PreviewSeg>? _titleSegs;
    }

    /// <summary>RefreshConvRows 列出来的会话行，按会话 Id。</summary>
    private readonly Dictionary<long, ConvRow> _rowsById = new();

    /// <summary>群头像日志去重：每个会话记最后写过的那行。</summary>
    private static readonly Dictionary<long, string> _groupAvatarLastLine = new();

    /// <summary>置顶区里当前会话那个磁贴亮起来，其余熄掉（「…」磁贴永远不亮）。</summary>
    private void SyncPinTileActive(long convId)
    {
        foreach (var tile in _pinTileRows)
            tile.IsActive = !tile.IsMoreTile && tile.Id == convId;
    }

    /// <summary>切到一个会话后刷新置顶区：亮起这个会话的磁贴（置顶区露不露由 RenderConvRows / 窄栏决定）。</summary>
    private void RefreshPinBar(ConversationDto c) => SyncPinTileActive(c.Id);

    /// <summary>左栏重画：行对象换过以后让列表重新取一遍。</summary>
    private void RefreshSideList()
    {
        try { LstConv.Items.Refresh(); } catch { }
    }
}
