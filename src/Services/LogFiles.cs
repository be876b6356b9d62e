/*
 * Keeps the client's on-disk logs. AppendCapped adds timestamped lines to a size-capped file with
 * one rotated backup, and WriteCrash writes a standalone crash report. Both find their folder
 * through LogDir, which honours an environment override and creates the directory on each read.
 * Appends run under one in-process lock, so rotation and writing never interleave between threads.
 * Failures are swallowed: AppendCapped drops the line, and WriteCrash returns an empty string
 * instead of a path.
 */
using System;
using System.IO;
using System.Text;

namespace TelveVo.Client.Services
{
    // 客户端本地日志方案：崩溃记录 + 可留档日志，存在本机，出事了用户把整个 logs 目录发过来。
    //   AppendCapped  追加一行带时间戳的日志，超过上限时轮转到 .1。
    //   WriteCrash    写一份崩溃记录，返回文件路径用于提示用户。
    // 设计原则：绝不影响正常使用 —— 磁盘满/权限不足一律静默。
    public static class LogFiles
    {
        /// <summary>
        /// Only AppendCapped takes this lock, so it orders writers inside this process but not
        /// other processes writing the same file.
        /// </summary>
        static readonly object Gate = new();

        /// <summary>日志父目录：优先 OBDEREL_LOG_DIR（测试指定），否则 %LocalAppData%\TelveVo\logs。惰性建立。</summary>
        public static string LogDir
        {
            get
            {
                // OBDEREL_LOG_DIR wins when it is set and not blank. Both branches create the
                // directory on every read, so callers never get a missing folder.
                string env = Environment.GetEnvironmentVariable("OBDEREL_LOG_DIR");
                if (!string.IsNullOrWhiteSpace(env))
                {
                    Directory.CreateDirectory(env);
                    return env;
                }

                string root = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "TelveVo", "logs");
                Directory.CreateDirectory(root);
                return root;
            }
        }

        /// <summary>
        /// 追加一行日志到 logs/&lt;fileName&gt;。超 maxBytes（1MB）时把旧日志轮到 .1（覆盖旧 .1），
        /// 主文件重新开始记。
        /// 异常全部吞掉，绝不影响正常使用。
        /// </summary>
        public static void AppendCapped(string fileName, string line, long maxBytes = 1_000_000)
        {
            try
            {
                lock (Gate) // 进程内排队，避免并发写把同一文件写乱
                {
                    string path = Path.Combine(LogDir, fileName);
                    try
                    {
                        // The 32-byte margin covers the prefix added below: a 23-character
                        // timestamp, two spaces and the newline. Example with the default cap: a
                        // 999,990-byte file and a 10-byte line give 999,990 + 42 > 1,000,000, so
                        // the file rotates first.
                        int lineBytes = Encoding.UTF8.GetByteCount(line) + 32; // 时间戳/换行余量
                        if (File.Exists(path) && new FileInfo(path).Length + lineBytes > maxBytes)
                        {
                            string rotated = path + ".1";
                            try
                            {
                                if (File.Exists(rotated))
                                {
                                    File.Delete(rotated);
                                }
                            }
                            catch
                            {
                                // 删旧 .1 失败就算了
                            }
                            // File.Move fails if the .1 file still exists, for instance when the
                            // delete above failed. The catch then skips rotation and appends to
                            // the unrotated file, which can grow past maxBytes.
                            File.Move(path, rotated);
                        }
                    }
                    catch
                    {
                        // 轮转失败无所谓，照常追加
                    }

                    // The encoding has no BOM, so appending never puts a marker in the middle of a
                    // file. If LogDir throws, the outer catch drops the line.
                    File.AppendAllText(
                        path,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + line + Environment.NewLine,
                        new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                }
            }
            catch
            {
                // 日志落盘是边缘路径，绝不影响正常使用
            }
        }

        /// <summary>写一条崩溃记录，返回文件路径（失败返回空串）。</summary>
        public static string WriteCrash(string where, Exception? ex, string? extra = null, string? dirOverride = null)
        {
            try
            {
                // Names have one-second resolution, so two crashes in the same second share a path
                // and WriteAllText keeps only the later report.
                string name = "crash-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log";
                // A blank dirOverride falls back to LogDir. A given directory is created on the
                // next line, because LogDir's own creation does not cover it.
                string dir = string.IsNullOrWhiteSpace(dirOverride) ? LogDir : dirOverride;
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, name);

                var sb = new StringBuilder();
                sb.AppendLine("未名云·枢 客户端崩溃记录");
                sb.AppendLine("时间      : " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                sb.AppendLine("版本      : " + ClientUpdater.CurrentVersion);
                sb.AppendLine("进程      : pid=" + Environment.ProcessId);
                sb.AppendLine("发生位置  : " + where);
                sb.AppendLine("最后动作  : " + (App.LastAction ?? "(未记录)"));
                sb.AppendLine("当前会话  : " + App.LastConversationId);
                sb.AppendLine("-- 窗口/系统 --");
                // Host details sit in their own try, so a failure while reading them still leaves
                // the exception section in the report.
                try
                {
                    sb.AppendLine("OS        : " + Environment.OSVersion.VersionString);
                    sb.AppendLine("64位进程  : " + Environment.Is64BitProcess);
                    sb.AppendLine("工作集MB  : " + Math.Round(Environment.WorkingSet / 1024d / 1024d, 1));
                }
                catch { }
                if (!string.IsNullOrWhiteSpace(extra))
                {
                    sb.AppendLine("-- 附加信息 --");
                    sb.AppendLine(extra);
                }
                sb.AppendLine("-- 异常 --");
                if (ex == null)
                {
                    sb.AppendLine("(无 Exception 对象)");
                }
                else
                {
                    sb.AppendLine(ex.GetType().FullName + ": " + ex.Message);
                    sb.AppendLine(ex.ToString()); // 完整堆栈（含内部异常）
                }
                sb.AppendLine("----------------------------------------");

                // Unlike the appended logs, the crash file starts with a UTF-8 BOM.
                File.WriteAllText(path, sb.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
                return path;
            }
            catch
            {
                return "";
            }
        }
    }
}
