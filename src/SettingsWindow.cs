/*
 * Builds one shared preferences dialog with a General page and a Branding page, and binds each row
 * to an AppSettings property in both directions. The constructor builds both pages first, which
 * wires handlers that write row changes into AppSettings. It then loads current values into the
 * rows with _loading raised, so those writes are suppressed. AppSettings.Changed and
 * Edition.Changed re-sync the rows while the dialog is open, and both subscriptions are dropped on
 * close. On the free edition, Pro-only switches snap back and show an upgrade prompt, and the
 * branding groups are replaced by an upsell.
 */
namespace MarkdownReader;

using System.Globalization;
using System.Threading.Tasks;
using Adw;
using Gdk;
using Gtk;
using Pango;

/// <summary>
/// Preferences: a GNOME preferences dialog, one card per concern, like stock
/// GNOME apps. Every change saves immediately.
/// </summary>
sealed class SettingsWindow
{
    /// <summary>
    /// Page names given to SetVisiblePageName; the page argument of ShowShared is expected to be
    /// one of these two, and the Not Now button uses GeneralPage.
    /// </summary>
    public const string GeneralPage = "general";
    public const string BrandingPage = "branding";

    /// <summary>
    /// The single live instance, shared across calls to ShowShared; the OnClosed handler clears it
    /// only if it still points at the closing instance.
    /// </summary>
    static SettingsWindow? _open;
    readonly Gtk.Window _owner;
    readonly PreferencesDialog _dialog = PreferencesDialog.New();
    /// <summary>
    /// Raised while code pushes stored values into rows, so the notify and changed handlers skip
    /// writing those values straight back into AppSettings.
    /// </summary>
    bool _loading;

    readonly ComboRow _theme = Combo("Theme", Themes);
    readonly ComboRow _style = Combo("Style", Styles.Select(s => s.Name));
    /// <summary>
    /// Shown as a percentage from 50 to 200 in steps of 5 but stored as a fraction, so 125 is saved
    /// as 1.25.
    /// </summary>
    readonly SpinRow _zoom = SpinRow.NewWithRange(50, 200, 5);
    readonly FontDialogButton _bodyFont = FontDialogButton.New(FontDialog.New());
    readonly FontDialogButton _monoFont = FontDialogButton.New(FontDialog.New());
    readonly SpinRow _fontSize = SpinRow.NewWithRange(10, 28, 1);
    readonly ComboRow _width = Combo("Content width", Widths.Select(w => w.Name));
    readonly ComboRow _lineHeight = Combo("Line spacing", LineHeights.Select(l => l.Name));
    readonly SwitchRow _breaks = Switch("Keep single line breaks as typed");
    readonly SwitchRow _lineNumbers = Switch("Show line numbers in the editor");
    readonly SwitchRow _trackAuthorship = Switch("Track authorship (who wrote what)");
    readonly SwitchRow _reopen = Switch("Reopen documents from last session");
    readonly SwitchRow _autoUpdate = Switch("Automatically check for updates");

    readonly EntryRow _brandOrg = Entry("Organization");
    readonly EntryRow _brandContact = Entry("Contact line (e.g. example.com · hello@example.com)");
    readonly EntryRow _brandFooter = Entry("Footer text (e.g. Confidential)");

    readonly Picture _logoPreview = Picture.New();
    readonly Label _logoNote = Label.New("");
    readonly Button _logoRemove = Button.NewWithLabel("Remove");
    readonly ColorDialogButton _accent = ColorDialogButton.New(ColorDialog.New());
    readonly SwitchRow _brandCover = Switch("Cover page");
    readonly SwitchRow _brandHeader = Switch("Header with logo on each page");
    readonly SwitchRow _brandNumbers = Switch("Page numbers");

    /// <summary>
    /// Assigned by BuildBranding, which the constructor runs before SyncEdition first reads them.
    /// </summary>
    PreferencesGroup _brandingFields = null!;
    PreferencesGroup _brandingOptions = null!;
    PreferencesGroup _brandingUpsell = null!;

