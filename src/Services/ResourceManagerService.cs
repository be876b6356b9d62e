/*
 * Two plain result holders: one for an update check and one for downloading an update package.
 */
namespace TelveVo.Client.Services;

public sealed class UpdateCheckResult
{
    public bool Ok { get; set; }
    /// <summary>
    /// Defaults to "net-fail", so a result never filled in keeps CanUpdate false.
    /// </summary>
    public string Status { get; set; } = "net-fail";
    public bool HasUpdate { get; set; }
    public long ServerSize { get; set; }
    /// <summary>
    /// True only when Ok is set, Status is exactly "ok" and HasUpdate is true.
    /// </summary>
    public bool CanUpdate => Ok && Status == "ok" && HasUpdate;
    public string Why { get; set; } = "";
    public string RawBody { get; set; } = "";
    public string ServerVersion { get; set; } = "";
    public string ServerMd5 { get; set; } = "";
    public string PublishedAt { get; set; } = "";
    public string Notes { get; set; } = "";
    public string Source { get; set; } = "";
}

public sealed class DownloadResult
{
    public bool Ok { get; set; }
    public long Size { get; set; }
    public string ZipPath { get; set; } = "";
    public string Md5 { get; set; } = "";
    public string Version { get; set; } = "";
    public string Why { get; set; } = "";
}
