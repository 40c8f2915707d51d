// STAND-IN for the unserved GirCore.WebKit-6.0 binding (see Native.cs): the WebKit members the
// program calls, over the real libwebkitgtk-6.0.so.4.
using System.Runtime.InteropServices;
using static WebKit.Native;

namespace WebKit;

public enum LoadEvent { Started = 0, Redirected = 1, Committed = 2, Finished = 3 }

public enum PolicyDecisionType { NavigationAction = 0, NewWindowAction = 1, Response = 2 }

public enum NavigationType { LinkClicked = 0, FormSubmitted = 1, BackForward = 2, Reload = 3, FormResubmitted = 4, Other = 5 }

public enum PrintOperationResponse { Print = 0, Cancel = 1 }

/// <summary>Maps WebKit's GTypes to these wrappers; call once after Gtk's module is initialised.</summary>
public static class Module
{
    private static bool _done;

    /// <summary>
    /// Unlike GirCore's generated Module.Initialize, this one does not initialise Gtk's module
    /// first. It registers only the fourteen GTypes listed below, while GirCore's binding registers
    /// every WebKit type. The flag makes any later call return at once.
    /// </summary>
    public static void Initialize()
    {
        if (_done) return;
        _done = true;
        Register(WebView.GetGType(), (p, o) => WebView.Wrap(p, o));
        Register(Settings.GetGType(), (p, o) => Settings.Wrap(p, o));
        Register(UserContentManager.GetGType(), (p, o) => UserContentManager.Wrap(p, o));
        Register(PolicyDecision.GetGType(), (p, o) => PolicyDecision.Wrap(p, o));
        Register(NavigationPolicyDecision.GetGType(), (p, o) => NavigationPolicyDecision.Wrap(p, o));
        Register(URIRequest.GetGType(), (p, o) => URIRequest.Wrap(p, o));
        Register(PrintOperation.GetGType(), (p, o) => PrintOperation.Wrap(p, o));
        Register(WebContext.GetGType(), (p, o) => WebContext.Wrap(p, o));
        Register(SecurityManager.GetGType(), (p, o) => SecurityManager.Wrap(p, o));
        Register(URISchemeRequest.GetGType(), (p, o) => URISchemeRequest.Wrap(p, o));
        Register(URISchemeResponse.GetGType(), (p, o) => URISchemeResponse.Wrap(p, o));
        Register(ContextMenu.GetGType(), (p, o) => ContextMenu.Wrap(p, o));
        Register(ContextMenuItem.GetGType(), (p, o) => ContextMenuItem.Wrap(p, o));
        Register(JavaScriptCore.Value.GetGType(), (p, o) => JavaScriptCore.Value.Wrap(p, o));
    }

    private static void Register(GObject.Type type, Func<IntPtr, bool, object?> create) =>
        GObject.Internal.DynamicInstanceFactory.Register(type, (p, o) => create(p, o)!);
}

public sealed class LoadChangedSignalArgs : GObject.SignalArgs
{
    public LoadEvent LoadEvent => Args[1].GetEnum<LoadEvent>();
}

public sealed class DecidePolicySignalArgs : GObject.SignalArgs
{
    public PolicyDecision Decision => (PolicyDecision)Args[1].GetObject()!;
    public PolicyDecisionType DecisionType => Args[2].GetEnum<PolicyDecisionType>();
}

public sealed class CreateSignalArgs : GObject.SignalArgs
{
    public NavigationAction NavigationAction => new(Args[1].GetBoxed());
}

public sealed class ContextMenuSignalArgs : GObject.SignalArgs
{
    public ContextMenu ContextMenu => (ContextMenu)Args[1].GetObject()!;
}

/// <summary>
/// This is empty in this stub. GirCore's binding exposes the signal's termination reason argument
/// here, but this stub gives a handler no way to read it.
/// </summary>
public sealed class WebProcessTerminatedSignalArgs : GObject.SignalArgs
{
}