    /// <summary>
    /// Order matters: LoadFromSettings matches a stored pixel width against Px and falls back to
    /// index 1 (Normal); Full width is stored as 0.
    /// </summary>
    static readonly (string Name, int Px)[] Widths =
    [
        ("Narrow", 680), ("Normal", 860), ("Wide", 1080), ("Full width", 0),
    ];

    static readonly (string Name, double Value)[] LineHeights =
    [
        ("Compact", 1.4), ("Normal", 1.6), ("Relaxed", 1.8), ("Loose", 2.0),
    ];

    static readonly (string Name, string Value)[] Styles =
    [
        ("Default", "default"), ("Serif", "serif"), ("Compact", "compact"),
    ];

    /// <summary>
    /// Index order must match both theme switches: 1 maps to light, 2 to dark, and anything else to
    /// auto.
    /// </summary>
    static readonly string[] Themes = ["Automatic", "Light", "Dark"];

    public static void ShowShared(Gtk.Window owner, string? page = null)
    {
        // A dialog open on another window is force-closed and rebuilt, so the new dialog is
        // presented on the window that asked for it.
        if (_open is not null && !ReferenceEquals(_open._owner, owner))
        {
            _open._dialog.ForceClose();
            _open = null;
        }

        if (_open is null)
        {
            _open = new SettingsWindow(owner);
            _open._dialog.Present(owner);
        }

        // Applied even when the dialog was already open, so a second call can switch an open
        // dialog to the requested page.
        if (page is not null)
        {
            _open._dialog.SetVisiblePageName(page);
        }
    }

    static ComboRow Combo(string title, IEnumerable<string> items)
    {
        var row = ComboRow.New();
        row.SetTitle(title);
        row.SetModel(StringList.New(items.ToArray()));
        return row;
    }

    static SwitchRow Switch(string title)
    {
        var row = SwitchRow.New();
        row.SetTitle(title);
        return row;
    }

    /// <summary>
    /// Notifications raised while loading are ignored (the _loading flag)
    /// rather than being echoed back into the settings.
    /// </summary>
    void OnChange(GObject.Object row, string name, Action set)
        => row.OnNotify += (_, e) =>
        {
            // The handler receives notifications for every property of the row, so anything other
            // than the named property (for example "selected" or "active") is ignored.
            if (_loading || e.Pspec.GetName() != name)
            {
                return;
            }

            set();
        };

    SettingsWindow(Gtk.Window owner)
    {
        _owner = owner;
        _dialog.SetSearchEnabled(false);
        _dialog.SetTitle("Settings");
        _dialog.Add(BuildGeneral());
        _dialog.Add(BuildBranding());
        // The identity check keeps a late close of a replaced dialog from clearing the instance
        // that ShowShared has since opened.
        _dialog.OnClosed += (_, _) =>
        {
            if (ReferenceEquals(_open, this))
            {
                _open = null;
            }
        };

        // Static events would otherwise keep the closed dialog reachable and keep reloading its
        // rows, hence the matching unsubscribe on close below.
        AppSettings.Changed += LoadFromSettings;
        Edition.Changed += SyncEdition;
        _dialog.OnClosed += (_, _) =>
        {
            AppSettings.Changed -= LoadFromSettings;
            Edition.Changed -= SyncEdition;
        };

        // Runs after both pages exist, so every handler is already attached and the _loading flag
        // is what keeps these loads from being written back.
        LoadFromSettings();
        LoadBranding();
        SyncEdition();
    }

    /// <summary>A row with a native font button letting the user pick any
    /// installed font, plus a Default button to revert to the built-in one.</summary>
    static ActionRow FontRow(string title, FontDialogButton button, Action reset)
    {
        var row = ActionRow.New();
        row.SetTitle(title);
        // Only a family is chosen here; size is a separate row, and the change handlers store just
        // GetFamily().
        button.SetLevel(FontLevel.Family);
        button.SetValign(Align.Center);
        var resetButton = Button.NewWithLabel("Default");
        resetButton.SetValign(Align.Center);
        resetButton.AddCssClass("flat");
        // Only writes the setting; the button is not touched here and shows the new value once
        // LoadFromSettings runs again.
        resetButton.OnClicked += (_, _) => reset();
        row.AddSuffix(button);
        row.AddSuffix(resetButton);
        return row;
    }

