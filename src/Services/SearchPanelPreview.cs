using System;
using System.IO;
using System.Linq;

namespace TelveVo.Client.Services;

/// <summary>
/// Command-line mode that lays out the main window off screen with the in-chat search panel open
/// (MainWindow.PrepareSearchPreview) and saves it as a PNG, then exits.
/// 用法：TelveVo.Client.exe --searchpanel-preview [--preview-state normal|files|images|links|loading|empty] --out &lt;png&gt;
/// </summary>
public static class SearchPanelPreview
{
    public static bool HandleCommandLine(string[] args)
    {
        if (!HasArg(args, "--searchpanel-preview")) return false;
        try
        {
            var window = new MainWindow(true);
            var state = ArgValue(args, "--preview-state");
            window.PrepareSearchPreview(string.IsNullOrWhiteSpace(state) ? "normal" : state);
            RenderAndExit(window, args);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("preview failed: " + ex.GetType().Name + " " + ex.Message);
            Environment.Exit(1);
        }
        return true;
    }

    /// <summary>
    /// Lays the window's content out at --preview-width × --preview-height (default 1200 × 760),
    /// saves it to --out as a PNG and exits with 0. Shared with SelectMemberPreview.
    /// </summary>
    internal static void RenderAndExit(MainWindow window, string[] args)
    {
        var outPath = ArgValue(args, "--out");
        var root = window.Content as System.Windows.FrameworkElement;
        if (root == null) { Console.Error.WriteLine("no root"); Environment.Exit(1); }
        var w = ParseInt(ArgValue(args, "--preview-width"), 1200);
        var h = ParseInt(ArgValue(args, "--preview-height"), 760);
        root!.Width = w; root.Height = h;
        root.Measure(new System.Windows.Size(w, h));
        root.Arrange(new System.Windows.Rect(0, 0, w, h));
        root.UpdateLayout();
        root.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);
        var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bmp.Render(root);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
        if (!string.IsNullOrWhiteSpace(outPath))
        {
            var outDir = Path.GetDirectoryName(outPath);
            if (!string.IsNullOrEmpty(outDir)) Directory.CreateDirectory(outDir);
            using var fs = File.Create(outPath);
            encoder.Save(fs);
            Console.WriteLine("png=" + outPath + " bytes=" + new FileInfo(outPath).Length);
        }
        Environment.Exit(0);
    }

    static bool HasArg(string[] a, string name) => a.Any(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase));
    static int ParseInt(string? s, int fallback) => int.TryParse(s, out var n) && n > 200 ? n : fallback;
    static string ArgValue(string[] a, string name)
    {
        for (var i = 0; i < a.Length - 1; i++)
            if (string.Equals(a[i], name, StringComparison.OrdinalIgnoreCase)) return a[i + 1];
        return "";
    }
}
