/*
 * Puts a shortcut to the running exe on the user's desktop at startup, unless a JSON marker in the
 * app data directory says the user deleted it. EnsureOnce resolves the exe and desktop paths,
 * reads the marker, and squares it with whether the .lnk exists. It creates the shortcut through
 * the late-bound WScript.Shell COM object only when neither a shortcut nor a marker is there, then
 * marks it built. Any exception is caught, kept in LastProblem and appended to an error log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace TelveVo.Client.Services;

/// <summary>
/// 启动时把「未名云·枢」快捷方式放到当前用户桌面。
///
/// - 快捷方式指向当前运行的程序 exe。
/// - 用脚本宿主创建快捷方式：Type.GetTypeFromProgID("WScript.Shell") + InvokeMember。
/// - 用户主动删掉后不会再建：数据目录里的 desktop-shortcut.json 记着「已建/已删除」。
///   启动时标记为「已建」而桌面上已经没有，就改记为「已删除」，以后不再建；
///   标记为「已删除」而桌面上又有了，就改回「已建」。
///
/// 全部放在 try/catch 里，建不了就悄悄跳过，绝不能因为这个把启动弄坏。
/// </summary>
public static class DesktopShortcut
{
    private const string ShortcutName = "未名云·枢";
    private const string ShortcutDesc = "未名云·枢 —— 自己家的沟通工具";
    private const string MarkerFile = "desktop-shortcut.json";

    /// <summary>启动时调用一次。内部吃掉所有异常，绝不向外抛。</summary>
    public static void EnsureOnce()
    {
        try
        {
            var exe = ResolveExePath();
            // 取不到可用的程序路径就不建。
            if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe)) return;

            var desktop = ResolveDesktopDir();
            if (string.IsNullOrWhiteSpace(desktop)) return;

            var shortcutPath = Path.Combine(desktop, ShortcutName + ".lnk");
            var markerPath = AppPaths.File(MarkerFile);

            var exists = File.Exists(shortcutPath);
            // An unreadable or malformed marker counts as no marker, so a missing shortcut would
            // be created again.
            var marker = ReadMarker(markerPath);

            // 标记和桌面实际情况对不上时，只把标记改对，这次不建。
            if (marker.Exists)
            {
                // The marker says built but the .lnk is gone. This is taken as a user deletion, so
                // it is marked deleted and never recreated.
                if (!exists && !marker.Deleted)
                {
                    // 曾经建过，现在没了：当作用户删掉了，记为 Deleted，以后不再建。
                    WriteMarker(markerPath, shortcutPath, exePath: exe, deleted: true, reason: "marker=built but shortcut missing at startup");
                    return;
                }
                // The marker says deleted but the .lnk is back. It is marked built again, so a
                // later deletion is caught by the branch above.
                if (exists && marker.Deleted)
                {
                    // 用户已删后又被恢复，或者上一次写状态不对，纠正为 false，并改为可自动维护。
                    WriteMarker(markerPath, shortcutPath, exePath: exe, deleted: false, reason: "marker=deleted but shortcut present at startup");
                    return;
                }
            }

            // A shortcut already present is left alone; when there is no marker, none is written
            // here either.
            if (exists) { return; }

            if (marker.Exists)
            {
                if (marker.Deleted) return; // 用户明确删除过，不打扰
            }

            // This is reached only with no shortcut and no readable marker. A throw from
            // CreateShortcut skips the marker write.
            CreateShortcut(shortcutPath, exe);
            WriteMarker(markerPath, shortcutPath, exe, deleted: false, reason: "create");
        }
        catch (Exception ex)
        {
            // LastProblem keeps only the message, while the log gets the full exception text with
            // its stack; failing to write that log is ignored.
            LastProblem = ex.Message;
            try
            {
                var logPath = AppPaths.File("shortcut-error.log");
                File.AppendAllText(logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " 建快捷方式失败：" + ex + Environment.NewLine);
            }
            catch { }
        }
    }

    /// <summary>最近一次没建出来的原因。</summary>
    public static string? LastProblem { get; private set; }

    // —— 内部实现 ——

    /// <summary>
    /// 程序路径：先用 Environment.ProcessPath（不是 dotnet 宿主时），
    /// 再用 EntryAssembly.Location 换成同名 .exe，最后用当前进程主模块的文件名。
    /// </summary>
    private static string ResolveExePath()
    {
        // When the program is started as "dotnet app.dll", ProcessPath is the dotnet host, which
        // must not become the target.
        var procPath = Environment.ProcessPath;
        if (!string.IsNullOrWhiteSpace(procPath)
            && !Path.GetFileNameWithoutExtension(procPath).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
        {
            return procPath!;
        }

        var exe = Assembly.GetEntryAssembly()?.Location;
        if (!string.IsNullOrWhiteSpace(exe))
        {
            // The entry assembly is the .dll; the same-named .exe beside it is used only if it
            // exists.
            var candidate = Path.ChangeExtension(exe, ".exe");
            if (File.Exists(candidate)) return candidate;
        }

        try
        {
            // Reading MainModule may throw, so errors fall through to "", which makes EnsureOnce
            // return without creating anything.
            var mod = Process.GetCurrentProcess().MainModule;
            if (mod != null && !string.IsNullOrWhiteSpace(mod.FileName))
            {
                return mod.FileName;
            }
        }
        catch { }

        return "";
    }

    /// <summary>桌面真实路径：先取 DesktopDirectory，再退到 Desktop。</summary>
    private static string ResolveDesktopDir()
    {
        try
        {
            // Each folder must exist; if neither does, "" makes EnsureOnce return.
            var dir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir)) return dir;
        }
        catch { }

        try
        {
            var dir = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir)) return dir;
        }
        catch { }

        return "";
    }

    /// <summary>
    /// 用 WScript.Shell 建快捷方式；用完释放 CreateShortcut 返回的对象和 Shell 对象。
    /// </summary>
    private static void CreateShortcut(string shortcutPath, string exePath)
    {
        var workDir = Path.GetDirectoryName(exePath) ?? "";

        var t = Type.GetTypeFromProgID("WScript.Shell");
        if (t == null) throw new InvalidOperationException("本机没有 WScript.Shell，建不了快捷方式");

        var shell = Activator.CreateInstance(t)!;
        object? shortcut = null;
        try
        {
            // Methods and properties are reached by name through InvokeMember, so no COM interop
            // types are needed.
            shortcut = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { shortcutPath });
            if (shortcut == null) throw new InvalidOperationException("CreateShortcut 返回空");

            var st = shortcut.GetType();
            void Set(string name, object value) =>
                st.InvokeMember(name, BindingFlags.SetProperty, null, shortcut, new object[] { value });

            Set("TargetPath", exePath);
            Set("WorkingDirectory", workDir);
            Set("IconLocation", exePath + ",0");
            Set("Description", ShortcutDesc);
            Set("WindowStyle", 1);

            st.InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
        }
        finally
        {
            // Each release has its own try, so a failure on the shortcut object doesn't stop the
            // shell object from being released.
            try
            {
                if (shortcut != null && Marshal.IsComObject(shortcut)) Marshal.ReleaseComObject(shortcut);
            }
            catch { }
            try
            {
                if (Marshal.IsComObject(shell)) Marshal.ReleaseComObject(shell);
            }
            catch { }
        }
    }

    private readonly struct Marker
    {
        public bool Exists { get; init; }
        public bool Deleted { get; init; }
    }

    /// <summary>
    /// Exists is true only when the file parses to a JSON object; deleted counts only as a real
    /// boolean, so {"deleted":"yes"} reads as built.
    /// </summary>
    private static Marker ReadMarker(string markerPath)
    {
        try
        {
            if (!File.Exists(markerPath)) return new Marker { Exists = false, Deleted = false };
            using var doc = JsonDocument.Parse(File.ReadAllText(markerPath));
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return new Marker { Exists = false, Deleted = false };
            var deleted = false;
            if (doc.RootElement.TryGetProperty("deleted", out var d) && (d.ValueKind == JsonValueKind.True || d.ValueKind == JsonValueKind.False))
                deleted = d.GetBoolean();
            return new Marker { Exists = true, Deleted = deleted };
        }
        catch { return new Marker { Exists = false, Deleted = false }; }
    }

    private static void WriteMarker(string markerPath, string shortcutPath, string exePath, bool deleted, string reason)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(markerPath) ?? AppPaths.Dir);
            // Only deleted is read back by ReadMarker; the other fields are for a person reading
            // the file.
            var data = new
            {
                shortcutName = ShortcutName,
                shortcutPath,
                target = exePath,
                createdAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                deleted,
                state = deleted ? "deleted" : "built",
                reason
            };
            var opt = new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
            File.WriteAllText(markerPath, JsonSerializer.Serialize(data, opt));
        }
        catch { }
    }
}
