using System.Globalization;
using System.Linq;
using System.Text;

namespace MarkdownReader;

/// <summary>
/// Pure core of line-level authorship. The sidecar records, for each line of a tracked document, the identity of the author
/// who last introduced or changed it, and when. Everything here is UI- and IO-free so it can be unit tested directly.
/// </summary>
internal static class Authorship {
    /// <summary>Identity of whoever edits from this workstation when we cannot say who.</summary>
    public const string LegacyHumanId = "human";

    /// <summary>Identity of an edit we observed but cannot attribute to a specific actor.</summary>
    public const string ExternalId = "external";

    /// <summary>Writer kind of a person.</summary>
    public const string HumanKind = "human";

    /// <summary>Writer kind of an agent configuration.</summary>
    public const string AiKind = "ai";

    /// <summary>Writer kind of ordinary external tools such as a text editor.</summary>
    public const string ExternalKind = "external";

    public static readonly Author External = new(ExternalId, ExternalKind, "Outside edit");

    /// <summary>
    /// Command names of scripting language runtimes an agent is launched through. The actual agent is the
    /// first argument that is not an option.
    /// </summary>
    private static readonly HashSet<string> Launchers = new(StringComparer.OrdinalIgnoreCase) {
        "node", "nodejs", "bun", "deno", "python", "python3", "pythonw", "py", "uv", "uvx", "pipx", "npx", "npm", "pnpm",
        "cmd", "sh", "bash", "zsh", "env"
    };

    /// <summary>The person behind this workstation; every distinct login gets its own identity.</summary>
    public static Author Human(string login, string name) =>
        new("human:" + Hex(Hash(string.Create(login.Length, login, (span, s) => {
            // Only ASCII capitals are lowered, so "Alice" and "alice" share an identity while the
            // name is hashed as given. The same login under another name gets a different id.
            for (int i = 0; i < s.Length; i++) span[i] = char.IsAsciiLetterUpper(s[i]) ? (char)(s[i] + 32) : s[i];
        }) + "|" + name)), HumanKind, name);

    /// <summary>
    /// Accepts the bare legacy id and the "human:" ids that Human produces.
    /// </summary>
    public static bool IsHuman(string id) => id is LegacyHumanId || id.StartsWith(LegacyHumanId + ":", StringComparison.Ordinal);

    public static Author Agent(AgentDefinition agent) => new(agent.Id, AiKind, agent.Name);

    public static IEnumerable<Author> KnownAuthors(Author human, IEnumerable<AgentDefinition> agents) =>
        agents.Select(Agent).Append(External).Append(human);

    /// <summary>Sidecar location for a document: a ".markdown-reader" folder beside the document, holding the file name plus ".authors.json".</summary>
    public static string SidecarPath(string documentPath) =>
        Path.Combine(Path.GetDirectoryName(documentPath) ?? ".", ".markdown-reader", Path.GetFileName(documentPath) + ".authors.json");

    public static string[] SplitLines(string text) {
        // '\n' is the only line terminator; documents use LF or CRLF throughout, so splitting there and trimming '\r' keeps
        // lone '\r' sequences of a pathological file attributable as ordinary content.
        string[] lines = text.Split('\n');
        // Only one trailing '\r' is removed per line. "a\r\nb\n" gives ["a", "b", ""], so a
        // trailing newline adds an empty last line and empty text yields one empty line.
        for (int i = 0; i < lines.Length; i++) {
            if (lines[i].EndsWith('\r')) lines[i] = lines[i][..^1];
        }
        return lines;
    }

    /// <summary>Hash of a line excluding trailing whitespace, so attribution survives carriage-return-only conversions and trailing spaces autocut.</summary>
    public static uint Hash(string line) {
        int end = line.Length;
        while (end > 0 && char.IsWhiteSpace(line[end - 1])) end--;
        Span<byte> buffer = stackalloc byte[256];
        // Worst case is 3 bytes per char plus 3. A line of 84 chars needs at most 255 bytes and
        // fits the stack buffer, while 85 chars needs 258 and is allocated on the heap.
        int max = Encoding.UTF8.GetMaxByteCount(end);
        Span<byte> bytes = max <= buffer.Length ? buffer : new byte[max];
        int count = Encoding.UTF8.GetBytes(line.AsSpan(0, end), bytes);
        // FNV-1a over the UTF-8 bytes. Lines with equal hashes count as identical in matching, and
        // "abc  " equals "abc".
        uint hash = 2166136261;
        foreach (byte b in bytes[..count]) {
            hash ^= b;
            hash *= 16777619;
        }
        return hash;
    }

