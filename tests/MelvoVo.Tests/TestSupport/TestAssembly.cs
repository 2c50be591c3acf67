using System.Runtime.CompilerServices;
using Xunit;

// RdSession is a process-wide singleton, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelvoVo.Tests.TestSupport;

internal static class TestAssembly
{
    /// <summary>Fresh settings and data folders per run, so the plug-in's settings file, its thumbnail cache
    /// and DPAPI's keys start empty.</summary>
    [ModuleInitializer]
    internal static void UseFreshSettingsFolder()
    {
        var run = Path.Combine(Path.GetTempPath(), "melvovo-tests-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(run, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(run, "data"));
    }
}
