/*
 * Maps a file name's extension to a badge key and loads that key's PNG from the application's pack
 * resources as a frozen bitmap, caching one result per key. Image calls KeyOf first, so many
 * extensions share one cached bitmap.
 */
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace TelveVo.Client.Assets;

/// <summary>文件类型彩色徽章贴图。</summary>
internal static class FileBadgePainter
{
    /// <summary>
    /// Keyed by badge key, not file name; a null value records a missing or failed resource and is
    /// returned later without retrying the load.
    /// </summary>
    private static readonly Dictionary<string, BitmapSource> Cache = new();
    private static readonly object Gate = new();

    public static BitmapSource? Image(string fileName)
    {
        var key = KeyOf(fileName);
        // The lock is not held while loading, so two threads may both load the same key; the later
        // write wins.
        lock (Gate)
        {
            if (Cache.TryGetValue(key, out var hit)) return hit;
        }

        BitmapSource? img = null;
        try
        {
            var stream = System.Windows.Application.GetResourceStream(
                new Uri($"pack://application:,,,/Assets/filebadges/{key}.png"))?.Stream;
            if (stream != null)
            {
                // Copying into a MemoryStream with OnLoad decodes the image at EndInit, so the
                // bitmap no longer needs the resource stream; Freeze makes it usable from other
                // threads.
                using var ms = new MemoryStream();
                stream.CopyTo(ms);
                ms.Position = 0;
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = ms;
                bmp.EndInit();
                bmp.Freeze();
                img = bmp;
            }
        }
        catch
        {
            img = null;
        }

        lock (Gate)
        {
            Cache[key] = img!;
        }
        return img;
    }

    /// <summary>扩展名 → 图标 key。</summary>
    public static string KeyOf(string fileName)
    {
        string ext;
        try
        {
            // Example: "Report.DOCX" gives "docx", mapped to "word"; a blank name or one without
            // an extension gives "", mapped to "other".
            ext = string.IsNullOrWhiteSpace(fileName)
                ? ""
                : Path.GetExtension(fileName).TrimStart('.').ToLowerInvariant();
        }
        catch
        {
            ext = "";
        }

        return ext switch
        {
            "pdf" => "pdf",
            "doc" or "docx" or "rtf" or "odt" or "wps" => "word",
            "xls" or "xlsx" or "csv" or "et" or "ods" => "excel",
            "ppt" or "pptx" or "dps" or "odp" => "ppt",
            "png" or "jpg" or "jpeg" or "gif" or "bmp" or "webp" or "heic" or "tif" or "tiff" or "svg" => "img",
            "zip" or "rar" or "7z" or "tar" or "gz" or "bz2" or "xz" => "zip",
            "mp3" or "wav" or "flac" or "aac" or "m4a" or "ogg" or "wma" => "audio",
            "mp4" or "avi" or "mkv" or "mov" or "wmv" or "flv" or "webm" or "m4v" => "video",
            "txt" or "log" or "md" or "json" or "xml" or "ini" or "cs" or "js" or "sql" => "text",
            _ => "other"
        };
    }
}
