/*
 * Carries an auto-update result; Ready holds only when Status equals "ready", and Status starts as
 * "skip".
 */
namespace TelveVo.Client.Services;

public sealed class AutoUpdateOutcome
{
    public bool Ready => Status == "ready";
    public string Status { get; set; } = "skip";
    public string Why { get; set; } = "";
    public string Version { get; set; } = "";
    public string ZipPath { get; set; } = "";
}
