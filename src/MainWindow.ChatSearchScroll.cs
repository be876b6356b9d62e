/*
 * Loads more chat search results when the results list is scrolled down near its end, choosing the
 * message loader or the file loader by the current search kind.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using TelveVo.Shared.Models;

namespace TelveVo.Client;

public partial class MainWindow : Window, IRemoteChatView
{
    private void LstChatSearchResults_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Fires only when the view scrolled down and sits within 2 units of the bottom.
        if (e.VerticalChange > 0 && e.VerticalOffset >= e.ExtentHeight - e.ViewportHeight - 2)
        {
            // The returned tasks are discarded, so this handler does not wait for loading to
            // finish; a search kind other than those listed loads nothing more.
            if (_chatSearchKind == ChatSearchKind.Message)
                _ = DoChatSearchMessageMore();
            else if (_chatSearchKind is ChatSearchKind.Files or ChatSearchKind.Images or ChatSearchKind.Link)
                _ = DoChatSearchFileMore();
        }
    }
}
