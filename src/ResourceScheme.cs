using System.Reflection;
using Gio;
using WebKit;
using Task = System.Threading.Tasks.Task;

namespace MarkdownReader;

/// <summary>
/// Serves the app's bundled resources to the web views under its own URI scheme,
/// keyed by their resource name with forward slashes.
/// </summary>
internal static class ResourceScheme
{
    public const string Scheme = "mdr-res";
    public const string Base = "mdr-res://app/";

    /// <summary>
    /// Backslashes become forward slashes so lookups use one form. Ordinal keys make lookups
    /// case-sensitive.
    /// </summary>
    private static readonly Dictionary<string, string> Names = Assembly.GetExecutingAssembly()
        .GetManifestResourceNames()
        .ToDictionary(n => n.Replace('\\', '/'), n => n, StringComparer.Ordinal);
    /// <summary>
    /// Guarded by the lock in Bytes; entries stay for the life of the process.
    /// </summary>
    private static readonly Dictionary<string, byte[]> Cache = new();

    /// <summary>
    /// Registers the scheme with the shared web context, before any web view is
    /// built, as secure and CORS-enabled.
    /// </summary>
    public static void Register()
    {
        // Called from Startup, ahead of any window and so of any web view.
        WebContext ctx = WebContext.GetDefault();
        ctx.RegisterUriScheme(Scheme, Serve);
        SecurityManager security = ctx.GetSecurityManager();
        security.RegisterUriSchemeAsSecure(Scheme);
        security.RegisterUriSchemeAsCorsEnabled(Scheme);
    }

    private static void Serve(URISchemeRequest request)
    {
        string? path = PathOf(request.GetUri());
        byte[]? bytes = path == null ? null : Bytes(path);
        if (bytes == null)
        {
            // An empty stream: GLib.Bytes cannot be made from no bytes in this binding.
            URISchemeResponse missing = URISchemeResponse.New(MemoryInputStream.New(), 0);
            missing.SetStatus(404, "Not Found");
            missing.SetContentType("text/plain");
            request.FinishWithResponse(missing);
            return;
        }
        var stream = MemoryInputStream.NewFromBytes(GLib.Bytes.New(bytes));
        var response = URISchemeResponse.New(stream, bytes.Length);
        response.SetStatus(200, "OK");
        response.SetContentType(ContentType(path!));
        request.FinishWithResponse(response);
    }

    /// <summary>The resource path a request URI names, or null for anything outside it.</summary>
    public static string? PathOf(string? uri)
    {
        if (uri == null || !uri.StartsWith(Base, StringComparison.Ordinal)) return null;
        string path = uri[Base.Length..];
        int query = path.IndexOfAny(new[] { '?', '#' });
        if (query >= 0) path = path[..query];
        // Unescaping comes before IsSafe, so "%2e%2e" is checked as "..".
        try { path = Uri.UnescapeDataString(path); }
        catch (UriFormatException) { return null; }
        return IsSafe(path) ? path : null;
    }

    /// <summary>
    /// A relative path with no way out of its folder: no absolute form and no
    /// empty, <c>.</c> or <c>..</c> segment, so no separator style gets past it.
    /// </summary>
    public static bool IsSafe(string path) =>
        path.Length > 0 && !path.StartsWith('/') && !path.Contains('\\') && !path.Contains('\0')
        && path.Split('/').All(part => part.Length > 0 && part is not ("." or ".."));

    /// <summary>The bytes a path names, or null for anything unsafe or unknown.</summary>
    public static byte[]? Bytes(string path)
    {
        if (!IsSafe(path)) return null;

        lock (Cache)
        {
            if (Cache.TryGetValue(path, out var cached)) return cached;
            if (!Names.TryGetValue(path, out string? name)) return null;
            Stream? stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
            if (stream == null) return null;
            using (stream)
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return Cache[path] = copy.ToArray();
            }
        }
    }

    /// <summary>The bundled paths below a folder.</summary>
    public static IEnumerable<string> PathsUnder(string folder) =>
        Names.Keys.Where(n => n.StartsWith(folder + "/", StringComparison.Ordinal));

    public static string Text(string path) => Bytes(path) is { } b ? System.Text.Encoding.UTF8.GetString(b) : "";

    /// <summary>
    /// Case-insensitive on the extension; anything unlisted goes out as octet-stream.
    /// </summary>
    public static string ContentType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".html" => "text/html; charset=utf-8",
        ".js" or ".mjs" => "text/javascript; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".json" or ".map" => "application/json; charset=utf-8",
        ".svg" => "image/svg+xml",
        ".png" => "image/png",
        ".woff2" => "font/woff2",
        ".woff" => "font/woff",
        ".ttf" => "font/ttf",
        _ => "application/octet-stream",
    };
}
