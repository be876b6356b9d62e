/*
 * Runs the tray-menu self-test when --tray-menu-test is present: it builds a MainWindow(true),
 * takes the text from ProbeTrayMenu, writes it to the optional --out file and the console, and
 * returns false when the switch is absent.
 */
using System;
using System.IO;
using System.Windows;

namespace TelveVo.Client.Services;

/// <summary>
/// 开发者探针：headless 跑 MainWindow.ProbeTrayMenu，验证托盘菜单的菜单项布局。
/// 传 `--tray-menu-test --out &lt;file&gt;` 时结果同时写入该文件。
/// </summary>
public static class TrayMenuProbe
{
    public static bool HandleCommandLine(string[] args)
    {
        bool testMode = false;
        string? outPath = null;
        // Parsing matches SidebarProbe: arguments trimmed, null as empty, case ignored, and --out
        // consumes the next argument.
        for (int i = 0; i < args.Length; i++)
        {
            string a = (args[i] ?? "").Trim();
            if (a.Equals("--tray-menu-test", StringComparison.OrdinalIgnoreCase)) testMode = true;
            else if (a.Equals("--out", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length) outPath = args[++i];
        }
        if (!testMode) return false;
        string report;
        try
        {
            var w = new MainWindow(true);
            report = w.ProbeTrayMenu();
        }
        catch (Exception ex)
        {
            // A failure becomes the report text, so output is still written and true is still
            // returned.
            report = "TRAY-MENU-ERROR: " + ex.GetType().Name + ": " + ex.Message;
        }
        try
        {
            if (!string.IsNullOrWhiteSpace(outPath))
            {
                string? dir = Path.GetDirectoryName(outPath);
                if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir!);
                File.WriteAllText(outPath!, report, new System.Text.UTF8Encoding(false));
            }
        }
        catch { }
        try { Console.WriteLine(report); } catch { }
        return true;
    }
}