    public static string Hex(uint hash) => hash.ToString("x8", CultureInfo.InvariantCulture);

    public static uint[] Hashes(string text) => SplitLines(text).Select(Hash).ToArray();

    /// <summary>
    /// Maximum number of lines for which the changed middle is diffed. A pathological edit only
    /// degrades attribution quality, never correctness — unmatched lines just become new edits.
    /// </summary>
    public const int MaxDiffLines = 20_000;

    /// <summary>Longest edit script considered before giving up on the rest of a node as genuinely new.</summary>
    public const int MaxEdits = 2_000;

    /// <summary>
    /// For each new line, the index of its matching old line, or -1 when the line has no counterpart (a genuine change). Identical prefix and suffix are
    /// matched directly and an Myers diff (greedy, linear space) handles the changed middle, so unchanged lines keep the authorship of the
    /// line they originate from.
    /// </summary>
    public static int[] MatchLines(IReadOnlyList<uint> old, IReadOnlyList<uint> current) {
        int n = old.Count, m = current.Count;
        int[] match = new int[m];
        Array.Fill(match, -1);

        int prefix = 0;
        while (prefix < n && prefix < m && old[prefix] == current[prefix]) {
            match[prefix] = prefix;
            prefix++;
        }
        int suffix = 0;
        // Bounded by n - prefix and m - prefix, so the suffix never reuses a line the prefix
        // already matched. Old [A, B, C] against new [A, C] gives prefix 1 and suffix 1, leaves an
        // empty middle, and yields match [0, 2].
        while (suffix < n - prefix && suffix < m - prefix && old[n - 1 - suffix] == current[m - 1 - suffix]) {
            match[m - 1 - suffix] = n - 1 - suffix;
            suffix++;
        }
        // Above MaxDiffLines only the prefix and suffix are matched, and every middle line stays
        // -1.
        if (Math.Max(n, m) <= MaxDiffLines) {
            MatchMiddle(old, prefix, n - suffix - prefix, current, prefix, m - suffix - prefix, match);
        }
        return match;
    }

    private static void MatchMiddle(IReadOnlyList<uint> old, int a0, int n, IReadOnlyList<uint> current, int b0, int m, int[] match) {
        if (n == 0 || m == 0) return;
        // If no script of at most MaxEdits edits reaches the end, the loop finishes without
        // backtracking and every middle line stays -1.
        int max = Math.Min(n + m, MaxEdits);
        int offset = max + 1;
        // Sized so offset + k - 1 and offset + k + 1 stay in range for every k in [-max, max].
        // With max 3, offset is 4, and indices run from 0 to 8 in an array of 9.
        var v = new int[2 * max + 3];
        var trace = new List<int[]>();
        for (int d = 0; d <= max; d++) {
            // Snapshot of v before round d updates it, covering diagonals -d-1 to d+1 (2d+3
            // entries). Backtrack reads this copy as saved[k + d + 1], so it sees the end points
            // reached after d-1 edits, which is what it needs to find each step's predecessor.
            trace.Add(v[(offset - d - 1)..(offset - d - 1 + (2 * d + 3))]);
            for (int k = -d; k <= d; k += 2) {
                // x indexes the old lines and y the new ones. Taking diagonal k+1 keeps x and
                // advances y (a line inserted in the new text). Taking k-1 advances x (a line
                // dropped from the old text).
                int x = k == -d || (k != d && v[offset + k - 1] < v[offset + k + 1]) ? v[offset + k + 1] : v[offset + k - 1] + 1;
                int y = x - k;
                while (x < n && y < m && old[a0 + x] == current[b0 + y]) {
                    x++;
                    y++;
                }
                v[offset + k] = x;
                if (x >= n && y >= m) {
                    Backtrack(trace, d, n, m, (ox, ny) => match[b0 + ny] = a0 + ox);
                    return;
                }
            }
        }
    }

