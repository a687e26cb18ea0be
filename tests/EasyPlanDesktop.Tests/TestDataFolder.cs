using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace EasyPlanDesktop.Tests;

internal static class TestDataFolder
{
    /// <summary>
    /// Points LocalApplicationData ($XDG_DATA_HOME on Linux) at a new temporary folder before any
    /// test, so settings and logs never reach a real user's folder.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        var folder = Directory.CreateTempSubdirectory("easyplan-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        if (Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) != folder)
        {
            throw new InvalidOperationException("LocalApplicationData could not be redirected to " + folder);
        }
    }
}
