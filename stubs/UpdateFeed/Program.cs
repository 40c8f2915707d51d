// STAND-IN: a local update-feed server for trying and testing the update check here. It serves the
// files of one folder (by default its own, with feed.json) on this machine.
// Start: dotnet run --project stubs/UpdateFeed [-- http://127.0.0.1:8788/ FOLDER]
// Point the program at it: MDR_UPDATE_FEED=http://127.0.0.1:8788/feed.json
using System.Net;

namespace MarkdownReader.Stubs;

public static class UpdateFeedServer
{
    public static void Main(string[] args)
    {
        var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8788/";
        var folder = args.Length > 1 ? args[1] : AppContext.BaseDirectory;
        using var listener = Start(prefix, folder);
        Console.WriteLine($"Update-feed stand-in serving {folder} on {prefix}");
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>Serves the files directly in <paramref name="folder"/> until the listener is closed.</summary>
    public static HttpListener Start(string prefix, string folder)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
                // Only a bare file name of the folder is served.
                var name = Uri.UnescapeDataString(context.Request.Url!.Segments[^1]);
                var path = Path.Combine(folder, name);
                if (name == Path.GetFileName(name) && File.Exists(path))
                {
                    context.Response.ContentType = name.EndsWith(".json") ? "application/json" : "application/octet-stream";
                    context.Response.OutputStream.Write(File.ReadAllBytes(path));
                }
                else context.Response.StatusCode = 404;
                context.Response.Close();
            }
        });
        return listener;
    }
}