public sealed class ScriptMessageReceivedSignalArgs : GObject.SignalArgs
{
    public JavaScriptCore.Value Value => (JavaScriptCore.Value)Args[1].GetObject()!;
}

public sealed class FailedSignalArgs : GObject.SignalArgs
{
    [DllImport(GLibLib)] private static extern IntPtr g_error_copy(IntPtr error);

    public GLib.Error Error => new(new GLib.Internal.ErrorOwnedHandle(g_error_copy(Args[1].GetBoxed())));
}

public sealed class WebView : Gtk.Widget, GObject.GTypeProvider, GObject.InstanceFactory
{
    [DllImport(WebKitLib)] private static extern nuint webkit_web_view_get_type();
    [DllImport(WebKitLib)] private static extern IntPtr webkit_web_view_new();
    [DllImport(WebKitLib)] private static extern IntPtr webkit_web_view_get_settings(IntPtr view);
    [DllImport(WebKitLib)] private static extern IntPtr webkit_web_view_get_user_content_manager(IntPtr view);
    [DllImport(WebKitLib)] private static extern void webkit_web_view_load_html(IntPtr view,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string content, [MarshalAs(UnmanagedType.LPUTF8Str)] string? baseUri);
    [DllImport(WebKitLib)] private static extern void webkit_web_view_load_uri(IntPtr view, [MarshalAs(UnmanagedType.LPUTF8Str)] string uri);
    [DllImport(WebKitLib)] private static extern void webkit_web_view_set_zoom_level(IntPtr view, double level);
    [DllImport(WebKitLib)] private static extern void webkit_web_view_execute_editing_command(IntPtr view, [MarshalAs(UnmanagedType.LPUTF8Str)] string command);
    [DllImport(WebKitLib)] private static extern void webkit_web_view_evaluate_javascript(IntPtr view,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string script, nint length,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? worldName, [MarshalAs(UnmanagedType.LPUTF8Str)] string? sourceUri,
        IntPtr cancellable, Gio.Internal.AsyncReadyCallback callback, IntPtr userData);
    [DllImport(WebKitLib)] private static extern IntPtr webkit_web_view_evaluate_javascript_finish(IntPtr view, IntPtr result, out IntPtr error);

    private WebView(IntPtr ptr) : base(new Gtk.Internal.WidgetHandle(ptr)) { }

    public static new GObject.Type GetGType() => new(webkit_web_view_get_type());
    static object GObject.InstanceFactory.Create(IntPtr ptr, bool ownsHandle) => Wrap(ptr, ownsHandle)!;
    internal static WebView? Wrap(IntPtr ptr, bool owned) => Native.Wrap(ptr, owned, p => new WebView(p));

    public static WebView New() => Wrap(webkit_web_view_new(), true)!;

    public new Settings GetSettings() => Settings.Wrap(webkit_web_view_get_settings(Ptr(this)), false)!;

    public UserContentManager GetUserContentManager() =>
        UserContentManager.Wrap(webkit_web_view_get_user_content_manager(Ptr(this)), false)!;

    public void LoadHtml(string content, string? baseUri) => webkit_web_view_load_html(Ptr(this), content, baseUri);

    public void LoadUri(string uri) => webkit_web_view_load_uri(Ptr(this), uri);

    public void SetZoomLevel(double level) => webkit_web_view_set_zoom_level(Ptr(this), level);

    public void ExecuteEditingCommand(string command) => webkit_web_view_execute_editing_command(Ptr(this), command);

