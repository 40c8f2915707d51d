using System.IO;
using System.Reflection;

namespace MarkdownReader;

/// <summary>
/// A document built into the app rather than found on disk: the User Guide
/// and the Markdown Pro tour. They are written from the app's embedded
/// resources into its local data folder, compared with what's already there
/// before being written, and left read-only.
/// </summary>
internal sealed class BundledDocument
{
    private readonly Func<string> _title;

    /// <summary>File name, and the menu item's label.</summary>
    public string Name { get; }

    /// <summary>For error messages, which shouldn't read "The Markdown Pro couldn't be opened".</summary>
    public string Description { get; }

    private BundledDocument(string name, string description, Func<string> title, string? imageFolder = null)
    {
        Name = name;
        Description = description;
        _title = title;
        ImageFolder = imageFolder;
    }

    /// <summary>
    /// Computed on each read, since Edition.DisplayName can change while the app runs.
    /// </summary>
    public string WindowTitle => _title();

    private static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "Markdown Reader");

    public string FilePath => Path.Combine(Folder, Name + ".md");

    /// <summary>
    /// The document's folder when it ships image references; documents
    /// without images never create one.
    /// </summary>
    public string? ImageFolder { get; }

    /// <summary>Writes the file and returns its path. Throws on an I/O failure the caller's message can speak for.</summary>
    public string Extract()
    {
        var assembly = Assembly.GetExecutingAssembly();

        // Images are written before the document, so a failed image write throws before the
        // document is refreshed.
        if (ImageFolder is { } folder)
        {
            foreach (var resource in assembly.GetManifestResourceNames())
            {
                // Resource names may use either slash; one convention keeps
                // the prefix test simple.
                var relative = resource.Replace('\\', '/');
                var prefix = folder + "/";
                if (!relative.StartsWith(prefix, StringComparison.Ordinal)) continue;
                // "pro-tour/a/b.png" lands in Folder\pro-tour\a/b.png; subfolders come through
                // from the resource name.
                Unpack(assembly, resource, Path.Combine(Folder, folder,
                    relative[prefix.Length..]));
            }
        }

        // The document's resource is its name plus ".md", e.g. "User Guide.md".
        Unpack(assembly, Name + ".md", FilePath);
        return FilePath;
    }

    private void Unpack(Assembly assembly, string resource, string path)
    {
        // FileNotFoundException is an IOException, so OpenBundled's message names the document.
        using var source = assembly.GetManifestResourceStream(resource)
                           ?? throw new FileNotFoundException(Description + " is missing from this copy of the app.");
        using var buffer = new MemoryStream();
        source.CopyTo(buffer);

        var bytes = buffer.ToArray();

        // Skip the write when what's already there is exactly right; the bytes
        // are compared outright rather than by timestamp.
        if (File.Exists(path) && File.ReadAllBytes(path).AsSpan().SequenceEqual(bytes))
            return;

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        // Writable again first if an earlier run left it protected.
        if (File.Exists(path))
            File.SetAttributes(path, FileAttributes.Normal);

        File.WriteAllBytes(path, bytes);

        // Protecting it keeps the bundled copy from being edited or saved over.
        File.SetAttributes(path, FileAttributes.ReadOnly);
    }

    public static readonly BundledDocument UserGuide =
        new("User Guide", "The User Guide",
            () => "Markdown Reader User Guide (read-only) — " + Edition.DisplayName);

    /// <summary>Help ▸ Markdown Pro.</summary>
    public static readonly BundledDocument ProTour =
        new("Markdown Pro", "The Markdown Pro tour", () => "Markdown Pro", "pro-tour");

    /// <summary>
    /// OpenWindow searches this list to send bundled paths to OpenBundled.
    /// </summary>
    public static readonly BundledDocument[] All = [UserGuide, ProTour];
}