    PreferencesPage BuildGeneral()
    {
        var page = PreferencesPage.New();
        page.SetTitle("General");
        page.SetName(GeneralPage);
        page.SetIconName("preferences-system-symbolic");

        var appearance = PreferencesGroup.New();
        appearance.SetTitle("Appearance");
        _zoom.SetTitle("Default zoom");
        _zoom.SetSubtitle("Percent");
        _fontSize.SetTitle("Font size");
        appearance.Add(_theme);
        appearance.Add(_style);
        appearance.Add(_zoom);
        appearance.Add(FontRow("Body font", _bodyFont,
            () => AppSettings.BodyFont = ""));
        appearance.Add(_fontSize);
        appearance.Add(FontRow("Code font", _monoFont,
            () => AppSettings.MonoFont = ""));
        appearance.Add(_width);
        appearance.Add(_lineHeight);
        appearance.Add(_breaks);
        page.Add(appearance);

        var editing = PreferencesGroup.New();
        editing.SetTitle("Editing and documents");
        editing.Add(_lineNumbers);
        editing.Add(_trackAuthorship);
        editing.Add(_reopen);
        editing.Add(_autoUpdate);
        page.Add(editing);

        var reset = PreferencesGroup.New();
        var restore = Button.NewWithLabel("Restore Defaults");
        restore.SetHalign(Align.End);
        restore.OnClicked += (_, _) =>
        {
            // Rows are reloaded explicitly after the reset so they show the restored values.
            AppSettings.RestoreDefaults();
            LoadFromSettings();
        };
        reset.Add(restore);
        page.Add(reset);

        OnChange(_theme, "selected", () => AppSettings.Theme = _theme.GetSelected() switch
        {
            1 => "light", 2 => "dark", _ => "auto",
        });
        // Math.Min pins an index past the end to the last entry, for example 5 becomes 2, so
        // compact is stored.
        OnChange(_style, "selected", () =>
            AppSettings.Style = Styles[Math.Min((int)_style.GetSelected(), Styles.Length - 1)].Value);
        // Converts the percentage back to a fraction: 75 becomes 0.75.
        OnChange(_zoom, "value", () => AppSettings.DefaultZoom = _zoom.GetValue() / 100.0);
        // A missing font description stores the empty string, which SetFont shows as Sans.
        OnChange(_bodyFont, "font-desc",
            () => AppSettings.BodyFont = _bodyFont.GetFontDesc()?.GetFamily() ?? "");
        OnChange(_monoFont, "font-desc",
            () => AppSettings.MonoFont = _monoFont.GetFontDesc()?.GetFamily() ?? "");
        // The spin value is a double and is truncated to a whole point size.
        OnChange(_fontSize, "value", () => AppSettings.FontSize = (int)_fontSize.GetValue());
        OnChange(_width, "selected", () =>
            AppSettings.ContentWidth = Widths[Math.Min((int)_width.GetSelected(), Widths.Length - 1)].Px);
        OnChange(_lineHeight, "selected", () =>
            AppSettings.LineHeight = LineHeights[Math.Min((int)_lineHeight.GetSelected(), LineHeights.Length - 1)].Value);
        OnChange(_breaks, "active", () => AppSettings.KeepLineBreaks = _breaks.GetActive());
        // On the free edition the switch is put back to its stored value before the prompt.
        // LoadFromSettings raises _loading, so the revert's own notify does not re-enter this
        // handler.
        OnChange(_lineNumbers, "active", async () =>
        {
            if (!Edition.IsPro)
            {
                LoadFromSettings();
                await UpgradePrompt.ShowAsync(_owner);
                return;
            }

            AppSettings.ShowLineNumbers = _lineNumbers.GetActive();
        });
        OnChange(_trackAuthorship, "active", async () =>
        {
            if (!Edition.IsPro)
            {
                LoadFromSettings();
                await UpgradePrompt.ShowAsync(_owner);
                return;
            }

            AppSettings.TrackAuthorship = _trackAuthorship.GetActive();
        });
        OnChange(_reopen, "active", () => AppSettings.ReopenDocuments = _reopen.GetActive());
        OnChange(_autoUpdate, "active", () => AppSettings.AutoCheckUpdates = _autoUpdate.GetActive());
        return page;
    }

