using System.Runtime.CompilerServices;
using Xunit;

// RdSession is a process-wide singleton, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelvoVo.Tests.TestSupport;

internal static class TestAssembly
{
    /// <summary>A fresh settings folder per run, so the plug-in's settings file (and DPAPI's keys) start empty.</summary>
    [ModuleInitializer]
    internal static void UseFreshSettingsFolder() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "melvovo-tests-" + Guid.NewGuid().ToString("N")));
}