    /// <summary>Runs a script in the page; its value, or a GLib.GException for a script error.</summary>
    public Task<JavaScriptCore.Value> EvaluateJavascriptAsync(string script)
    {
        var tcs = new TaskCompletionSource<JavaScriptCore.Value>();
        var handler = new Gio.Internal.AsyncReadyCallbackAsyncHandler((source, res, _) =>
        {
            var value = webkit_web_view_evaluate_javascript_finish(Ptr(this), res.Handle.DangerousGetHandle(), out var error);
            if (error != IntPtr.Zero)
                tcs.SetException(new GLib.GException(new GLib.Internal.ErrorOwnedHandle(error)));
            else
                tcs.SetResult(JavaScriptCore.Value.Wrap(value, true)!);
        });
        // A length of -1 makes WebKit read the script up to its terminating NUL. The world name,
        // source URI and cancellable are fixed to none here, whereas GirCore's binding takes them
        // from the caller. So every script runs in the page's main world and cannot be cancelled.
        webkit_web_view_evaluate_javascript(Ptr(this), script, -1, null, null, IntPtr.Zero, handler.NativeCallback, IntPtr.Zero);
        return tcs.Task;
    }

    private static readonly GObject.Signal<WebView, LoadChangedSignalArgs> LoadChangedSignal = new("load-changed", "LoadChanged");
    private static readonly GObject.ReturningSignal<WebView, DecidePolicySignalArgs, bool> DecidePolicySignal = new("decide-policy", "DecidePolicy");
    private static readonly GObject.ReturningSignal<WebView, CreateSignalArgs, Gtk.Widget?> CreateSignal = new("create", "Create");
    private static readonly GObject.ReturningSignal<WebView, ContextMenuSignalArgs, bool> ContextMenuSignal = new("context-menu", "ContextMenu");
    private static readonly GObject.Signal<WebView, WebProcessTerminatedSignalArgs> WebProcessTerminatedSignal = new("web-process-terminated", "WebProcessTerminated");

    public event GObject.SignalHandler<WebView, LoadChangedSignalArgs> OnLoadChanged
    {
        add => LoadChangedSignal.Connect(this, value);
        remove => LoadChangedSignal.Disconnect(this, value);
    }

    public event GObject.ReturningSignalHandler<WebView, DecidePolicySignalArgs, bool> OnDecidePolicy
    {
        add => DecidePolicySignal.Connect(this, value);
        remove => DecidePolicySignal.Disconnect(this, value);
    }

    public event GObject.ReturningSignalHandler<WebView, CreateSignalArgs, Gtk.Widget?> OnCreate
    {
        add => CreateSignal.Connect(this, value);
        remove => CreateSignal.Disconnect(this, value);
    }

    public event GObject.ReturningSignalHandler<WebView, ContextMenuSignalArgs, bool> OnContextMenu
    {
        add => ContextMenuSignal.Connect(this, value);
        remove => ContextMenuSignal.Disconnect(this, value);
    }

    public event GObject.SignalHandler<WebView, WebProcessTerminatedSignalArgs> OnWebProcessTerminated
    {
        add => WebProcessTerminatedSignal.Connect(this, value);
        remove => WebProcessTerminatedSignal.Disconnect(this, value);
    }
}

public sealed class Settings : GObject.Object, GObject.GTypeProvider, GObject.InstanceFactory
{
    [DllImport(WebKitLib)] private static extern nuint webkit_settings_get_type();
    [DllImport(WebKitLib)] private static extern void webkit_settings_set_enable_developer_extras(IntPtr s, bool on);
    [DllImport(WebKitLib)] private static extern void webkit_settings_set_javascript_can_open_windows_automatically(IntPtr s, bool on);
    [DllImport(WebKitLib)] private static extern void webkit_settings_set_print_backgrounds(IntPtr s, bool on);
    [DllImport(WebKitLib)] private static extern void webkit_settings_set_enable_back_forward_navigation_gestures(IntPtr s, bool on);

    private Settings(IntPtr ptr) : base(new GObject.Internal.ObjectHandle(ptr)) { }
    public static new GObject.Type GetGType() => new(webkit_settings_get_type());
    static object GObject.InstanceFactory.Create(IntPtr ptr, bool ownsHandle) => Wrap(ptr, ownsHandle)!;
    internal static Settings? Wrap(IntPtr ptr, bool owned) => Native.Wrap(ptr, owned, p => new Settings(p));

