using System.Reflection;

namespace MarkdownReader.Tests;

/// <summary>
/// The program's App, registered once on the GTK thread as Program.Main starts it (without
/// entering its own main loop, which the test thread runs), and reflection into MainWindow's
/// private state where a test has to look at what the window holds.
/// </summary>
internal static class TestApp
{
    private static App? _app;

    /// <summary>The registered App; call on the GTK thread.</summary>
    public static App App
    {
        get
        {
            if (_app is null)
            {
                _app = new App();
                _app.GtkApp.Register(null);
            }
            return _app;
        }
    }

    /// <summary>Opens <paramref name="path"/> as the command line does, and waits for its page.</summary>
    public static async Task<MainWindow> OpenAsync(string? path)
    {
        var before = App.Windows.Count;
        if (path is null) App.OpenWindow(null);
        else App.GtkApp.Open([Gio.FileHelper.NewForPath(path)], 1, "");
        await Gui.Until(() => App.Windows.Count > before);
        var window = App.Windows[^1];
        await Gui.Until(() => Get<bool>(window, "_pageLoaded"));
        return window;
    }

    /// <summary>Pro through a fresh 14-day trial (or, with <paramref name="pro"/> false, no trial at all).</summary>
    public static void Trial(bool pro = true)
    {
        Xdg.PrepareFolders();
        foreach (var f in new[] { Path.Combine(Xdg.ConfigFolder, "trial"), Path.Combine(Xdg.DataFolder, "trial") }) File.Delete(f);
        Edition.RefreshTrial();
        if (pro) Edition.StartTrial();
        Edition.NotifyChanged();
    }

    /// <summary>Runs one of the window's actions (a menu item or shortcut).</summary>
    public static void Act(MainWindow w, string action, string? parameter = null) =>
        Get<Dictionary<string, Gio.SimpleAction>>(w, "_actions")[action].Activate(parameter is null ? null : GLib.Variant.NewString(parameter));

    /// <summary>Answers the next file dialog (the one GTK shows without a desktop portal) with <paramref name="path"/>.</summary>
    public static async Task AnswerFileDialogAsync(string path)
    {
        Gtk.FileChooserDialog? dialog = null;
        await Gui.Until(() => (dialog = Toplevels().OfType<Gtk.FileChooserDialog>().FirstOrDefault(d => d.GetVisible())) is not null);
        // The chooser sets itself up after it shows; the answer goes in once it has.
        await Gui.Until(() => dialog!.GetCurrentFolder() is not null);
        if (dialog!.GetAction() == Gtk.FileChooserAction.Save) dialog.SetCurrentName(path);
        await Gui.Until(() =>
        {
            if (dialog.GetFile()?.GetPath() == path) return true;
            if (dialog.GetAction() == Gtk.FileChooserAction.Open) dialog.SetFile(Gio.FileHelper.NewForPath(path));
            else if (dialog.GetAction() == Gtk.FileChooserAction.SelectFolder) dialog.SetCurrentFolder(Gio.FileHelper.NewForPath(path));
            return false;
        });
        dialog.Response((int)Gtk.ResponseType.Accept);
    }

    /// <summary>The open toplevel windows.</summary>
    public static IEnumerable<Gtk.Window> Toplevels()
    {
        var list = Gtk.Window.GetToplevels();
        for (uint i = 0; i < list.GetNItems(); i++)
            if (list.GetObject(i) is Gtk.Window w) yield return w;
    }

    /// <summary>The Adw dialog a window shows, once it shows one.</summary>
    public static async Task<Adw.AlertDialog> DialogAsync(MainWindow w)
    {
        await Gui.Until(() => w.Window.GetVisibleDialog() is Adw.AlertDialog);
        return (Adw.AlertDialog)w.Window.GetVisibleDialog()!;
    }

    /// <summary>Clicks the button labelled <paramref name="label"/> inside <paramref name="root"/>, as a user would.</summary>
    public static async Task ClickAsync(Gtk.Widget root, string label)
    {
        Gtk.Button? Find(Gtk.Widget w)
        {
            if (w is Gtk.Button b && b.GetMapped() && (b.GetLabel() == label || b.GetChild() is Gtk.Label l && l.GetLabel() == label)) return b;
            for (var c = w.GetFirstChild(); c is not null; c = c.GetNextSibling())
                if (Find(c) is { } found) return found;
            return null;
        }
        Gtk.Button? button = null;
        await Gui.Until(() => (button = Find(root)) is not null);
        button!.Activate();
    }

    /// <summary>Closes every window without asking about changes.</summary>
    public static async Task CloseAllAsync()
    {
        foreach (var w in App.Windows.ToList())
        {
            Set(w, "_closeConfirmed", true);
            (w.Window.GetVisibleDialog() as Adw.Dialog)?.ForceClose();
            w.Window.Close();
        }
        await Gui.Until(() => App.Windows.Count == 0);
    }

    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    public static T Get<T>(object o, string name) =>
        (T)(o.GetType().GetField(name, Any)?.GetValue(o) ?? o.GetType().GetProperty(name, Any)!.GetValue(o))!;

    public static void Set(object o, string name, object? value) => o.GetType().GetField(name, Any)!.SetValue(o, value);

    public static object? Call(object o, string name, params object?[] args) =>
        o.GetType().GetMethods(Any).First(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(o, args);

    public static async Task<T> CallAsync<T>(object o, string name, params object?[] args) => await (Task<T>)Call(o, name, args)!;

    /// <summary>Runs a script in the window's preview and returns its value as JSON.</summary>
    public static async Task<string> PageAsync(MainWindow w, string script) =>
        (await Get<WebKit.WebView>(w, "_webView").EvaluateJavascriptAsync(script)).ToJson(0) ?? "null";
}
