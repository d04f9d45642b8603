using System.Runtime.CompilerServices;

namespace Dallazo.Tests;

/// <summary>
/// Keeps the test run away from the user's data and config folders: both point into a temporary
/// folder, removed when the run ends, before any test starts.
/// </summary>
internal static class TestDataFolders
{
    [ModuleInitializer]
    internal static void Redirect()
    {
        var root = Directory.CreateTempSubdirectory("dallazo-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(root, "data")).FullName);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(root, recursive: true);
    }
}
