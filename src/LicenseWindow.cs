/*
 * Keeps a single, lazily created license window whose widgets mirror the edition state: each
 * Edition.Changed event reruns Sync, which sets the titles, status text and the visibility of the
 * key row and action buttons from the developer-build, license, trial and purchasing flags.
 * Activation, rechecking and removal each call into Edition asynchronously, disable their controls
 * while waiting and report the outcome in a message label. Closing only hides the window, so the
 * same instance and its Changed subscription stay in place once created.
 */
namespace MarkdownReader;

/// <summary>The Pro license window: status, key entry and activation. One shared instance is opened
/// through <see cref="ShowShared"/>.</summary>
internal sealed class LicenseWindow
{
    /// <summary>
    /// Created on the first ShowShared call and never cleared, so later calls reshow the same
    /// hidden window.
    /// </summary>
    private static LicenseWindow? _shared;

    public static void ShowShared(Gtk.Window owner)
    {
        _shared ??= new LicenseWindow();
        _shared._window.SetTransientFor(owner);
        _shared._window.Present();
        // Focus goes to the key box only under the same conditions that make Sync show the key
        // row: no license, not a developer build, and purchasing open.
        if (Edition.License == null && !Edition.DeveloperBuild && LemonSqueezy.PurchasingOpen)
            _shared._keyBox.GrabFocus();
    }

    private readonly Adw.Window _window = Adw.Window.New();
    private readonly Adw.WindowTitle _title = Adw.WindowTitle.New("", "");
    private readonly Gtk.Label _name = Gtk.Label.New(""), _status = Gtk.Label.New(""), _price = Gtk.Label.New("$29 one-time · Mac, Windows and Linux · up to 5 devices");
    private readonly Gtk.Label _keyLabel = Gtk.Label.New("");
    private readonly Gtk.Entry _keyBox = Gtk.Entry.New();
    private readonly Gtk.Button _activate = Gtk.Button.NewWithLabel("Activate");
    private readonly Gtk.Box _keyRow = Gtk.Box.New(Gtk.Orientation.Horizontal, 6);
    private readonly Gtk.Label _message = Gtk.Label.New("");
    private readonly Gtk.Button _startTrial = Gtk.Button.NewWithLabel("Start 14-Day Free Trial"), _learnMore = Gtk.Button.NewWithLabel("Learn More"), _remove = Gtk.Button.NewWithLabel("Remove License"), _check = Gtk.Button.NewWithLabel("Check Again");
    /// <summary>
    /// Non-null while an activation is awaiting; it also guards against Enter and the Activate
    /// button starting two activations at once.
    /// </summary>
    private CancellationTokenSource? _checking;

    private LicenseWindow()
    {
        // A height of -1 lets the content decide; the width stays at 440 since resizing is off.
        _window.SetDefaultSize(440, -1);
        _window.SetResizable(false);
        _window.SetHideOnClose(true);
        _window.SetModal(false);

        _name.AddCssClass("title-2");
        _name.SetXalign(0);
        foreach (var label in new[] { _status, _price, _message, _keyLabel })
        {
            label.SetWrap(true);
            label.SetXalign(0);
            label.SetMaxWidthChars(52);
        }
        _price.AddCssClass("mdr-dim");
        _message.AddCssClass("mdr-dim");

        _keyBox.SetPlaceholderText("License key");
        _keyBox.SetHexpand(true);
        // Enter in the entry and the Activate button share one path, so the guard in ActivateAsync
        // covers both.
        _keyBox.OnActivate += async (_, _) => await ActivateAsync();
        _activate.AddCssClass("suggested-action");
        _activate.OnClicked += async (_, _) => await ActivateAsync();
        _keyRow.Append(_keyBox);
        _keyRow.Append(_activate);

        _startTrial.OnClicked += async (_, _) => await UpgradePrompt.StartTrialAsync(_window);
        _learnMore.OnClicked += (_, _) => UpgradePrompt.OpenLearnMore();
        _remove.AddCssClass("destructive-action");
        _remove.OnClicked += async (_, _) => await RemoveAsync();
        _check.AddCssClass("suggested-action");
        _check.OnClicked += async (_, _) => await CheckAgainAsync();

        var actions = Gtk.Box.New(Gtk.Orientation.Horizontal, 6);
        actions.SetHalign(Gtk.Align.End);
        actions.Append(_startTrial);
        actions.Append(_learnMore);
        actions.Append(_check);
        actions.Append(_remove);

        var content = Gtk.Box.New(Gtk.Orientation.Vertical, 10);
        content.SetMarginTop(12);
        content.SetMarginBottom(18);
        content.SetMarginStart(18);
        content.SetMarginEnd(18);
        foreach (var widget in new Gtk.Widget[] { _name, _status, _price, _keyLabel, _keyRow, _message, actions })
            content.Append(widget);

        var header = Adw.HeaderBar.New();
        header.SetTitleWidget(_title);
        var view = Adw.ToolbarView.New();
        view.AddTopBar(header);
        view.SetContent(content);
        _window.SetContent(view);

        // The handler is never removed; running Sync once here makes the first showing correct
        // before any change event.
        Edition.Changed += Sync;
        Sync();
    }

