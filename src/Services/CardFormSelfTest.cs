using System;
using System.IO;
using System.Linq;

namespace TelveVo.Client.Services;

/// <summary>
/// Command-line mode that runs MainWindow.FormFillSelfTest off screen: the six form templates in
/// the --payload folder are opened in capture mode, self-filled and checked; the last one is saved as a
/// PNG. Prints the report and exits with 0 on PASS, else 1.
/// 用法：TelveVo.Client.exe --cardform-selftest --payload &lt;表单 JSON 目录&gt; --out &lt;png&gt;
/// </summary>
public static class CardFormSelfTest
{
    public static bool HandleCommandLine(string[] args)
    {
        if (!HasArg(args, "--cardform-selftest")) return false;
        // --payload (not --formjson-dir as in --form-fill-test) because App only counts the
        // switches on its headless list as a headless run.
        var dir = ArgValue(args, "--payload");
        var outPath = ArgValue(args, "--out");
        // FormFillSelfTest opens the form dialog for real when it gets no PNG path, so a default
        // under the temp folder keeps the run off screen.
        if (string.IsNullOrWhiteSpace(outPath))
            outPath = Path.Combine(Path.GetTempPath(), "TelveVo", "cardform-selftest.png");
        try
        {
            var window = new MainWindow(true);
            var report = window.FormFillSelfTest(dir, outPath);
            Console.WriteLine(report);
            // A self-test passes only if its report contains "=> PASS".
            Environment.Exit(report.Contains("=> PASS") ? 0 : 1);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("cardform selftest failed: " + ex.GetType().Name + " " + ex.Message);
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
