// STAND-IN: a local licence-server stand-in for trying and testing the program here. It speaks the
// licence API's activate/validate/deactivate form posts on this machine and ALWAYS REFUSES: every
// request gets an invalid-key answer. No key unlocks Pro through it.
// Start: dotnet run --project stubs/LicenseServer [-- http://127.0.0.1:8787/]
// Point the program at it: MDR_LICENSE_API=http://127.0.0.1:8787/
using System.Net;
using System.Text;
using System.Text.Json;

namespace MarkdownReader.Stubs;

public static class LicenseServer
{
    public static void Main(string[] args)
    {
        var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8787/";
        using var listener = Start(prefix);
        Console.WriteLine($"Licence-server stand-in (refuses every key) on {prefix}");
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>Listens on <paramref name="prefix"/> and refuses every request until the listener is closed.</summary>
    public static HttpListener Start(string prefix)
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
                Refuse(context);
            }
        });
        return listener;
    }

    private static void Refuse(HttpListenerContext context)
    {
        // The action is the last part of the path: activate, validate or deactivate.
        var action = context.Request.Url!.Segments[^1].Trim('/');
        var field = action switch { "activate" => "activated", "deactivate" => "deactivated", _ => "valid" };
        var known = action is "activate" or "validate" or "deactivate";
        var body = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?>
        {
            [field] = false,
            ["error"] = known ? "This license key was not found." : "Not found.",
            ["license_key"] = null,
            ["instance"] = null,
            ["meta"] = null,
        });
        context.Response.StatusCode = known ? 400 : 404;
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(body);
        context.Response.Close();
    }
}
