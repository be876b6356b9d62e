using System;
using System.Linq;

namespace TelveVo.Client.Services;

/// <summary>
/// Command-line mode that lays out the main window off screen with the search panel's member
/// picker open (MainWindow.PrepareSelectMemberPreview) and saves it as a PNG, then exits.
/// 用法：TelveVo.Client.exe --selmember-preview --out &lt;png&gt;
/// </summary>
public static class SelectMemberPreview
{
    public static bool HandleCommandLine(string[] args)
    {
        if (!args.Any(x => string.Equals(x, "--selmember-preview", StringComparison.OrdinalIgnoreCase))) return false;
        try
        {
            var window = new MainWindow(true);
            window.PrepareSelectMemberPreview();
            InputCardPreview.RenderAndExit(window, args);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("preview failed: " + ex.GetType().Name + " " + ex.Message);
            Environment.Exit(1);
        }
        return true;
    }
}