    public void SetEnableDeveloperExtras(bool on) => webkit_settings_set_enable_developer_extras(Ptr(this), on);
    public void SetJavascriptCanOpenWindowsAutomatically(bool on) => webkit_settings_set_javascript_can_open_windows_automatically(Ptr(this), on);
    public void SetPrintBackgrounds(bool on) => webkit_settings_set_print_backgrounds(Ptr(this), on);
    public void SetEnableBackForwardNavigationGestures(bool on) => webkit_settings_set_enable_back_forward_navigation_gestures(Ptr(this), on);
}

public sealed class UserContentManager : GObject.Object, GObject.GTypeProvider, GObject.InstanceFactory
{
    [DllImport(WebKitLib)] private static extern nuint webkit_user_content_manager_get_type();
    [DllImport(WebKitLib)] private static extern bool webkit_user_content_manager_register_script_message_handler(IntPtr m,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string? worldName);

    private UserContentManager(IntPtr ptr) : base(new GObject.Internal.ObjectHandle(ptr)) { }
    public static new GObject.Type GetGType() => new(webkit_user_content_manager_get_type());
    static object GObject.InstanceFactory.Create(IntPtr ptr, bool ownsHandle) => Wrap(ptr, ownsHandle)!;
    internal static UserContentManager? Wrap(IntPtr ptr, bool owned) => Native.Wrap(ptr, owned, p => new UserContentManager(p));

    /// <summary>Lets the page post to window.webkit.messageHandlers[name].</summary>
    public bool RegisterScriptMessageHandler(string name, string? worldName) =>
        webkit_user_content_manager_register_script_message_handler(Ptr(this), name, worldName);

    private static readonly GObject.Signal<UserContentManager, ScriptMessageReceivedSignalArgs> ScriptMessageReceivedSignal =
        new("script-message-received", "ScriptMessageReceived");

    public event GObject.SignalHandler<UserContentManager, ScriptMessageReceivedSignalArgs> OnScriptMessageReceived
    {
        add => ScriptMessageReceivedSignal.Connect(this, value);
        remove => ScriptMessageReceivedSignal.Disconnect(this, value);
    }
}

public class PolicyDecision : GObject.Object, GObject.GTypeProvider, GObject.InstanceFactory
{
    [DllImport(WebKitLib)] private static extern nuint webkit_policy_decision_get_type();
    [DllImport(WebKitLib)] private static extern void webkit_policy_decision_use(IntPtr d);
    [DllImport(WebKitLib)] private static extern void webkit_policy_decision_ignore(IntPtr d);

    private protected PolicyDecision(IntPtr ptr) : base(new GObject.Internal.ObjectHandle(ptr)) { }
    public static new GObject.Type GetGType() => new(webkit_policy_decision_get_type());
    static object GObject.InstanceFactory.Create(IntPtr ptr, bool ownsHandle) => Wrap(ptr, ownsHandle)!;
    internal static PolicyDecision? Wrap(IntPtr ptr, bool owned) => Native.Wrap(ptr, owned, p => new PolicyDecision(p));

    public void Use() => webkit_policy_decision_use(Ptr(this));
    public void Ignore() => webkit_policy_decision_ignore(Ptr(this));
}

public sealed class NavigationPolicyDecision : PolicyDecision, GObject.GTypeProvider, GObject.InstanceFactory
{
    [DllImport(WebKitLib)] private static extern nuint webkit_navigation_policy_decision_get_type();
    [DllImport(WebKitLib)] private static extern IntPtr webkit_navigation_policy_decision_get_navigation_action(IntPtr d);

    private NavigationPolicyDecision(IntPtr ptr) : base(ptr) { }
    public static new GObject.Type GetGType() => new(webkit_navigation_policy_decision_get_type());
    static object GObject.InstanceFactory.Create(IntPtr ptr, bool ownsHandle) => Wrap(ptr, ownsHandle)!;
    internal static new NavigationPolicyDecision? Wrap(IntPtr ptr, bool owned) => Native.Wrap(ptr, owned, p => new NavigationPolicyDecision(p));

