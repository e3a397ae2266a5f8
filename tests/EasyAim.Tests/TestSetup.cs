using System.Runtime.CompilerServices;
using Xunit;

// The pad stand-in is fed by one process-wide environment variable, and the virtual pad writes to
// the console: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EasyAim.Tests;

internal static class TestSetup
{
    /// <summary>Profiles go to a temporary roaming folder, never the user's.</summary>
    [ModuleInitializer]
    internal static void RedirectProfiles()
    {
        var dir = Path.Combine(Path.GetTempPath(), "easyaim-tests-" + Environment.ProcessId);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(dir, true); } catch { } };
    }
}