    private static void Backtrack(List<int[]> trace, int depth, int n, int m, Action<int, int> matched) {
        int x = n, y = m;
        for (int d = depth; d > 0; d--) {
            int[] saved = trace[d];
            int V(int k) => saved[k + d + 1];
            int k = x - y;
            int previous = k == -d || (k != d && V(k - 1) < V(k + 1)) ? k + 1 : k - 1;
            int px = V(previous), py = px - previous;
            while (x > px && y > py) {
                matched(x - 1, y - 1);
                x--;
                y--;
            }
            x = px;
            y = py;
        }
        // What remains is the snake of round 0 from (0, 0), made only of matches. Pairs are
        // reported from the end towards the start.
        while (x > 0 && y > 0) {
            matched(x - 1, y - 1);
            x--;
            y--;
        }
    }

    /// <summary>Builds a document node's line records from its new text: matched lines keep their original author, unattributed ones take the current writer.</summary>
    public static List<AttributedLine> Attribute(IReadOnlyList<AttributedLine> lines, string text, string authorId, DateTimeOffset? time, out bool changed) {
        uint[] hashes = Hashes(text);
        int[] match = MatchLines(lines.Select(l => l.Hash).ToArray(), hashes);
        var result = new List<AttributedLine>(hashes.Length);
        // A pure reorder keeps the count, but any line moved out of order has no match and sets
        // changed below. Matched lines keep their old time as well as their author.
        changed = hashes.Length != lines.Count;
        for (int i = 0; i < hashes.Length; i++) {
            if (match[i] >= 0) result.Add(lines[match[i]]);
            else {
                result.Add(new AttributedLine(hashes[i], authorId, time));
                changed = true;
            }
        }
        return result;
    }

    /// <summary>Records for a node without an attribution yet, e.g. the body of a freshly opened file.</summary>
    public static List<AttributedLine> Unattributed(string text) => Hashes(text).Select(h => new AttributedLine(h, null, null)).ToList();

    /// <summary>
    /// Drops sub-second ticks and moves to offset zero. 12:00:00.750+02:00 becomes 10:00:00Z, so
    /// FormatTime and ParseTime round-trip.
    /// </summary>
    public static DateTimeOffset Truncate(DateTimeOffset time) => new(time.UtcTicks - time.UtcTicks % TimeSpan.TicksPerSecond, TimeSpan.Zero);