    public NavigationAction GetNavigationAction() => new(webkit_navigation_policy_decision_get_navigation_action(Ptr(this)));
}

/// <summary>A boxed WebKitNavigationAction, borrowed for the length of the signal that hands it over.</summary>
public sealed class NavigationAction
{
    [DllImport(WebKitLib)] private static extern IntPtr webkit_navigation_action_get_request(IntPtr a);
    [DllImport(WebKitLib)] private static extern uint webkit_navigation_action_get_modifiers(IntPtr a);
    [DllImport(WebKitLib)] private static extern uint webkit_navigation_action_get_mouse_button(IntPtr a);
    [DllImport(WebKitLib)] private static extern bool webkit_navigation_action_is_user_gesture(IntPtr a);
    [DllImport(WebKitLib)] private static extern NavigationType webkit_navigation_action_get_navigation_type(IntPtr a);

    private readonly IntPtr _ptr;

    internal NavigationAction(IntPtr ptr) => _ptr = ptr;

    public URIRequest GetRequest() => URIRequest.Wrap(webkit_navigation_action_get_request(_ptr), false)!;
    public uint GetModifiers() => webkit_navigation_action_get_modifiers(_ptr);
    public uint GetMouseButton() => webkit_navigation_action_get_mouse_button(_ptr);
    public bool IsUserGesture() => webkit_navigation_action_is_user_gesture(_ptr);
    public NavigationType GetNavigationType() => webkit_navigation_action_get_navigation_type(_ptr);
}

public sealed class URIRequest : GObject.Object, GObject.GTypeProvider, GObject.InstanceFactory
{
    [DllImport(WebKitLib)] private static extern nuint webkit_uri_request_get_type();
    [DllImport(WebKitLib)] private static extern IntPtr webkit_uri_request_get_uri(IntPtr r);

    private URIRequest(IntPtr ptr) : base(new GObject.Internal.ObjectHandle(ptr)) { }
    public static new GObject.Type GetGType() => new(webkit_uri_request_get_type());
    static object GObject.InstanceFactory.Create(IntPtr ptr, bool ownsHandle) => Wrap(ptr, ownsHandle)!;
    internal static URIRequest? Wrap(IntPtr ptr, bool owned) => Native.Wrap(ptr, owned, p => new URIRequest(p));

    public string? GetUri() => Marshal.PtrToStringUTF8(webkit_uri_request_get_uri(Ptr(this)));
}

public sealed class PrintOperation : GObject.Object, GObject.GTypeProvider, GObject.InstanceFactory
{
    [DllImport(WebKitLib)] private static extern nuint webkit_print_operation_get_type();
    [DllImport(WebKitLib)] private static extern IntPtr webkit_print_operation_new(IntPtr view);
    [DllImport(WebKitLib)] private static extern void webkit_print_operation_set_print_settings(IntPtr op, IntPtr settings);
    [DllImport(WebKitLib)] private static extern void webkit_print_operation_set_page_setup(IntPtr op, IntPtr setup);
    [DllImport(WebKitLib)] private static extern void webkit_print_operation_print(IntPtr op);
    [DllImport(WebKitLib)] private static extern PrintOperationResponse webkit_print_operation_run_dialog(IntPtr op, IntPtr parent);

    private PrintOperation(IntPtr ptr) : base(new GObject.Internal.ObjectHandle(ptr)) { }
    public static new GObject.Type GetGType() => new(webkit_print_operation_get_type());
    static object GObject.InstanceFactory.Create(IntPtr ptr, bool ownsHandle) => Wrap(ptr, ownsHandle)!;
    internal static PrintOperation? Wrap(IntPtr ptr, bool owned) => Native.Wrap(ptr, owned, p => new PrintOperation(p));

