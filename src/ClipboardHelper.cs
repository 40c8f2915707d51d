/*
 * Writes text or HTML to the GTK clipboard and reads copied file lists and images back, calling
 * GTK, GLib, GObject and GIO directly where the managed bindings fall short. SetHtmlAndText
 * bundles one byte provider per format into a single native union provider. FilesOf walks the
 * native singly linked list of GFile pointers behind a file-list value, and ReadFilesAsync feeds
 * it from an asynchronous clipboard read. Both async readers turn the native completion callback
 * into a Task through a TaskCompletionSource, resolving to an empty list or null when the read
 * fails.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace MarkdownReader;

/// <summary>Clipboard access: rich text out, images and file lists in.</summary>
internal static partial class ClipboardHelper
{
    private const string GtkLib = "libgtk-4.so.1";
    private const string GLibLib = "libglib-2.0.so.0";
    private const string GObjectLib = "libgobject-2.0.so.0";
    private const string GioLib = "libgio-2.0.so.0";

    [LibraryImport(GtkLib)]
    private static partial nint gdk_file_list_get_files(nint fileList);

    [LibraryImport(GLibLib)]
    private static partial void g_slist_free(nint list);

    [LibraryImport(GLibLib)]
    private static partial void g_free(nint p);

    [LibraryImport(GObjectLib)]
    private static partial nint g_object_ref(nint o);

    [LibraryImport(GioLib)]
    private static partial nint g_file_get_path(nint file);

    [LibraryImport(GtkLib)]
    private static partial nint gdk_content_provider_new_union([In] nint[] providers, nuint count);

    private static Gdk.Clipboard Clipboard(Gtk.Widget widget) => widget.GetClipboard();

    public static void SetText(Gtk.Widget widget, string text) => Clipboard(widget).SetText(text);

    /// <summary>Puts HTML on the clipboard, plus a plain-text alternative when one is given.</summary>
    public static void SetHtmlAndText(Gtk.Widget widget, string html, string plain)
    {
        var htmlProvider = Gdk.ContentProvider.NewForBytes("text/html", GLib.Bytes.New(Encoding.UTF8.GetBytes(html)));
        var providers = new List<Gdk.ContentProvider> { htmlProvider };
        // An empty plain string adds no text formats, so paste targets see only HTML.
        if (plain.Length > 0)
        {
            // One byte buffer backs both text providers, so consumers asking for either the
            // charset-tagged or the bare text/plain type get it.
            var text = GLib.Bytes.New(Encoding.UTF8.GetBytes(plain));
            providers.Add(Gdk.ContentProvider.NewForBytes("text/plain;charset=utf-8", text));
            providers.Add(Gdk.ContentProvider.NewForBytes("text/plain", text));
        }

        // The union takes ownership of every provider, so each gets a reference of its own.
        var handles = providers.Select(p => g_object_ref(p.Handle.DangerousGetHandle())).ToArray();
        // The union pointer is handed to the managed wrapper with ownership, the true argument, so
        // the wrapper releases it.
        var union = Gdk.ContentProvider.NewFromPointer(gdk_content_provider_new_union(handles, (nuint)handles.Length), true);
        Clipboard(widget).SetContent(union);
    }

    public static bool HasImageOrFiles(Gtk.Widget widget)
    {
        var formats = Clipboard(widget).GetFormats();
        return formats.ContainGtype(Gdk.FileList.GetGType())
            || formats.ContainGtype(Gdk.Texture.GetGType())
            || formats.ContainMimeType("image/png");
    }

    /// <summary>The local paths held by a GdkFileList value.</summary>
    public static List<string> FilesOf(GObject.Value value)
    {
        var paths = new List<string>();
        var fileList = value.GetBoxed();
        if (fileList == 0)
            return paths;

        // The list nodes belong to the caller but the GFile objects in them do not, which is why
        // only the list is freed afterwards.
        var list = gdk_file_list_get_files(fileList);
        // GSList: data pointer first, next pointer after it.
        for (var node = list; node != 0; node = Marshal.ReadIntPtr(node, IntPtr.Size))
        {
            // Files with no local path come back as a zero pointer and are skipped; the returned
            // string is caller-owned, hence g_free after copying.
            var native = g_file_get_path(Marshal.ReadIntPtr(node));
            if (native == 0)
                continue;
            var path = Marshal.PtrToStringUTF8(native);
            if (path is { Length: > 0 })
                paths.Add(path);
            g_free(native);
        }
        g_slist_free(list);
        return paths;
    }

    /// <summary>Files copied in a file manager. An empty list when there are none.</summary>
    public static Task<List<string>> ReadFilesAsync(Gtk.Widget widget)
    {
        var clipboard = Clipboard(widget);
        var reply = new TaskCompletionSource<List<string>>();
        // Without a file-list format there is nothing to read, so the task completes at once with
        // an empty list.
        if (!clipboard.GetFormats().ContainGtype(Gdk.FileList.GetGType()))
        {
            reply.SetResult(new List<string>());
            return reply.Task;
        }

        // A failed read surfaces as a GException from the finish call and becomes an empty list
        // rather than a faulted task.
        var callback = new Gio.Internal.AsyncReadyCallbackAsyncHandler((_, result, _) =>
        {
            try
            {
                reply.TrySetResult(FilesOf(clipboard.ReadValueFinish(result)));
            }
            catch (GLib.GException)
            {
                reply.TrySetResult(new List<string>());
            }
        });
        // No cancellable is passed.
        Gdk.Internal.Clipboard.ReadValueAsync(clipboard.Handle.DangerousGetHandle(), Gdk.FileList.GetGType(), GLib.Constants.PRIORITY_DEFAULT, IntPtr.Zero, callback.NativeCallback, IntPtr.Zero);
        return reply.Task;
    }

    /// <summary>The clipboard image as PNG bytes, or null when there is none.</summary>
    public static Task<byte[]?> ReadPngAsync(Gtk.Widget widget)
    {
        var clipboard = Clipboard(widget);
        var reply = new TaskCompletionSource<byte[]?>();
        var callback = new Gio.Internal.AsyncReadyCallbackAsyncHandler((_, result, _) =>
        {
            try
            {
                // The texture is re-encoded as PNG whatever format it was offered in; a null
                // texture gives null.
                var png = clipboard.ReadTextureFinish(result)?.SaveToPngBytes();
                // The bytes are copied into a managed array so the result does not depend on the
                // native buffer.
                reply.TrySetResult(png != null ? png.GetRegionSpan<byte>(0, png.GetSize()).ToArray() : null);
            }
            catch (GLib.GException)
            {
                reply.TrySetResult(null);
            }
        });
        // No format check comes first here; any GException from the finish call, including a
        // missing image, yields null.
        Gdk.Internal.Clipboard.ReadTextureAsync(clipboard.Handle.DangerousGetHandle(), IntPtr.Zero, callback.NativeCallback, IntPtr.Zero);
        return reply.Task;
    }
}
