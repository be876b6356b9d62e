using System.Runtime.CompilerServices;

namespace TelveVo.Client.Tests;

internal static class TestHome
{
    /// <summary>AppPaths reads TELVEVO_HOME once: point it at a fresh folder before any test runs.</summary>
    public static readonly string Dir = Path.Combine(Path.GetTempPath(), "telvevo-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init() => Environment.SetEnvironmentVariable("TELVEVO_HOME", Dir);
}
