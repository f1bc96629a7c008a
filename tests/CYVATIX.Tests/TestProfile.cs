using System.Runtime.CompilerServices;

// Most services open the profile's own database, which every test shares: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CYVATIX.Tests;

/// <summary>
/// Runs before any test: HOME, the profile folders and the working directory point into one
/// temporary folder, so no real user profile is touched.
/// </summary>
internal static class TestProfile
{
    public static string Root { get; private set; } = "";

    [ModuleInitializer]
    internal static void Initialize()
    {
        Root = Path.Combine(Path.GetTempPath(), "galrelix-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "local"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("LOCALAPPDATA", Path.Combine(Root, "local"));
        Environment.SetEnvironmentVariable("APPDATA", Path.Combine(Root, "config"));
        Environment.CurrentDirectory = Root;
    }

    /// <summary>A connection string for a new SQLite file; schema setup runs once per file.</summary>
    public static string NewDatabase(string name) =>
        "Data Source=" + Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N") + ".db");
}
