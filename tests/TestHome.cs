using System.Runtime.CompilerServices;

namespace MarkdownReader.Tests;

/// <summary>Points HOME and the XDG folders at a fresh temporary folder before any test touches settings.</summary>
internal static class TestHome
{
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "mdr-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Folder);
        Environment.SetEnvironmentVariable("HOME", Folder);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Folder, ".config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Folder, ".local/share"));
        Environment.SetEnvironmentVariable("XDG_CACHE_HOME", Path.Combine(Folder, ".cache"));
    }

    /// <summary>A new empty folder under the test home.</summary>
    public static string NewFolder()
    {
        var dir = Path.Combine(Folder, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
