// STAND-IN for the unserved GirCore.WebKit-6.0 / GirCore.JavaScriptCore-6.0 bindings: a hand-written
// binding of just the members the program calls, over the real libwebkitgtk-6.0.so.4 and
// libjavascriptcoregtk-6.0.so.1, in the GirCore 0.8.1 wrapper pattern so its types mix with Gtk's.
using System.Runtime.InteropServices;

namespace WebKit;

/// <summary>Wraps native GObject instances the way GirCore's generated classes do.</summary>
internal static class Native
{
    public const string WebKitLib = "libwebkitgtk-6.0.so.4";
    public const string JscLib = "libjavascriptcoregtk-6.0.so.1";
    public const string GLibLib = "libglib-2.0.so.0";

    [DllImport(GLibLib)] public static extern void g_free(IntPtr mem);

    /// <summary>The managed wrapper of <paramref name="ptr"/>: the cached one, or a new one holding a toggle reference.
    /// <paramref name="owned"/> says the caller was given a reference, which the wrapper then takes over.</summary>
    public static T? Wrap<T>(IntPtr ptr, bool owned, Func<IntPtr, T> make) where T : GObject.Object
    {
        if (ptr == IntPtr.Zero) return null;
        if (GObject.Internal.InstanceCache.TryGetObject(ptr, out var known) && known is T cached)
        {
            if (owned) GObject.Internal.Object.Unref(ptr);
            return cached;
        }
        var obj = make(ptr);
        GObject.Internal.InstanceCache.AddToggleRef(obj);
        if (GObject.Internal.Object.IsFloating(ptr))
        {
            // A fresh widget: sink its floating reference, then drop it, leaving the toggle reference.
            GObject.Internal.Object.RefSink(ptr);
            GObject.Internal.Object.Unref(ptr);
        }
        else if (owned) GObject.Internal.Object.Unref(ptr);
        return obj;
    }

    /// <summary>A UTF-8 string the caller owns, read and freed.</summary>
    public static string? TakeString(IntPtr str)
    {
        if (str == IntPtr.Zero) return null;
        var text = Marshal.PtrToStringUTF8(str);
        g_free(str);
        return text;
    }

    public static IntPtr Ptr(GObject.Object obj) => obj.Handle.DangerousGetHandle();
}
