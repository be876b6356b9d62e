using System;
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
            InputCardPreview.RenderAndExit(window, args);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("preview failed: " + ex.GetType().Name + " " + ex.Message);
            Environment.Exit(1);
        }
        return true;
    }

    static bool HasArg(string[] a, string name) => a.Any(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase));
    static string ArgValue(string[] a, string name)
    {
        for (var i = 0; i < a.Length - 1; i++)
            if (string.Equals(a[i], name, StringComparison.OrdinalIgnoreCase)) return a[i + 1];
        return "";
    }
}
