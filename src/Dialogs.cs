namespace MarkdownReader;

/// <summary>Native GTK 4 dialogs, awaited through TaskCompletionSource.</summary>
internal static class Dialogs
{
    public const string Cancel = "cancel";

    /// <summary>An adw::AlertDialog with arbitrary responses. Escape and clicking away pick the Cancel
    /// response when there is one, else the first response.</summary>
    public static Task<string> ChooseAsync(Gtk.Widget? parent, string heading, string body, IEnumerable<(string Id, string Label)> responses, string? suggested = null, string? destructive = null)
    {
        var dialog = Adw.AlertDialog.New(heading, body);
        string? first = null;
        foreach (var (id, label) in responses)
        {
            dialog.AddResponse(id, label);
            first ??= id;
        }
        // Escape and click-away need a close response. Cancel wins when it was added, else the
        // first response; with no responses at all the id is "cancel" even though no such button
        // exists.
        dialog.SetCloseResponse(dialog.HasResponse(Cancel) ? Cancel : first ?? Cancel);
        // With no suggested id the default falls to the first response, so a destructive
        // ConfirmAsync defaults to Cancel and Enter never confirms it.
        dialog.SetDefaultResponse(suggested ?? first ?? Cancel);
        if (suggested != null)
            dialog.SetResponseAppearance(suggested, Adw.ResponseAppearance.Suggested);
        if (destructive != null)
            dialog.SetResponseAppearance(destructive, Adw.ResponseAppearance.Destructive);

        var reply = new TaskCompletionSource<string>();
        // TrySetResult, so a second response emission is ignored instead of throwing on an already
        // completed task.
        dialog.OnResponse += (_, e) => reply.TrySetResult(e.Response);
        dialog.Present(parent);
        return reply.Task;
    }

    /// <summary>An informational message with one OK button.</summary>
    public static Task InfoAsync(Gtk.Widget? parent, string heading, string body = "")
        => ChooseAsync(parent, heading, body, [("ok", "OK")]);

    /// <summary>Yes/No question. Cancel unless the user confirms.</summary>
    public static async Task<bool> ConfirmAsync(Gtk.Widget parent, string heading, string body, string okLabel = "OK", bool destructive = false)
        => await ChooseAsync(parent, heading, body, [(Cancel, "Cancel"), ("ok", okLabel)],
            destructive ? null : "ok", destructive ? "ok" : null) == "ok";

    // ---- file filters ----

    public static Gtk.FileFilter Filter(string name, params string[] patterns)
    {
        var filter = Gtk.FileFilter.New();
        filter.SetName(name);
        foreach (var pattern in patterns)
            filter.AddPattern(pattern);
        return filter;
    }

    /// <summary>
    /// Each extension is listed as written and in upper case, e.g. ".md" gives "*.md" and "*.MD"; a
    /// mixed spelling such as "*.Md" is not listed.
    /// </summary>
    public static Gtk.FileFilter MarkdownFilter()
        => Filter("Markdown files", Program.MarkdownExtensions.SelectMany(e => new[] { "*" + e, "*" + e.ToUpperInvariant() }).ToArray());

    private static Gtk.FileDialog MakeFileDialog(string title, string? folder, params Gtk.FileFilter[] filters)
    {
        var dialog = Gtk.FileDialog.New();
        dialog.SetTitle(title);
        dialog.SetModal(true);

        if (filters.Length > 0)
        {
            // The store is typed to FileFilter so SetFilters gets a list model of filters.
            var model = Gio.ListStore.New(Gtk.FileFilter.GetGType());
            foreach (var filter in filters)
                model.Append(filter);
            dialog.SetFilters(model);
            // The first filter is the default, so callers put the preferred one first.
            dialog.SetDefaultFilter(filters[0]);
        }
        // A folder that no longer exists is skipped rather than handed to the dialog.
        if (folder != null && Directory.Exists(folder))
            dialog.SetInitialFolder(Gio.FileHelper.NewForPath(folder));
        return dialog;
    }

    /// <summary>Open dialog for markdown files (plus an "All files" filter). Empty list on cancel.</summary>
    public static Task<List<string>> OpenMarkdownFilesAsync(Gtk.Window? parent = null, string? folder = null)
        => OpenFilesAsync(parent, "Open Markdown File", folder, MarkdownFilter(), Filter("All files", "*"));

    /// <summary>Open dialog returning any number of chosen local file paths. An empty list means cancel.</summary>
    public static async Task<List<string>> OpenFilesAsync(Gtk.Window? parent, string title, string? folder,
        params Gtk.FileFilter[] filters)
    {
        var dialog = MakeFileDialog(title, folder, filters);
        try
        {
            var files = await dialog.OpenMultipleAsync(parent);
            var paths = new List<string>();
            // A null result yields an empty list; files without a local path are dropped.
            for (uint i = 0; files is not null && i < files.GetNItems(); i++)
                if (files.GetObject(i) is Gio.File file && file.GetPath() is { } path)
                    paths.Add(path);
            return paths;
        }
        catch (GLib.GException)
        {
            // Cancelling or dismissing the dialog surfaces as a GException, mapped to an empty
            // list.
            return new List<string>();
        }
    }

    /// <summary>Open dialog returning the chosen local file path, or null on cancel.</summary>
    public static async Task<string?> OpenFileAsync(Gtk.Window parent, string title, string? folder = null,
        params Gtk.FileFilter[] filters)
    {
        var dialog = MakeFileDialog(title, folder, filters);
        try
        {
            // A chosen file with no local path also yields null.
            return (await dialog.OpenAsync(parent))?.GetPath();
        }
        catch (GLib.GException)
        {
            return null;
        }
    }

    /// <summary>Save dialog returning the chosen local file path, or null on cancel.</summary>
    public static async Task<string?> SaveFileAsync(Gtk.Window parent, string title, string? folder, string name,
        params Gtk.FileFilter[] filters)
    {
        var dialog = MakeFileDialog(title, folder, filters);
        dialog.SetInitialName(name);
        try
        {
            return (await dialog.SaveAsync(parent))?.GetPath();
        }
        catch (GLib.GException)
        {
            return null;
        }
    }

    /// <summary>Folder picker returning the chosen local folder path, or null on cancel.</summary>
    public static async Task<string?> SelectFolderAsync(Gtk.Window parent, string title, string? folder)
    {
        var dialog = MakeFileDialog(title, folder);
        try
        {
            return (await dialog.SelectFolderAsync(parent))?.GetPath();
        }
        catch (GLib.GException)
        {
            return null;
        }
    }
}
