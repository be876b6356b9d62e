/*
 * Prepends the older messages of a conversation above the ones already on screen, in chunks. Each
 * chunk runs as its own Background-priority dispatcher callback so input and layout stay
 * responsive. Each step walks backward from index next, inserts at most OlderChunkMessages items,
 * then queues the next step until index 0 is reached. _restRendering is cleared when rendering
 * finishes or when a newer render or a conversation switch makes this one stale.
 */
using System;
using System.Windows.Threading;

namespace TelveVo.Client;

public partial class MainWindow
{
void RenderRestInChunks(int gen, long convId, int next, bool[] needUnread, bool[] needDay)
    {
        void Step()
        {
            // A bumped _renderGeneration, a different open conversation, or a missing message list
            // all mean this render is outdated, so it stops without inserting.
            if (gen != _renderGeneration || _currentConvId != convId || !_msgs.TryGetValue(convId, out var list))
            {
                _restRendering = false;
                return;
            }
            if (IsWheelScrolling)
            {
                // While the wheel is scrolling, the step is retried after 80
                // milliseconds instead of inserting.
                var retry = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
                retry.Tick += (_, _) =>
                {
                    retry.Stop();
                    Dispatcher.BeginInvoke(new Action(Step), DispatcherPriority.Background);
                };
                retry.Start();
                return;
            }
            int from = Math.Max(0, next - OlderChunkMessages);
            bool atBottom = IsNearBottom();
            double oldOffset = MsgScroll.VerticalOffset;
            double oldExtent = MsgScroll.ExtentHeight;
            // The loop goes from newest to oldest, and every insert is at index 0. The bubble goes
            // in first, then the unread divider and the day separator above it, so each message
            // ends up as day, divider, bubble. Example: next=120 with a chunk of 50 gives from=70
            // and inserts indices 119 down to 70.
            for (int i = next - 1; i >= from; i--)
            {
                MsgPanel.Children.Insert(0, Bubble(list[i]));
                if (needUnread[i]) MsgPanel.Children.Insert(0, UnreadDivider());
                if (needDay[i]) MsgPanel.Children.Insert(0, DaySeparator(list[i].CreatedAt));
            }
            MsgScroll.UpdateLayout();
            if (atBottom) ScrollToEnd();
            else MsgScroll.ScrollToVerticalOffset(oldOffset + (MsgScroll.ExtentHeight - oldExtent));
            next = from;
            if (next <= 0)
            {
                _restRendering = false;
                return;
            }
            Dispatcher.BeginInvoke(new Action(Step), DispatcherPriority.Background);
        }

        Dispatcher.BeginInvoke(new Action(Step), DispatcherPriority.Background);
    }
}