    public static string FormatTime(DateTimeOffset time) => Truncate(time).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Text without an offset is read as UTC.
    /// </summary>
    public static DateTimeOffset? ParseTime(string? text) =>
        text != null && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var t)
            ? Truncate(t)
            : null;

    /// <summary>
    /// The agent configuration an external process is running under, or null for anything that is not a configured agent. argv[0] is matched against the
    /// agents' commands; for a runtime launcher, its first non-option operand is matched by program name or by the npm package it lies in.
    /// </summary>
    public static AgentDefinition? RunningAgent(IReadOnlyList<AgentDefinition> agents, IEnumerable<IReadOnlyList<string>> programs) {
        foreach (var arguments in programs) {
            if (arguments.Count == 0) continue;
            string executable = ProgramName(arguments[0]);
            var match = AgentByCommand(agents, executable);
            if (match != null) return match;
            if (!Launchers.Contains(executable)) continue;
            // Only the first non-option operand is examined; the break statements stop the search
            // after it. "node --inspect C:/x/node_modules/@scope/foo-cli/bin.js" checks "bin" and
            // then the package "foo-cli", which matches an agent whose Command is "foo".
            foreach (string argument in arguments.Skip(1)) {
                if (IsOption(argument)) continue;
                match = AgentByCommand(agents, ProgramName(argument));
                if (match != null) return match;
                string? package = PackageName(argument);
                if (package == null) break;
                match = agents.FirstOrDefault(a => package == a.Command || package.StartsWith(a.Command + "-", StringComparison.Ordinal));
                if (match != null) return match;
                break;
            }
        }
        return null;
    }

    private static AgentDefinition? AgentByCommand(IReadOnlyList<AgentDefinition> agents, string name) =>
        name.Length == 0 ? null : agents.FirstOrDefault(a => string.Equals(ProgramName(a.Command), name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Two-character slash words such as cmd's "/c" count as options. Empty words count too,
    /// because a quoted "" survives SplitCommandLine.
    /// </summary>
    private static bool IsOption(string arg) => arg.StartsWith('-') || (arg.Length == 2 && arg[0] == '/') || arg.Length == 0;

    private static string ProgramName(string path) {
        string name = path.Trim().Trim('"');
        int slash = name.LastIndexOfAny(new[] { '/', '\\' });
        string file = name[(slash + 1)..];
        int dot = file.LastIndexOf('.');
        // dot > 0 keeps a leading-dot name such as ".bin" whole. "C:\Tools\Node.EXE" becomes
        // "node".
        return (dot > 0 ? file[..dot] : file).ToLowerInvariant();
    }

    /// <summary>
    /// The package directory following the last "node_modules" segment of a path (the package's own name under an "@scope"), or null for any other path.
    /// </summary>
    private static string? PackageName(string path) {
        string[] segments = path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        int index = Array.FindLastIndex(segments, p => p.Equals("node_modules", StringComparison.OrdinalIgnoreCase));
        if (index < 0 || index + 1 >= segments.Length) return null;
        string package = segments[index + 1];
        // The last node_modules wins, so a nested dependency resolves to the innermost package.
        // "@scope/name" yields "name", but a bare trailing "@scope" is returned as is.
        return (package.StartsWith('@') && index + 2 < segments.Length ? segments[index + 2] : package).ToLowerInvariant();
    }

    /// <summary>Splits a command line into words at unquoted whitespace, dropping the quotes, so the first one names the process that runs.</summary>
    public static List<string> SplitCommandLine(string commandLine) {
        var args = new List<string>();
        var arg = new StringBuilder();
        bool quoted = false, hasArg = false;
        foreach (char c in commandLine) {
            // Quotes only toggle grouping and are dropped; backslashes are kept literally. An
            // empty pair still produces an empty word.
            if (c == '"') {
                quoted = !quoted;
                hasArg = true;
            } else if (!quoted && char.IsWhiteSpace(c)) {
                if (hasArg) args.Add(arg.ToString());
                arg.Clear();
                hasArg = false;
            } else {
                arg.Append(c);
                hasArg = true;
            }
        }
        if (hasArg) args.Add(arg.ToString());
        return args;
    }
}

/// <summary>
/// Reading and writing of the per-file authorship sidecar. The file is a small, plain JSON document with a version number
/// so the format can evolve; a file with a higher version is treated as unreadable rather than half-understood.
/// </summary>
internal static class AuthorshipFile {
    public enum Status { Ok, Missing, Corrupt, Unsupported }

    public sealed record Contents(Status Status, IReadOnlyList<Author> Authors, IReadOnlyList<AttributedLine> Lines);

    private static readonly Contents Missing = new(Status.Missing, Array.Empty<Author>(), Array.Empty<AttributedLine>());
    private static readonly Contents Corrupt = new(Status.Corrupt, Array.Empty<Author>(), Array.Empty<AttributedLine>());
    private static readonly Contents Unsupported = new(Status.Unsupported, Array.Empty<Author>(), Array.Empty<AttributedLine>());

    public static string Serialize(IReadOnlyList<AttributedLine> lines, Func<string, Author> names) {
        var authors = lines.Select(l => l.AuthorId).OfType<string>().Distinct(StringComparer.Ordinal)
            .Select(id => { var a = names(id); return "{\"id\":" + Quote(id) + ",\"kind\":" + Quote(a.Kind) + ",\"name\":" + Quote(a.Name) + "}"; });
        var rows = lines.Select(l => "{\"h\":\"" + Authorship.Hex(l.Hash) + "\",\"a\":" + (l.AuthorId is { } a ? Quote(a) : "null") + ",\"t\":" + (l.Time is { } t ? Quote(Authorship.FormatTime(t)) : "null") + "}");
        return "{ \"version\": 1,\n  \"authors\": [\n    " + string.Join(",\n    ", authors) + " ],\n  \"lines\": [\n    " + string.Join(",\n    ", rows) + " ] }\n";
    }

    private static string Quote(string text) {
        var sb = new StringBuilder(text.Length + 2).Append('"');
        foreach (char c in text) {
            switch (c) {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    else sb.Append(c);
                    break;
            }
        }
        return sb.Append('"').ToString();
    }

    public static Contents Parse(string json) {
        try {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object || !root.TryGetProperty("version", out var versionElement) ||
                versionElement.ValueKind != System.Text.Json.JsonValueKind.Number || !versionElement.TryGetInt32(out int version)) return Corrupt;
            // Versions above 1 are Unsupported, while versions below 1 fall through to Corrupt on
            // the next line.
            if (version > 1) return Unsupported;
            if (version != 1 || !root.TryGetProperty("lines", out var linesElement) || linesElement.ValueKind != System.Text.Json.JsonValueKind.Array) return Corrupt;

            var authors = new List<Author>();
            if (root.TryGetProperty("authors", out var authorsElement) && authorsElement.ValueKind == System.Text.Json.JsonValueKind.Array) {
                foreach (var entry in authorsElement.EnumerateArray()) {
                    string? id = Text(entry, "id"), kind = Text(entry, "kind"), name = Text(entry, "name");
                    // A malformed author entry is skipped, whereas a malformed line entry below
                    // makes the whole file Corrupt.
                    if (id is { Length: > 0 } && kind is not null && name is not null) authors.Add(new Author(id, kind, name));
                }
            }

            var lines = new List<AttributedLine>();
            foreach (var entry in linesElement.EnumerateArray()) {
                if (entry.ValueKind != System.Text.Json.JsonValueKind.Object || Text(entry, "h") is not { Length: 8 } hash ||
                    !uint.TryParse(hash, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint code)) return Corrupt;
                string? author = Text(entry, "a");
                // An empty author id reads as null, and an unparsable time reads as null rather
                // than Corrupt.
                lines.Add(new AttributedLine(code, author is { Length: > 0 } ? author : null, Authorship.ParseTime(Text(entry, "t"))));
            }
            // SplitLines never returns fewer than one line, so an empty lines array cannot come
            // from Serialize.
            return lines.Count == 0 ? Corrupt : new Contents(Status.Ok, authors, lines);
        } catch (System.Text.Json.JsonException) {
            return Corrupt;
        }
    }

    private static string? Text(System.Text.Json.JsonElement e, string key) =>
        e.ValueKind == System.Text.Json.JsonValueKind.Object && e.TryGetProperty(key, out var p) && p.ValueKind == System.Text.Json.JsonValueKind.String ? p.GetString() : null;

    public static Contents Read(string path) {
        try {
            return File.Exists(path) ? Parse(File.ReadAllText(path, Encoding.UTF8)) : Missing;
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            return Corrupt;
        }
    }

    public static void Write(string path, string text) {
        string folder = Path.GetDirectoryName(path)!;
        if (!Directory.Exists(folder)) {
            var created = Directory.CreateDirectory(folder);
            // Hidden is set only when the folder is first created here.
            if (OperatingSystem.IsWindows()) created.Attributes |= FileAttributes.Hidden;
        }
        // The new text is written beside the sidecar and moved over it, so an interrupted write
        // leaves the previous sidecar in place.
        string temporary = path + ".tmp";
        File.WriteAllText(temporary, text, new UTF8Encoding(false));
        File.Move(temporary, path, overwrite: true);
    }

    public static void Delete(string path) {
        File.Delete(path);
        string folder = Path.GetDirectoryName(path)!;
        // The folder is removed only once no other document's sidecar remains in it.
        if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder);
    }
}
