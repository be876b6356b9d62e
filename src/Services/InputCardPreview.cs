/*
 * Renders the main window's input card to a PNG when --inputcard-preview is given, then exits. The
 * window is built with true, set to the --preview-state state, and passed to RenderAndExit.
 */
using System;
using System.IO;
using System.Linq;

namespace TelveVo.Client.Services;

public static class InputCardPreview
{
    public static bool HandleCommandLine(string[] args)
    {
        if (!HasArg(args, "--inputcard-preview")) return false;
        try
        {
            var window = new MainWindow(true);
            window.PrepareInputCardPreview(ArgValue(args, "--preview-state"));
            RenderAndExit(window, args);
        }
        catch (Exception ex)
        {
            // Any failure while building or rendering exits with code 1.
            Console.Error.WriteLine("preview failed: " + ex.GetType().Name + " " + ex.Message);
            Environment.Exit(1);
        }
        return true;
    }

    /// <summary>
    /// Lays the window's content out at --preview-width × --preview-height (default 1200 × 760),
    /// saves it to --out as a PNG and exits with 0. SearchPanelPreview and SelectMemberPreview use
    /// it too.
    /// </summary>
    internal static void RenderAndExit(MainWindow window, string[] args)
    {
        var outPath = ArgValue(args, "--out");
        var root = window.Content as System.Windows.FrameworkElement;
        if (root == null) { Console.Error.WriteLine("no root"); Environment.Exit(1); }
        var w = ParseInt(ArgValue(args, "--preview-width"), 1200);
        var h = ParseInt(ArgValue(args, "--preview-height"), 760);
        // The window is never shown, so its size is set and the layout passes run by hand;
        // otherwise the root would have no layout to draw.
        root!.Width = w; root.Height = h;
        root.Measure(new System.Windows.Size(w, h));
        root.Arrange(new System.Windows.Rect(0, 0, w, h));
        root.UpdateLayout();
        // An empty Invoke at Render priority lets queued work of higher priority run before the
        // capture.
        root.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);
        // At 96 DPI one pixel matches one layout unit, so the bitmap is exactly w × h.
        var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bmp.Render(root);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
        // Without --out, nothing is saved, but the process still exits with 0.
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
    /// <summary>
    /// Non-numbers and values of 200 or less fall back: "150" gives the default, "1600" gives 1600.
    /// </summary>
    static int ParseInt(string? s, int fallback) => int.TryParse(s, out var n) && n > 200 ? n : fallback;
    static string ArgValue(string[] a, string name)
    {
        for (var i = 0; i < a.Length - 1; i++)
            if (string.Equals(a[i], name, StringComparison.OrdinalIgnoreCase)) return a[i + 1];
        return "";
    }
}