    public static PrintOperation New(WebView view) => Wrap(webkit_print_operation_new(Ptr(view)), true)!;
    public void SetPrintSettings(Gtk.PrintSettings settings) => webkit_print_operation_set_print_settings(Ptr(this), Ptr(settings));
    public void SetPageSetup(Gtk.PageSetup setup) => webkit_print_operation_set_page_setup(Ptr(this), Ptr(setup));
    /// <summary>Prints with the settings given, without a dialog.</summary>
    public void Print() => webkit_print_operation_print(Ptr(this));
    /// <summary>Shows the print dialog, and prints unless it is cancelled.</summary>
    public PrintOperationResponse RunDialog(Gtk.Window? parent) =>
        webkit_print_operation_run_dialog(Ptr(this), parent is null ? IntPtr.Zero : Ptr(parent));

    private static readonly GObject.Signal<PrintOperation, FailedSignalArgs> FailedSignal = new("failed", "Failed");
    private static readonly GObject.Signal<PrintOperation> FinishedSignal = new("finished", "Finished");

    public event GObject.SignalHandler<PrintOperation, FailedSignalArgs> OnFailed
    {
        add => FailedSignal.Connect(this, value);
        remove => FailedSignal.Disconnect(this, value);
    }

    public event GObject.SignalHandler<PrintOperation> OnFinished
    {
        add => FinishedSignal.Connect(this, value);
        remove => FinishedSignal.Disconnect(this, value);
    }
}

public delegate void URISchemeRequestCallback(URISchemeRequest request);

public sealed class WebContext : GObject.Object, GObject.GTypeProvider, GObject.InstanceFactory
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void NativeSchemeCallback(IntPtr request, IntPtr userData);

    [DllImport(WebKitLib)] private static extern nuint webkit_web_context_get_type();
    [DllImport(WebKitLib)] private static extern IntPtr webkit_web_context_get_default();
    [DllImport(WebKitLib)] private static extern IntPtr webkit_web_context_get_security_manager(IntPtr c);
    [DllImport(WebKitLib)] private static extern void webkit_web_context_register_uri_scheme(IntPtr c,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string scheme, NativeSchemeCallback callback, IntPtr userData, IntPtr destroy);

    /// <summary>Registered callbacks live as long as the process, as the scheme does.</summary>
    private static readonly List<NativeSchemeCallback> Callbacks = new();

    private WebContext(IntPtr ptr) : base(new GObject.Internal.ObjectHandle(ptr)) { }
    public static new GObject.Type GetGType() => new(webkit_web_context_get_type());
    static object GObject.InstanceFactory.Create(IntPtr ptr, bool ownsHandle) => Wrap(ptr, ownsHandle)!;
    internal static WebContext? Wrap(IntPtr ptr, bool owned) => Native.Wrap(ptr, owned, p => new WebContext(p));

    public static WebContext GetDefault() => Wrap(webkit_web_context_get_default(), false)!;

    public SecurityManager GetSecurityManager() => SecurityManager.Wrap(webkit_web_context_get_security_manager(Ptr(this)), false)!;

    public void RegisterUriScheme(string scheme, URISchemeRequestCallback callback)
    {
        // The callback wraps the request without taking a reference, because WebKit only lends the
        // request to the callback. No user data or destroy notify reaches WebKit, so the static
        // list is what keeps this delegate reachable for as long as WebKit may call it.
        NativeSchemeCallback native = (request, _) => callback(URISchemeRequest.Wrap(request, false)!);
        Callbacks.Add(native);
        webkit_web_context_register_uri_scheme(Ptr(this), scheme, native, IntPtr.Zero, IntPtr.Zero);
    }
}

public sealed class SecurityManager : GObject.Object, GObject.GTypeProvider, GObject.InstanceFactory
{
    [DllImport(WebKitLib)] private static extern nuint webkit_security_manager_get_type();
    [DllImport(WebKitLib)] private static extern void webkit_security_manager_register_uri_scheme_as_secure(IntPtr m, [MarshalAs(UnmanagedType.LPUTF8Str)] string scheme);
    [DllImport(WebKitLib)] private static extern void webkit_security_manager_register_uri_scheme_as_cors_enabled(IntPtr m, [MarshalAs(UnmanagedType.LPUTF8Str)] string scheme);