    /// <summary>
    /// Guards against re-entry: a Changed event raised while rows are being set does not start a
    /// nested load.
    /// </summary>
    void LoadFromSettings()
    {
        if (_loading)
        {
            return;
        }

        _loading = true;
        try
        {
            _theme.SetSelected(AppSettings.Theme switch
            {
                "light" => 1u, "dark" => 2u, _ => 0u,
            });
            var styleIndex = Array.FindIndex(Styles, s => s.Value == AppSettings.Style);
            // An unknown stored style gives -1 from FindIndex, which Math.Max turns into 0,
            // Default.
            _style.SetSelected((uint)Math.Max(0, styleIndex));
            // A stored 1.25 shows as 125; a stored 3.0 rounds to 300 and is clamped to 200. The
            // clamp changes only the display, not the stored value.
            _zoom.SetValue(Math.Clamp(Math.Round(AppSettings.DefaultZoom * 100.0), 50, 200));
            SetFont(_bodyFont, AppSettings.BodyFont);
            SetFont(_monoFont, AppSettings.MonoFont);
            _fontSize.SetValue(Math.Clamp(AppSettings.FontSize, 10, 28));
            var widthIndex = Array.FindIndex(Widths, w => w.Px == AppSettings.ContentWidth);
            // A width not in the table, for example 900, shows as Normal; because _loading is
            // raised, the stored value is not overwritten.
            _width.SetSelected((uint)(widthIndex >= 0 ? widthIndex : 1));
            // Doubles are compared within 0.01, so a stored 1.6000001 still selects Normal.
            var heightIndex = Array.FindIndex(LineHeights, l => Math.Abs(l.Value - AppSettings.LineHeight) < 0.01);
            _lineHeight.SetSelected((uint)(heightIndex >= 0 ? heightIndex : 1));
            _breaks.SetActive(AppSettings.KeepLineBreaks);
            _lineNumbers.SetActive(AppSettings.ShowLineNumbers);
            _trackAuthorship.SetActive(AppSettings.TrackAuthorship);
            _reopen.SetActive(AppSettings.ReopenDocuments);
            _autoUpdate.SetActive(AppSettings.AutoCheckUpdates);
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// The empty string means the built-in default, shown in the button as the Sans family.
    /// </summary>
    static void SetFont(FontDialogButton button, string family)
        => button.SetFontDesc(FontDescription.FromString(family.Length > 0 ? family : "Sans"));

    static EntryRow Entry(string title)
    {
        var row = EntryRow.New();
        row.SetTitle(title);
        return row;
    }

    PreferencesPage BuildBranding()
    {
        var page = PreferencesPage.New();
        page.SetTitle("Branding");
        page.SetName(BrandingPage);
        page.SetIconName("document-print-symbolic");

        _brandingFields = PreferencesGroup.New();
        _brandingFields.SetTitle("Branded PDF");
        _brandingFields.SetDescription("Used by File ▸ Export Branded PDF…. Every field is optional. The cover shows the logo, title and contact line; each page's header shows the logo and organization on the left and the document title on the right, and the footer shows the footer text and page numbers.");
        _brandingFields.Add(_brandOrg);

        var logoRow = ActionRow.New();
        logoRow.SetTitle("Logo");
        _logoPreview.SetSizeRequest(120, 40);
        _logoPreview.SetContentFit(ContentFit.Contain);
        _logoNote.AddCssClass("mdr-dim");
        var chooseLogo = Button.NewWithLabel("Choose…");
        // Async handler, so the file chooser does not block the click handler.
        chooseLogo.OnClicked += async (_, _) => await ChooseLogoAsync();
        _logoRemove.OnClicked += (_, _) =>
        {
            AppSettings.RemoveBrandLogo();
            SyncLogo();
        };
        // All four widgets sit as suffixes in this order, vertically centred in the row.
        foreach (var widget in new Widget[] { _logoPreview, _logoNote, chooseLogo, _logoRemove })
        {
            widget.SetValign(Align.Center);
            logoRow.AddSuffix(widget);
        }
        _brandingFields.Add(logoRow);

        var accentRow = ActionRow.New();
        accentRow.SetTitle("Accent colour");
        _accent.SetValign(Align.Center);
        var resetAccent = Button.NewWithLabel("Default");
        resetAccent.SetValign(Align.Center);
        resetAccent.AddCssClass("flat");
        resetAccent.OnClicked += (_, _) =>
        {
            // SyncAccent sets the button under _loading, so the resulting rgba notify does not
            // store the value a second time.
            AppSettings.BrandAccent = AppSettings.DefaultAccent;
            SyncAccent();
        };
        accentRow.AddSuffix(_accent);
        accentRow.AddSuffix(resetAccent);
        _brandingFields.Add(accentRow);

        _brandingFields.Add(_brandContact);
        _brandingFields.Add(_brandFooter);
        page.Add(_brandingFields);

        _brandingOptions = PreferencesGroup.New();
        _brandingOptions.SetTitle("Include");
        _brandingOptions.Add(_brandCover);
        _brandingOptions.Add(_brandHeader);
        _brandingOptions.Add(_brandNumbers);
        page.Add(_brandingOptions);

        _brandingUpsell = PreferencesGroup.New();
        _brandingUpsell.SetTitle("Branded PDFs are part of Markdown Pro");
        _brandingUpsell.SetDescription("Put your organization's logo, accent colour, contact line, footer and page numbers on exported PDFs, with a cover page. Markdown Pro also adds editing, templates, and HTML, Word and email export.");
        var upsellButtons = Box.New(Orientation.Horizontal, 6);
        var key = Button.NewWithLabel("Enter License Key…");
        key.AddCssClass("suggested-action");
        // Visibility is read once when the page is built; it does not follow later changes to
        // PurchasingOpen.
        key.SetVisible(LemonSqueezy.PurchasingOpen);
        key.OnClicked += (_, _) => LicenseWindow.ShowShared(_owner);
        var learn = Button.NewWithLabel("Learn More");
        learn.OnClicked += (_, _) => UpgradePrompt.OpenLearnMore();
        var dismiss = Button.NewWithLabel("Not Now");
        // Dismissing only switches to the General page; the dialog stays open.
        dismiss.OnClicked += (_, _) => _dialog.SetVisiblePageName(GeneralPage);
        upsellButtons.Append(key);
        upsellButtons.Append(learn);
        upsellButtons.Append(dismiss);
        _brandingUpsell.Add(upsellButtons);
        page.Add(_brandingUpsell);

        // Entry rows use their changed signal directly instead of OnChange but apply the same
        // _loading check. The trimmed text is stored while the field keeps what was typed.
        _brandOrg.OnChanged += (_, _) =>
        {
            if (!_loading)
            {
                AppSettings.BrandOrganization = _brandOrg.GetText().Trim();
            }
        };
        _brandContact.OnChanged += (_, _) =>
        {
            if (!_loading)
            {
                AppSettings.BrandContact = _brandContact.GetText().Trim();
            }
        };
        _brandFooter.OnChanged += (_, _) =>
        {
            if (!_loading)
            {
                AppSettings.BrandFooter = _brandFooter.GetText().Trim();
            }
        };
        OnChange(_brandCover, "active", () => AppSettings.BrandCoverPage = _brandCover.GetActive());
        OnChange(_brandHeader, "active", () => AppSettings.BrandHeader = _brandHeader.GetActive());
        OnChange(_brandNumbers, "active", () => AppSettings.BrandPageNumbers = _brandNumbers.GetActive());
        // Converts the picked colour to #RRGGBB through ToByte with invariant formatting. For
        // example, red 1, green 0.5, blue 0 gives 255, 128 (127.5 rounds to even), 0, which is
        // stored as #FF8000.
        OnChange(_accent, "rgba", () =>
        {
            var color = _accent.GetRgba();
            AppSettings.BrandAccent = string.Create(CultureInfo.InvariantCulture,
                $"#{ToByte(color.Red):X2}{ToByte(color.Green):X2}{ToByte(color.Blue):X2}");
        });
        return page;
    }

    /// <summary>Colour channels are floats [0,1] in a GdkRGBA.</summary>
    internal static int ToByte(float f) => (int)Math.Round(Math.Clamp(f, 0f, 1f) * 255);

    /// <summary>
    /// Unlike LoadFromSettings, there is no re-entry guard here. The logo and accent are synced
    /// after the flag is lowered, and SyncAccent raises it again itself.
    /// </summary>
    void LoadBranding()
    {
        _loading = true;
        try
        {
            _brandOrg.SetText(AppSettings.BrandOrganization);
            _brandContact.SetText(AppSettings.BrandContact);
            _brandFooter.SetText(AppSettings.BrandFooter);
            _brandCover.SetActive(AppSettings.BrandCoverPage);
            _brandHeader.SetActive(AppSettings.BrandHeader);
            _brandNumbers.SetActive(AppSettings.BrandPageNumbers);
        }
        finally
        {
            _loading = false;
        }

        SyncLogo();
        SyncAccent();
    }

    // PDF branding is a Pro feature: these two groups are hidden and
    // replaced by an upsell on the free build.
    void SyncEdition()
    {
        // Re-run on Edition.Changed, so a licence entered while the dialog is open reveals the
        // branding fields at once.
        _brandingFields.SetVisible(Edition.IsPro);
        _brandingOptions.SetVisible(Edition.IsPro);
        _brandingUpsell.SetVisible(!Edition.IsPro);
    }

    async Task ChooseLogoAsync()
    {
        // Both letter cases are listed so files with upper-case extensions also pass the filter.
        var path = await Dialogs.OpenFileAsync(_owner, "Choose a Logo",
            filters: [Dialogs.Filter("Logo images",
                "*.png", "*.jpg", "*.jpeg", "*.svg", "*.PNG", "*.JPG", "*.JPEG", "*.SVG")]);
        // Null means the chooser was cancelled; nothing changes.
        if (path is null)
        {
            return;
        }

        try
        {
            // Only I/O and access errors are caught and shown to the user; any other exception
            // propagates. SyncLogo runs after both success and a reported failure.
            AppSettings.SetBrandLogo(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            await Dialogs.InfoAsync(_owner,
                "Couldn't use \"" + Path.GetFileName(path) + "\" as the logo.", ex.Message);
        }

        SyncLogo();
    }

    void SyncLogo()
    {
        var path = AppSettings.BrandLogoPath;
        // The extension test ignores case, so LOGO.SVG also counts as SVG.
        var svg = path is not null
            && Path.GetExtension(path).Equals(".svg", StringComparison.OrdinalIgnoreCase);
        // With no logo stored, a null filename clears the preview, and Remove is disabled.
        _logoPreview.SetFilename(path);
        _logoRemove.SetSensitive(path is not null);
        // Three cases: no logo shows the accepted formats, an SVG logo gets a note, and a PNG or
        // JPEG logo shows nothing.
        _logoNote.SetLabel(path is null ? "PNG, JPEG or SVG"
            : svg ? "SVG logos show on the cover only." : "");
    }

    void SyncAccent()
    {
        _loading = true;
        try
        {
            var color = new RGBA();
            // An unparsable stored accent falls back to DefaultAccent for display only; the stored
            // string is left as it is.
            if (!color.Parse(AppSettings.BrandAccent))
            {
                color.Parse(AppSettings.DefaultAccent);
            }

            _accent.SetRgba(color);
        }
        finally
        {
            _loading = false;
        }
    }
}
