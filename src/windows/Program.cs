using System.IO;
using System.Runtime.InteropServices;

namespace MarkdownReader;

internal static partial class Program
{
    public const string AppName = "Markdown Reader";

    /// <summary>The registry key both editions register as; Reader-installed and Pro-installed copies share it.</summary>
    public const string ProgId = "ElvaNor.MarkdownReader";

    /// <summary>The bundled guide's heading on terminals and AI agents.</summary>
    public const string AgentsGuideAnchor = "terminal-and-ai-agents";

    /// <summary>
    /// Lets any process take the foreground.
    /// </summary>
    private const int AsfwAny = -1;

    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int dwProcessId);

    [STAThread]
    private static void Main(string[] args)
    {
        // A launch is "no file named" only when none of the arguments is a real
        // file.
        var namedFiles = args.Where(File.Exists).Select(Path.GetFullPath).ToList();

        // A second copy forwards its files to the one already running and leaves
        // before any of the machinery below begins.
        using var firstInstance = SingleInstance.Claim();
        // Null when another copy already holds the claim.
        if (firstInstance == null)
        {
            // The copy already running is the one that should come to the front.
            AllowSetForegroundWindow(AsfwAny);

            // Not answered: this copy starts normally, but listens on no pipe.
            if (SingleInstance.Forward(SingleInstance.PipeName, namedFiles))
                return;

            // The copy that should have answered didn't; we're the only instance there is.
        }

        // These must come before any window is created.
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // Best effort: a failed registration mustn't stop the app from starting.
        try { RegisterOpenWithCurrentUser(); }
        catch { }

        const string editorFailure = "Markdown Reader couldn't set up its editor component.";
        // Returns an error message, or null on success; checked before any editor window exists.
        string? editorError = ScintillaNative.Prepare();
        if (editorError != null)
        {
            MessageBox.Show(editorFailure + "\n\n" + editorError, AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // Await and BeginInvoke continue on the UI thread instead of a pool
        // thread, so awaiting Edition.RecheckAsync can write the form.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());

        using var context = new MultiWindowContext();

        // Files named by later launches arrive here; the handler hops back to the
        // UI thread before touching anything.
        if (firstInstance != null)
        {
            // Subscribed before Listen, so no forwarded file arrives without a handler.
            firstInstance.Received += context.OpenForwarded;
            firstInstance.Listen(SingleInstance.PipeName);
        }

        // A plain launch reopens what was left open last time.
        if (namedFiles.Count == 0 && AppSettings.ReopenDocuments)
            namedFiles.AddRange(AppSettings.SessionFiles.Where(File.Exists));

        // Asked in either edition; a Cancel leaves the list empty and Start decides whether to
        // run.
        if (namedFiles.Count == 0)
            namedFiles.AddRange(context.AskForFiles());

        foreach (var path in namedFiles)
            context.OpenWindow(path);

        // False skips the message loop; Main returns and disposes the context.
        if (context.Start())
            Application.Run(context);
    }

    public static OpenFileDialog MakeOpenDialog() => new()
    {
        Title = "Open Markdown File",
        Multiselect = true,
        Filter = "Markdown files (*.md;*.markdown;*.mdown;*.mkd;*.markdn;*.mdtext)" +
                 "|*.md;*.markdown;*.mdown;*.mkd;*.markdn;*.mdtext" +
                 "|All files (*.*)|*.*",
    };

    /// <summary>
    /// Registers the app for Markdown files so it can open them from Explorer.
    /// Runs on every launch for the current user, so no elevation.
    /// </summary>
    private static void RegisterOpenWithCurrentUser()
    {
        var exe = Environment.ProcessPath ?? Application.ExecutablePath;

        // The per-user classes key needs no administrator rights.
        using var classes = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes")!;

        using (var key = classes.CreateSubKey(ProgId)!)
        {
            key.SetValue("", "Markdown Document");
            using (var icon = key.CreateSubKey("DefaultIcon")!)
                icon.SetValue("", $"\"{exe}\",0");
            using (var open = key.CreateSubKey(@"shell\open\command")!)
                open.SetValue("", $"\"{exe}\" \"%1\"");
        }

        // OpenWithProgids, not the extension's default: this only adds one entry
        // to the Open with list.
        foreach (var extension in MarkdownExtensions)
        {
            using var key = classes.CreateSubKey($@"{extension}\OpenWithProgids")!;
            // Only the value's name matters; it's rewritten every launch, so a moved executable is
            // picked up.
            key.SetValue(ProgId, Array.Empty<byte>(), Microsoft.Win32.RegistryValueKind.None);
        }
    }
}
