namespace MarkdownReader;

/// <summary>The Linux edition's entry point.</summary>
internal static partial class Program
{
    /// <summary>Starts the application with the files named on the command line.</summary>
    private static int Main(string[] args)
    {
        Adw.Module.Initialize();
        GtkSource.Module.Initialize();
        WebKit.Module.Initialize();
        GtkSource.Functions.Init();
        return new App().Run(args);
    }
}