    private SecurityManager(IntPtr ptr) : base(new GObject.Internal.ObjectHandle(ptr)) { }
    public static new GObject.Type GetGType() => new(webkit_security_manager_get_type());
    static object GObject.InstanceFactory.Create(IntPtr ptr, bool ownsHandle) => Wrap(ptr, ownsHandle)!;
    internal static SecurityManager? Wrap(IntPtr ptr, bool owned) => Native.Wrap(ptr, owned, p => new SecurityManager(p));

    public void RegisterUriSchemeAsSecure(string scheme) => webkit_security_manager_register_uri_scheme_as_secure(Ptr(this), scheme);
    public void RegisterUriSchemeAsCorsEnabled(string scheme) => webkit_security_manager_register_uri_scheme_as_cors_enabled(Ptr(this), scheme);
}

public sealed class URISchemeRequest : GObject.Object, GObject.GTypeProvider, GObject.InstanceFactory
{
    [DllImport(WebKitLib)] private static extern nuint webkit_uri_scheme_request_get_type();
    [DllImport(WebKitLib)] private static extern IntPtr webkit_uri_scheme_request_get_uri(IntPtr r);
    [DllImport(WebKitLib)] private static extern void webkit_uri_scheme_request_finish_with_response(IntPtr r, IntPtr response);

    private URISchemeRequest(IntPtr ptr) : base(new GObject.Internal.ObjectHandle(ptr)) { }
    public static new GObject.Type GetGType() => new(webkit_uri_scheme_request_get_type());
    static object GObject.InstanceFactory.Create(IntPtr ptr, bool ownsHandle) => Wrap(ptr, ownsHandle)!;
    internal static URISchemeRequest? Wrap(IntPtr ptr, bool owned) => Native.Wrap(ptr, owned, p => new URISchemeRequest(p));

    public string? GetUri() => Marshal.PtrToStringUTF8(webkit_uri_scheme_request_get_uri(Ptr(this)));
    public void FinishWithResponse(URISchemeResponse response) => webkit_uri_scheme_request_finish_with_response(Ptr(this), Ptr(response));
}

public sealed class URISchemeResponse : GObject.Object, GObject.GTypeProvider, GObject.InstanceFactory
{
    [DllImport(WebKitLib)] private static extern nuint webkit_uri_scheme_response_get_type();
    [DllImport(WebKitLib)] private static extern IntPtr webkit_uri_scheme_response_new(IntPtr stream, long length);
    [DllImport(WebKitLib)] private static extern void webkit_uri_scheme_response_set_status(IntPtr r, uint status, [MarshalAs(UnmanagedType.LPUTF8Str)] string? reason);
    [DllImport(WebKitLib)] private static extern void webkit_uri_scheme_response_set_content_type(IntPtr r, [MarshalAs(UnmanagedType.LPUTF8Str)] string type);

    private URISchemeResponse(IntPtr ptr) : base(new GObject.Internal.ObjectHandle(ptr)) { }
    public static new GObject.Type GetGType() => new(webkit_uri_scheme_response_get_type());
    static object GObject.InstanceFactory.Create(IntPtr ptr, bool ownsHandle) => Wrap(ptr, ownsHandle)!;
    internal static URISchemeResponse? Wrap(IntPtr ptr, bool owned) => Native.Wrap(ptr, owned, p => new URISchemeResponse(p));

    public static URISchemeResponse New(Gio.InputStream stream, long length) => Wrap(webkit_uri_scheme_response_new(Ptr(stream), length), true)!;
    public void SetStatus(uint status, string? reason) => webkit_uri_scheme_response_set_status(Ptr(this), status, reason);
    public void SetContentType(string type) => webkit_uri_scheme_response_set_content_type(Ptr(this), type);
}