    private void Sync()
    {
        var dev = Edition.DeveloperBuild;
        // Developer builds bypass license state, so needsCheck and licensed are forced false
        // there.
        var needsCheck = !dev && Edition.NeedsCheck;
        var licensed = !dev && Edition.IsLicensed;
        _title.SetTitle(Edition.IsPro ? "Markdown Pro License" : "Upgrade to Markdown Pro");
        _window.SetTitle(_title.GetTitle());
        // While a check is overdue the heading falls back to the free viewer name, whatever
        // DisplayName reports.
        _name.SetLabel(needsCheck ? "Markdown Reader (free viewer)" : Edition.DisplayName);
        // Example: a trial with 1 day left reads "1 day left"; any other count, including 0, gets
        // "days".
        _status.SetLabel(dev ? "Developer build — every Pro feature is unlocked in this build."
            : Edition.License switch
            {
                null when Edition.InTrial => $"Your free Markdown Pro trial has {Edition.Trial!.DaysLeft} day{(Edition.Trial.DaysLeft == 1 ? "" : "s")} left. " + (LemonSqueezy.PurchasingOpen ? "Enter a license key to keep editing, exporting and the terminal afterwards." : "Markdown Pro goes on sale soon. An app update will let you buy a license and pick up where you left off."),
                null => (Edition.TrialEnded ? "Your Markdown Pro trial has ended. " : "") + "You're using the free viewer: reading, printing, PDF export and copying. " + (LemonSqueezy.PurchasingOpen ? "Enter a license key to unlock editing, templates, the terminal, and branded PDF, HTML, Word and email export." : "Markdown Pro goes on sale soon. An app update will let you buy a license and pick up where you left off."),
                var license => needsCheck
                    ? $"Your license (key {LicenseKey.Mask(license.Key)}) couldn't be checked for 30 days. Connect to the internet and click Check Again."
                    : license.Licensee.Length > 0 ? $"Licensed to {license.Licensee}." : "Licensed.",
            });

        // Price, Learn More and Start Trial appear only for non-developer builds without a
        // license; Start Trial also requires CanStartTrial.
        _price.SetVisible(!dev && Edition.License == null);
        _keyLabel.SetLabel(licensed && Edition.License != null ? "License key:  " + LicenseKey.Mask(Edition.License.Key) : "");
        _keyLabel.SetVisible(licensed);
        _keyRow.SetVisible(!dev && Edition.License == null && LemonSqueezy.PurchasingOpen);
        _learnMore.SetVisible(!dev && Edition.License == null);
        _startTrial.SetVisible(!dev && Edition.License == null && Edition.CanStartTrial);
        _remove.SetVisible(!dev && Edition.License != null);
        // "Check Again" only shows after the local grace is used up, where retrying straight away is
        // the whole point; a healthy license lets the server decide.
        _check.SetVisible(needsCheck);
        // A message left by an earlier action survives Sync and is hidden only when empty or in a
        // developer build.
        _message.SetVisible(!dev && _message.GetLabel().Length > 0);
    }

    private void ShowMessage(string text)
    {
        _message.SetLabel(text);
        _message.SetVisible(!Edition.DeveloperBuild && text.Length > 0);
    }

    private async Task ActivateAsync()
    {
        if (_checking != null)
            return;
        // The source is held locally too, so finally disposes this one even after the field has
        // been reset.
        var cts = _checking = new CancellationTokenSource();
        _activate.SetSensitive(false);
        _keyBox.SetSensitive(false);
        ShowMessage("Checking…");

        try
        {
            switch (await Edition.ActivateAsync(_keyBox.GetText(), cts.Token))
            {
                // Success clears the entry and the message; unlike CheckAgainAsync, no Sync call
                // is made here.
                case LicenseResult.Valid: _keyBox.SetText(""); ShowMessage(""); break;
                case LicenseResult.Invalid invalid: ShowMessage(invalid.Reason); break;
                case LicenseResult.Unavailable unavailable: ShowMessage(unavailable.Reason); break;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation sets no message; the finally block still releases the guard and
            // re-enables the controls.
            return;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            ShowMessage("The license couldn't be saved: " + error.Message);
        }
        finally
        {
            _checking = null;
            cts.Dispose();
            _activate.SetSensitive(true);
            _keyBox.SetSensitive(true);
        }
    }

    private async Task CheckAgainAsync()
    {
        // Disabling the button keeps a second recheck from starting while this one awaits.
        _check.SetSensitive(false);
        ShowMessage("Checking…");
        var result = await Edition.RecheckAsync(force: true);
        _check.SetSensitive(true);
        ShowMessage(result is LicenseResult.Invalid invalid ? invalid.Reason
            : result is LicenseResult.Unavailable unavailable ? unavailable.Reason : "");
        // Sync runs directly so the status and Check Again button reflect the recheck result.
        Sync();
    }

    private async Task RemoveAsync()
    {
        // With destructive set, the default and close responses are both Cancel, so Enter or
        // Escape keeps the license.
        if (!await Dialogs.ConfirmAsync(_window,
            "Remove the Markdown Pro license from this computer?",
            "Markdown Reader goes back to the free viewer, and this computer no longer counts toward the key's 5 devices. You can enter the key again at any time.",
            "Remove License", destructive: true))
            return;
        _remove.SetSensitive(false);
        try
        {
            // Only an Unavailable result leaves a message; any other result clears it, and Sync
            // then updates the controls for the new state.
            ShowMessage(await Edition.DeactivateAsync() is LicenseResult.Unavailable
                ? "Couldn't reach the license server, so the license stays on this computer (it still counts as one of its 5 devices). Try again when you're online." : "");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { ShowMessage("Couldn't remove it: " + error.Message); }
        finally { _remove.SetSensitive(true); }
        Sync();
    }
}
