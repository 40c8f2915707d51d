namespace MarkdownReader;

/// <summary>
/// The live per-document line ledger: attributes what changed since the last
/// record to who changed it, keeps the persisted author set, and writes the
/// <c>.mdcode</c> sidecar.
/// </summary>
internal sealed class AuthorshipTracker
{
    /// <summary>
    /// Replaced wholesale on a recorded edit, open or clear; other code gets the ledger only
    /// through methods of this class.
    /// </summary>
    List<AttributedLine> _lines;
    /// <summary>
    /// Author ids match ordinally, so ids differing only in case are different authors.
    /// </summary>
    readonly Dictionary<string, Author> _authors = new(StringComparer.Ordinal);
    readonly bool _readOnly;                      // unsupported sidecar: view attributed, never write
    public string DocumentPath { get; private set; }

    AuthorshipTracker(string path, List<AttributedLine> lines,
        IEnumerable<Author> authors, bool readOnly)
    {
        DocumentPath = path; _lines = lines; _readOnly = readOnly;
        // A later entry with the same id replaces an earlier one.
        foreach (var a in authors) _authors[a.Id] = a;
    }

    /// <summary>Attribute the loaded text: the sidecar's saved lines, with whatever changed outside MarkdownCode recorded as external at the file's mtime, as if an earlier session wrote it. Without a readable sidecar (new or corrupt) the text starts unattributed. Authors named in an unsupported sidecar stay merged in for display, but the write path refuses to overwrite that sidecar.</summary>
    public static AuthorshipTracker Open(string path, string text, DateTimeOffset modified, IEnumerable<Author> known)
    {
        var side = AuthorshipFile.Read(Authorship.SidecarPath(path));
        // Concat order matters: the constructor keeps the last entry per id, so a known author
        // overrides the sidecar's copy of the same id.
        var authors = side.Authors.Concat(known);
        // Only an Unsupported sidecar makes the tracker read-only; a missing or corrupt one starts
        // unattributed but writable.
        if (side.Status != AuthorshipFile.Status.Ok)
            return new(path, Authorship.Unattributed(text), authors,
                readOnly: side.Status == AuthorshipFile.Status.Unsupported);
        // The sidecar's lines are copied into a list this tracker owns.
        var t = new AuthorshipTracker(path, [.. side.Lines], authors, readOnly: false);
        // Diffing the saved ledger against the loaded text attributes outside edits to External;
        // when nothing differs, Record returns false and nothing is written.
        t.Record(text, Authorship.External, modified);
        return t;
    }

    /// <summary>A new, unsaved document: an empty text owns no lines yet, so whatever appears later belongs to whoever edits it.</summary>
    public static AuthorshipTracker ForNewDocument(string path, IEnumerable<Author> known) => new(path, [], known, readOnly: false);

    public string SidecarPath => Authorship.SidecarPath(DocumentPath);
    public bool HasAuthors => _lines.Exists(l => l.AuthorId != null);

    /// <summary>Attribute the edit (if any) to this author and persist. Returns false when the text is unchanged. <see cref="Authorship.Truncate"/> the time so what we keep equals what the sidecar persists.</summary>
    public bool Record(string text, Author author, DateTimeOffset time)
    {
        var next = Authorship.Attribute(_lines, text, author.Id, Authorship.Truncate(time), out var changed);
        // An unchanged text neither registers the author nor writes the sidecar.
        if (!changed) return false;
        _lines = next;
        _authors[author.Id] = author;
        // Saves after the ledger and author set are updated, so the sidecar matches the in-memory
        // state.
        Save();
        return true;
    }

    /// <summary>The ledger the edit would leave, without committing — to draw the surface behind a dialog to confirm against while the edit is still undoable.</summary>
    public IReadOnlyList<AttributedLine> Preview(string text, Author author, DateTimeOffset time)
        => Authorship.Attribute(_lines, text, author.Id, Authorship.Truncate(time), out _);

    /// <summary>Carry the ledger to a new document path after Save As; rewrites the sidecar at the new name.</summary>
    public void MoveTo(string path)
    {
        DocumentPath = path;
        // A fully unattributed ledger creates no sidecar at the new path.
        if (HasAuthors) Save();
    }

    /// <summary>Remove attribution from this document (the sidecar is deleted when present), carrying the author set so a later recorded edit can still name authors.</summary>
    public void Clear(string text)
    {
        _lines = Authorship.Unattributed(text);
        // The author set is kept and nothing is saved; the next Record writes a fresh sidecar.
        if (File.Exists(SidecarPath)) AuthorshipFile.Delete(SidecarPath);
    }

    /// <summary>The author's kind for the margin: the registered kind, else the id heuristic.</summary>
    public string KindOf(string id) => Named(id).Kind;

    /// <summary>
    /// An id with no registered author gets a kind from the id heuristic and uses the id as its
    /// display name.
    /// </summary>
    Author Named(string id) => _authors.TryGetValue(id, out var a) ? a : new Author(id, Authorship.IsHuman(id) ? Authorship.HumanKind : Authorship.AiKind, id);

    /// <summary>The mdcode of the current ledger (for tests/debugging; the sidecar holds the same).</summary>
    public string Serialize() => AuthorshipFile.Serialize(_lines, Named);

    /// <summary>Best effort: attribution is secondary, so a failed write (locked or unwritable folder) must not interrupt editing or saving the document.</summary>
    void Save()
    {
        if (_readOnly) return; // an unsupported sidecar must survive this newer-only edit intact
        try { AuthorshipFile.Write(SidecarPath, Serialize()); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>The JSON the page renders. Authors are listed once; <c>you</c> flags the row that edits mark yours; an attributed line carries its author and when it was last written, an unattributed one nulls on both. The time is the raw ledger instant, letting the page phrase it relative to now and refresh as time passes.</summary>
    public string PageData(IReadOnlyList<AttributedLine> lines, bool show, Author you)
    {
        using var stream = new MemoryStream();
        // The writer sits in its own block so disposing it flushes into the stream before ToArray
        // reads it.
        using (var w = new System.Text.Json.Utf8JsonWriter(stream))
        {
            w.WriteStartObject();
            w.WriteBoolean("show", show);
            w.WriteStartArray("authors");
            // Each author appears once, in order of first appearance among the lines.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var line in lines)
            {
                // Unattributed lines add no author entry.
                if (line.AuthorId is not { } id || !seen.Add(id)) continue;
                var a = Named(id);
                w.WriteStartObject();
                w.WriteString("id", a.Id); w.WriteString("kind", a.Kind); w.WriteString("name", a.Name);
                w.WriteBoolean("you", a.Id == you.Id);
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteStartArray("lines");
            foreach (var line in lines)
            {
                w.WriteStartObject();
                if (line.AuthorId is { } a) w.WriteString("a", a); else w.WriteNull("a");
                if (line.Time is { } t) w.WriteString("t", Authorship.FormatTime(t)); else w.WriteNull("t");
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteEndObject();
        }
        return System.Text.Encoding.UTF8.GetString(stream.ToArray());
    }
}
