using System.IO;
using TelveVo.Client.Services;

namespace TelveVo.Client;

public partial class MainWindow
{
    /// <summary>
    /// 设置页「这台电脑上文件占的地方」：每一类一个目录，量出大小和文件数。在后台线程跑。
    /// </summary>
    private static List<StorageBucket> MeasureStorage()
    {
        var list = new List<StorageBucket>
        {
            new() { Name = "图片缓存", Detail = "聊天里看过的图片和缩略图", Dir = InternalCacheDir("图片"), Clearable = true, Consequence = "下次看时自动重新下载" },
            new() { Name = "头像缓存", Detail = "同事、群、机器人的头像图", Dir = InternalCacheDir("头像"), Clearable = true, Consequence = "下次看时自动重新下载" },
            new() { Name = "已下载的文件", Detail = "别人发给你、你点开或另存过的文件", Dir = InternalCacheDir("文件"), Clearable = true, IsDownloads = true, Consequence = "在聊天里再点一次那个文件就能重新下" },
            new() { Name = "临时文件", Detail = "截图、粘贴的图片、头像调整时留下的临时图", Dir = Path.Combine(Path.GetTempPath(), "TelveVo"), Clearable = true, Consequence = "不影响任何东西" },
            new() { Name = "更新包暂存", Detail = "自动更新下载的新版安装包", Dir = Path.Combine(ClientUpdater.UpdaterDir, "stage"), Clearable = true, Consequence = "下次有新版时重新下载" },
            new() { Name = "运行日志", Detail = "出问题时给技术看的记录", Dir = LogFiles.LogDir, Clearable = false },
        };
        foreach (var b in list)
        {
            try
            {
                if (!Directory.Exists(b.Dir)) continue;
                foreach (var f in new DirectoryInfo(b.Dir).EnumerateFiles("*", SearchOption.AllDirectories))
                {
                    try { b.Bytes += f.Length; b.Files++; } catch { }
                }
            }
            catch { }
        }
        return list;
    }

    /// <summary>
    /// 删掉目录下所有文件（子目录里的也删），目录本身留着。返回 (释放的字节, 被占用跳过的个数, 删不掉的个数)。
    /// </summary>
    private static (long freed, int skipped, int failed) ClearDirFiles(string dir)
    {
        long freed = 0; int skipped = 0, failed = 0;
        if (!Directory.Exists(dir)) return (0, 0, 0);
        foreach (var f in new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories).ToList())
        {
            try
            {
                var len = f.Length;
                f.Delete();
                freed += len;
            }
            // A file held open by another program comes back as an IOException; it is left for
            // the next clean.
            catch (IOException) { skipped++; }
            catch { failed++; }
        }
        return (freed, skipped, failed);
    }

    /// <summary>
    /// 自动更新下好的新版还在等安装：它的包就在「更新包暂存」里，这时候不清它。
    /// </summary>
    private static bool UpdaterIsRunning() => AutoUpdater.PendingDownload != null;
}
