using System.IO;
using System.Reflection;
using System.Text.Json;

namespace MarkdownReader;

/// <summary>
/// One command-line tool offered by the AI panel.
/// </summary>
/// <param name="Id">Stable id.</param>
/// <param name="Name">Label shown for the agent.</param>
/// <param name="Vendor">Who maintains the tool.</param>
/// <param name="Command">The command to run.</param>
/// <param name="Args">Leading arguments.</param>
/// <param name="Paths">Known install locations per platform ("mac" | "linux" | "windows").</param>
/// <param name="Docs">Install instructions URL.</param>
internal sealed record AgentDefinition(
    string Id,
    string Name,
    string Vendor,
    string Command,
    IReadOnlyList<string> Args,
    IReadOnlyDictionary<string, IReadOnlyList<string>> Paths,
    string Docs)
{
    /// <summary>
    /// A platform key that is missing gives an empty list, never null.
    /// </summary>
    public IReadOnlyList<string> PathsFor(string platform) =>
        Paths.TryGetValue(platform, out var paths) ? paths : Array.Empty<string>();
}

/// <summary>
/// The bundled agent catalogue (agents.json, an embedded resource). The
/// built-in fallback keeps the panel working if the resource is ever missing
/// or mangled.
/// </summary>
internal static class AgentCatalog
{
    /// <summary>The fallback agent.</summary>
    public static readonly AgentDefinition BuiltIn = new(
        "claude",
        "Claude Code",
        "Anthropic",
        "claude",
        [],
        new Dictionary<string, IReadOnlyList<string>>
        {
            ["mac"] = ["~/.local/bin/claude", "~/.claude/local/claude"],
            ["linux"] = ["~/.local/bin/claude", "~/.claude/local/claude"],
            ["windows"] = ["%USERPROFILE%\\.local\\bin\\claude.exe", "%APPDATA%\\npm\\claude.cmd"],
        },
        "https://docs.claude.com/en/docs/claude-code");

    private static IReadOnlyList<AgentDefinition>? _agents;

    /// <summary>
    /// Loaded on first access and cached afterwards. Parse never returns an empty list, so neither
    /// does this.
    /// </summary>
    public static IReadOnlyList<AgentDefinition> Agents => _agents ??= Load();

    private static IReadOnlyList<AgentDefinition> Load()
    {
        try
        {
            // The name must match the resource's logical name exactly. A null stream means it was
            // not embedded, and the built-in list is used.
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("agents.json");
            if (stream is null) return Parse(null);
            using var reader = new StreamReader(stream);
            return Parse(reader.ReadToEnd());
        }
        catch (IOException) { return Parse(null); }
    }

    /// <summary>The decoded agent list; malformed or incomplete entries are
    /// skipped, and an empty result falls back to the built-in agent.</summary>
    public static IReadOnlyList<AgentDefinition> Parse(string? json)
    {
        var agents = new List<AgentDefinition>();
        if (json is not null)
        {
            try
            {
                // Comments and trailing commas are accepted so the bundled file can be annotated
                // by hand.
                using var document = JsonDocument.Parse(json, new JsonDocumentOptions
                {
                    CommentHandling = JsonCommentHandling.Skip,
                    AllowTrailingCommas = true,
                });
                var root = document.RootElement;
                // If the root is not an object holding an "agents" array, the result is the
                // built-in agent alone.
                if (root.ValueKind != JsonValueKind.Object ||
                    !root.TryGetProperty("agents", out var list) || list.ValueKind != JsonValueKind.Array)
                    return new[] { BuiltIn };

                foreach (var entry in list.EnumerateArray())
                {
                    if (entry.ValueKind != JsonValueKind.Object) continue;
                    var id = Text(entry, "id");
                    var name = Text(entry, "name");
                    var command = Text(entry, "command");
                    // Values are trimmed first, so an id, name or command made only of whitespace
                    // counts as missing and the entry is dropped.
                    if (id.Length == 0 || name.Length == 0 || command.Length == 0) continue;
                    // Ids are compared case-sensitively, so "Claude" and "claude" are two
                    // different agents.
                    if (agents.Exists(a => a.Id == id)) continue; // first definition wins

                    var paths = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
                    if (entry.TryGetProperty("paths", out var pathObject) && pathObject.ValueKind == JsonValueKind.Object)
                        foreach (var platform in pathObject.EnumerateObject())
                            paths[platform.Name] = Strings(platform.Value).Where(p => p.Length > 0).ToList();

                    agents.Add(new AgentDefinition(
                        id,
                        name,
                        Text(entry, "vendor"),
                        command,
                        entry.TryGetProperty("args", out var args) ? Strings(args) : new List<string>(),
                        paths,
                        Text(entry, "docs")));
                }
            }
            catch (JsonException) { /* use what could be read; fall back below if nothing */ }
        }
        return agents.Count > 0 ? agents : new[] { BuiltIn };
    }

    /// <summary>
    /// A missing or non-string value becomes "". Vendor and docs may therefore be empty.
    /// </summary>
    private static string Text(JsonElement e, string key) =>
        e.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String
            ? (value.GetString() ?? "").Trim() : "";

    /// <summary>
    /// Elements that are not strings are skipped rather than failing the whole entry.
    /// </summary>
    private static List<string> Strings(JsonElement e) =>
        e.ValueKind != JsonValueKind.Array
            ? new List<string>()
            : e.EnumerateArray().Where(v => v.ValueKind == JsonValueKind.String)
                .Select(v => v.GetString() ?? "").ToList();

    /// <summary>The agent last used if it is installed, otherwise the first
    /// installed agent; null when none is installed.</summary>
    public static AgentDefinition? Current(IReadOnlyList<AgentDefinition> agents, string lastUsed,
        Func<AgentDefinition, bool> isInstalled) =>
        agents.FirstOrDefault(a => a.Id == lastUsed && isInstalled(a)) ?? agents.FirstOrDefault(isInstalled);
}
