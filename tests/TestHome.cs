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
        // Nothing here reaches the licence service or the update feed unless a test points them at its stand-in.
        Environment.SetEnvironmentVariable("MDR_LICENSE_API", "http://127.0.0.1:9/");
        Environment.SetEnvironmentVariable("MDR_UPDATE_FEED", "http://127.0.0.1:9/feed.json");
    }

    /// <summary>A loopback port nothing listens on (until a test starts a stand-in there).</summary>
    public static int FreePort()
    {
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>A new empty folder under the test home.</summary>
    public static string NewFolder()
    {
        var dir = Path.Combine(Folder, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