public sealed class ContextMenu : GObject.Object, GObject.GTypeProvider, GObject.InstanceFactory
{
    [DllImport(WebKitLib)] private static extern nuint webkit_context_menu_get_type();
    [DllImport(WebKitLib)] private static extern uint webkit_context_menu_get_n_items(IntPtr m);
    [DllImport(WebKitLib)] private static extern IntPtr webkit_context_menu_get_item_at_position(IntPtr m, uint position);
    [DllImport(WebKitLib)] private static extern void webkit_context_menu_remove(IntPtr m, IntPtr item);

    private ContextMenu(IntPtr ptr) : base(new GObject.Internal.ObjectHandle(ptr)) { }
    public static new GObject.Type GetGType() => new(webkit_context_menu_get_type());
    static object GObject.InstanceFactory.Create(IntPtr ptr, bool ownsHandle) => Wrap(ptr, ownsHandle)!;
    internal static ContextMenu? Wrap(IntPtr ptr, bool owned) => Native.Wrap(ptr, owned, p => new ContextMenu(p));

    public uint GetNItems() => webkit_context_menu_get_n_items(Ptr(this));
    public ContextMenuItem? GetItemAtPosition(uint position) => ContextMenuItem.Wrap(webkit_context_menu_get_item_at_position(Ptr(this), position), false);
    public void Remove(ContextMenuItem item) => webkit_context_menu_remove(Ptr(this), Ptr(item));
}

/// <summary>WebKitContextMenuAction values the program names.</summary>
public enum ContextMenuAction
{
    NoAction = 0, OpenLink = 1, OpenLinkInNewWindow = 2, DownloadLinkToDisk = 3, CopyLinkToClipboard = 4,
    OpenImageInNewWindow = 5, DownloadImageToDisk = 6, CopyImageToClipboard = 7, CopyImageUrlToClipboard = 8,
    OpenFrameInNewWindow = 9, GoBack = 10, GoForward = 11, Stop = 12, Reload = 13, Copy = 14, Cut = 15, Paste = 16,
    Delete = 17, SelectAll = 18, InputMethods = 19, Unicode = 20, SpellingGuess = 21, NoGuessesFound = 22,
    IgnoreSpelling = 23, LearnSpelling = 24, IgnoreGrammar = 25, FontMenu = 26, Bold = 27, Italic = 28, Underline = 29,
    Outline = 30, InspectElement = 31, OpenVideoInNewWindow = 32, OpenAudioInNewWindow = 33,
    CopyVideoLinkToClipboard = 34, CopyAudioLinkToClipboard = 35, ToggleMediaControls = 36, ToggleMediaLoop = 37,
    EnterVideoFullscreen = 38, MediaPlay = 39, MediaPause = 40, MediaMute = 41, DownloadVideoToDisk = 42,
    DownloadAudioToDisk = 43, InsertEmoji = 44, PasteAsPlainText = 45, Custom = 10000,
}

public sealed class ContextMenuItem : GObject.Object, GObject.GTypeProvider, GObject.InstanceFactory
{
    [DllImport(WebKitLib)] private static extern nuint webkit_context_menu_item_get_type();
    [DllImport(WebKitLib)] private static extern ContextMenuAction webkit_context_menu_item_get_stock_action(IntPtr i);

    private ContextMenuItem(IntPtr ptr) : base(new GObject.Internal.ObjectHandle(ptr)) { }
    public static new GObject.Type GetGType() => new(webkit_context_menu_item_get_type());
    static object GObject.InstanceFactory.Create(IntPtr ptr, bool ownsHandle) => Wrap(ptr, ownsHandle)!;
    internal static ContextMenuItem? Wrap(IntPtr ptr, bool owned) => Native.Wrap(ptr, owned, p => new ContextMenuItem(p));

    public ContextMenuAction GetStockAction() => webkit_context_menu_item_get_stock_action(Ptr(this));
}
