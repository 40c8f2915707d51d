using Gdk;
using Gtk;

namespace MarkdownReader;

/// <summary>Application-wide styling and theme control: the native (libadwaita) light/dark setting plus a small CSS surface for the bits the native theme doesn't cover.</summary>
internal static class Theme
{
    private static CssProvider? _css;
    private static CssProvider? _editorCss;
    private static string? _editorFont;

    // Foreground colours stay on currentColor so contrast never depends on which libadwaita palette supplies it. @-names for colours covers the light theme as well as dark.
    private const string Css = """
        .mdr-toolbar { padding: 2px 6px; border-bottom: 1px solid alpha(currentColor, 0.12); }
        .mdr-toolbar button { min-height: 26px; padding: 2px 6px; }
        .mdr-toolbar button.mdr-pressable:checked { background-color: alpha(currentColor, 0.16);
                         box-shadow: inset 0 1px 3px alpha(black, 0.35); }
        .mdr-dim { opacity: 0.65; font-size: smaller; }
        .mdr-bar { padding: 3px 8px; border-bottom: 1px solid alpha(currentColor, 0.12); }
        .mdr-info { background-color: alpha(@warning_color, 0.18); }
        .mdr-pro-badge { font-size: 0.62em; font-weight: bold; color: white; background-color: @accent_bg_color;
                         border-radius: 4px; padding: 0 4px; margin-left: 4px; }
        .mdr-trial { color: @accent_color; }
        .mdr-sidebar { background-color: @sidebar_bg_color; }
        .mdr-sidebar list { background: transparent; }
        .mdr-outline-row { padding: 3px 8px; }
        .mdr-outline-active { color: @accent_color; box-shadow: inset 3px 0 @accent_color; }
        .mdr-hit-where { font-size: smaller; opacity: 0.65; }
        .mdr-statusbar { padding: 0 6px; border-top: 1px solid alpha(currentColor, 0.12); background-color: @window_bg_color; }
        .mdr-statusbar button { min-height: 20px; min-width: 0; padding: 0 6px; font-size: smaller; }
        .mdr-statusbar separator { margin-top: 5px; margin-bottom: 5px; }
        .mdr-term-header { padding: 1px 6px; border-top: 1px solid alpha(currentColor, 0.12); }
        .mdr-term-header button { min-height: 22px; padding: 1px 8px; }
        .mdr-agent-missing { opacity: 0.55; }
        """;

    /// <summary>Whether the effective appearance is dark.</summary>
    public static bool IsDark => Adw.StyleManager.GetDefault().GetDark();

    public static void Apply()
    {
        var manager = Adw.StyleManager.GetDefault();
        manager.SetColorScheme(AppSettings.Theme switch
        {
            "light" => Adw.ColorScheme.ForceLight,
            "dark" => Adw.ColorScheme.ForceDark,
            _ => Adw.ColorScheme.Default
        });
        if (_css is null && Display.GetDefault() is { } display)
        {
            _css = CssProvider.New();
            _css.LoadFromString(Css);
            StyleContext.AddProviderForDisplay(display, _css, Gtk.Constants.STYLE_PROVIDER_PRIORITY_APPLICATION);
        }
    }

    /// <summary>Applies a font family to the editor source view — its own provider, one level above application stylesheets, because GtkSourceView's own mark-up (comment greys and the like) is applied at that level and a plain <c>textview</c> rule never reaches it.</summary>
    public static void SetEditorFont(string family)
    {
        if (family == _editorFont || Display.GetDefault() is not { } display) return;
        _editorFont = family;
        if (_editorCss is null)
        {
            _editorCss = CssProvider.New();
            StyleContext.AddProviderForDisplay(display, _editorCss, Gtk.Constants.STYLE_PROVIDER_PRIORITY_APPLICATION + 1);
        }
        var safe = family.Replace("\\", "").Replace("\"", "").Replace(";", "").Replace("}", "");
        _editorCss.LoadFromString(safe.Length > 0 ? $"textview.mdr-editor {{ font-family: \"{safe}\", monospace; }}" : "");
    }
}
