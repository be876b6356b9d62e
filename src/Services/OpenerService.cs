/*
 * Hands files to the Windows shell, either opening them with the default program or selecting them
 * in Explorer; both return false instead of throwing.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace TelveVo.Client.Services;

/// <summary>
/// 交给系统打开：用默认程序打开文件，或在资源管理器里打开它所在的文件夹并选中它。
/// </summary>
public static class OpenerService
{
    /// <summary>用系统默认程序打开。打不开（没有关联程序、文件不在）返回 false。</summary>
    public static bool Open(string path)
    {
        try
        {
            // A blank or missing path returns false before any process starts.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;
            // UseShellExecute lets the shell pick the program by file association.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            return true;
        }
        catch { return false; }
    }

    /// <summary>打开所在文件夹并选中这个文件。</summary>
    public static bool RevealInFolder(string path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;
            // The quotes keep a path with spaces as one argument to /select.
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });
            return true;
        }
        catch { return false; }
    }
}
