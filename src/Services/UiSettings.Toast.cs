/*
 * Shows a short notice in a borderless window that takes no focus and no clicks. It is centred on
 * the active window, or the main window, or the screen, and closes itself 2.5 seconds after it
 * appears.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace TelveVo.Client.Services;

public sealed partial class UiSettings
{
    /// <summary>短暂提示：在当前窗口正中浮出一条深色小条，2.5 秒后自己消失；不抢焦点、不用点。</summary>
    public void Toast(string message)
    {
        var app = Application.Current;
        // With no running WPF Application, or with a blank message, nothing is shown.
        if (app == null || string.IsNullOrWhiteSpace(message)) return;
        // The focused window is preferred, so the notice lands over whichever dialog is in front.
        // MainWindow may still be null here.
        var owner = app.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? app.MainWindow;
        // AllowsTransparency needs WindowStyle.None. The transparent background lets the Border's
        // rounded corners show. ShowActivated false and IsHitTestVisible false leave focus and
        // clicks with the window underneath.
        var tip = new Window
        {
            WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
            ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, ShowActivated = false, Topmost = true,
            SizeToContent = SizeToContent.WidthAndHeight, IsHitTestVisible = false,
            FontFamily = new FontFamily("Microsoft YaHei UI, Microsoft YaHei"),
            Content = new Border
            {
                CornerRadius = new CornerRadius(6), Padding = new Thickness(16, 9, 16, 9), MaxWidth = 420,
                Background = new SolidColorBrush(Color.FromArgb(0xE6, 0x22, 0x30, 0x3C)),
                Child = new TextBlock { Text = message, FontSize = 13, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap },
            },
        };
        // WPF refuses an Owner window that has never been shown, so a hidden owner falls back to
        // centring on the screen.
        if (owner != null && owner.IsVisible) { tip.Owner = owner; tip.WindowStartupLocation = WindowStartupLocation.CenterOwner; }
        else tip.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2500) };
        // Stopping first makes the tick fire once. Each call gets its own window and timer, so
        // quick repeats stack up instead of replacing one another.
        timer.Tick += (_, _) => { timer.Stop(); tip.Close(); };
        tip.Show();
        // Starting after Show counts the 2.5 s from the moment the notice is on screen.
        timer.Start();
    }
}
