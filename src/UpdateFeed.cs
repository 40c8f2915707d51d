using System.Text.Json;

namespace MarkdownReader;

/// <summary>
/// The update feed: a small JSON file naming the latest release, its notes and its Linux packages,
/// for example <c>{"version": "1.4.2", "notes": "…", "linux": {"deb-amd64": "https://…",
/// "deb-arm64": "https://…", "arch-x86_64": "https://…", "aur": "markdown-reader"}}</c>.
/// </summary>
internal static class UpdateFeed
{
    public const string DefaultUrl = "https://www.elvanor.com/markdown-pro/updates/linux.json";

    /// <summary>Where the feed is: MDR_UPDATE_FEED when set, else the published feed.</summary>
    public static Uri FeedUrl => new(Environment.GetEnvironmentVariable("MDR_UPDATE_FEED") is { Length: > 0 } url ? url : DefaultUrl);

    /// <summary>A version with unset parts as zero, so 1.4 and 1.4.0.0 compare equal.</summary>
    public static Version Normalize(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));

    public static bool IsNewer(Version candidate, Version current) => Normalize(candidate) > Normalize(current);

    /// <summary>The feed's release; a FormatException for a feed that is damaged or lacks a version.</summary>
    public static LinuxUpdateInfo Parse(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            var text = Text(root, "version")?.Trim().TrimStart('v');
            if (text is null || !Version.TryParse(text.Contains('.') ? text : text + ".0", out var version))
                throw new FormatException("The update feed names no version.");
            var linux = root.TryGetProperty("linux", out var l) && l.ValueKind == JsonValueKind.Object ? l : default;
            return new LinuxUpdateInfo(Normalize(version), text, Text(root, "notes") ?? "",
                Link(linux, "deb-amd64"), Link(linux, "deb-arm64"), Link(linux, "arch-x86_64"), Text(linux, "aur"));
        }
        catch (JsonException ex)
        {
            throw new FormatException("The update feed couldn't be read: " + ex.Message, ex);
        }
    }

    private static string? Text(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static Uri? Link(JsonElement e, string name) =>
        Uri.TryCreate(Text(e, name), UriKind.Absolute, out var uri) && uri.Scheme is "https" or "http" ? uri : null;
}
