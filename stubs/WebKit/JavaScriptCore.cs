// STAND-IN for the unserved GirCore.JavaScriptCore-6.0 binding (see Native.cs): JSCValue over the
// real libjavascriptcoregtk-6.0.so.1.
using System.Runtime.InteropServices;
using WebKit;
using static WebKit.Native;

namespace JavaScriptCore;

public sealed class Value : GObject.Object, GObject.GTypeProvider, GObject.InstanceFactory
{
    [DllImport(JscLib)] private static extern nuint jsc_value_get_type();
    [DllImport(JscLib)] private static extern bool jsc_value_is_string(IntPtr v);
    [DllImport(JscLib)] private static extern IntPtr jsc_value_to_string(IntPtr v);
    [DllImport(JscLib)] private static extern IntPtr jsc_value_to_json(IntPtr v, uint indent);

    private Value(IntPtr ptr) : base(new GObject.Internal.ObjectHandle(ptr)) { }
    public static new GObject.Type GetGType() => new(jsc_value_get_type());
    static object GObject.InstanceFactory.Create(IntPtr ptr, bool ownsHandle) => Wrap(ptr, ownsHandle)!;
    internal static Value? Wrap(IntPtr ptr, bool owned) => Native.Wrap(ptr, owned, p => new Value(p));

    public bool IsString() => jsc_value_is_string(Ptr(this));

    /// <summary>The value converted to a string, as JavaScript's String(value) does.</summary>
    public override string? ToString() => TakeString(jsc_value_to_string(Ptr(this)));

    /// <summary>The value as JSON; null for a value JSON cannot hold, such as undefined.</summary>
    public string? ToJson(uint indent) => TakeString(jsc_value_to_json(Ptr(this), indent));
}
