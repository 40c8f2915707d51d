/*
 * Implements a single shared licensing dialog that shows the current edition, trial or license
 * state and lets the user enter, remove or recheck a key. The constructor builds a one-column
 * layout and subscribes Sync to Edition.Changed, and Sync recomputes every label, which controls
 * are visible and the Enter button from Edition's state. Button handlers call into Edition or
 * UpgradePrompt, then show a result line through ShowMessage and call Sync again. After each
 * await, the async handlers check IsDisposed, because the dialog can be closed while a request is
 * still running.
 */
namespace MarkdownReader;

/// <summary>
/// "More info" / license dialog: shows the current licensing state, lets the
/// buyer enter or remove a key, and start the 14-day trial while one is available.
/// </summary>
internal sealed partial class LicenseForm : Form
{
    /// <summary>
    /// Holds the one dialog instance that ShowShared reuses; once the form is closed it is
    /// disposed, and the next call builds a new one.
    /// </summary>
    private static LicenseForm? _shared;

    private readonly Label _name;
    private readonly Label _status;
    private readonly Label _keyLabel;
    private readonly TextBox _keyBox;
    private readonly Button _activate;
    private readonly Label _message;
    private readonly Label _price;
    private readonly Button _startTrial;
    private readonly Button _learnMore;
    private readonly Button _remove;
    private readonly Button _check;
    private readonly Button _close;
    private readonly FlowLayoutPanel _keyRow;
    private CancellationTokenSource? _checking;

    /// <summary>Opens the dialog (re-using an already-open one). Returns immediately.</summary>
    public static void ShowShared(IWin32Window owner)
    {
        if (_shared == null || _shared.IsDisposed)
            _shared = new LicenseForm();
        _shared.Show();
        _shared.Activate();
        // Start on the key field when unlicensed so users don't have to find it.
        if (Edition.License is null && !Edition.DeveloperBuild)
            _shared._keyBox.Focus();
    }

    private LicenseForm()
    {
        _name = new Label { AutoSize = true };
        _status = new Label { AutoSize = true };
        _keyLabel = new Label { AutoSize = true, Anchor = AnchorStyles.Left };
        _keyBox = new TextBox { PlaceholderText = "License key" };
        _activate = new Button { Text = "Activate", AutoSize = true };
        _message = new Label { AutoSize = true, ForeColor = SystemColors.GrayText };
        _price = new Label { AutoSize = true, Text = "$29 one-time · Mac, Windows and Linux · up to 5 devices" };
        _startTrial = new Button { Text = "Start 14-Day Free Trial", AutoSize = true };
        _learnMore = new Button { Text = "Learn More", AutoSize = true };
        _remove = new Button { Text = "Remove License", AutoSize = true };
        _check = new Button { Text = "Check Again", AutoSize = true };
        _close = new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel };

        _keyRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };

        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9f);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        _name.Font = new Font("Segoe UI Semibold", 13f);
        // Converts 380 logical units to pixels at the form's DPI, for example 570 px at 144 DPI. A
        // maximum height of 0 lets the status and message labels wrap at this width and grow
        // downward.
        var width = LogicalToDeviceUnits(380);
        _status.MaximumSize = _message.MaximumSize = new Size(width, 0);

        _keyBox.Width = LogicalToDeviceUnits(260);
        _keyRow.Controls.Add(_keyBox);
        _keyRow.Controls.Add(_activate);
        _activate.Margin = new Padding(LogicalToDeviceUnits(6), 0, 0, 0);

        var buttons = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, LogicalToDeviceUnits(12), 0, 0),
        };
        // With right-to-left flow, the first control added sits farthest right, so Close ends up
        // at the right edge and Start Trial farthest left.
        buttons.Controls.AddRange(new Control[] { _close, _remove, _check, _learnMore, _startTrial });

        var layout = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            Padding = new Padding(LogicalToDeviceUnits(16)),
            MinimumSize = new Size(width + LogicalToDeviceUnits(32), 0),
        };
        _status.Margin = new Padding(3, LogicalToDeviceUnits(6), 3, LogicalToDeviceUnits(10));
        _price.Margin = new Padding(3, 0, 3, LogicalToDeviceUnits(10));
        foreach (var control in new Control[] { _name, _status, _price, _keyLabel, _keyRow, _message, buttons })
            layout.Controls.Add(control);
        Controls.Add(layout);

        AcceptButton = _activate;
        CancelButton = _close;

        _close.Click += (_, _) => Close();
        _learnMore.Click += (_, _) => UpgradePrompt.OpenLearnMore();
        _startTrial.Click += (_, _) => UpgradePrompt.StartTrial(this);
        _activate.Click += async (_, _) => await ActivateAsync();
        _remove.Click += async (_, _) => await RemoveAsync();
        _check.Click += async (_, _) => await CheckAgainAsync();

        // Edition.Changed is a static event and would keep this form reachable. It is unhooked in
        // FormClosed, which also stops Sync from running against disposed controls.
        Edition.Changed += Sync;
        FormClosing += (_, _) => _checking?.Cancel();
        FormClosed += (_, _) =>
        {
            Edition.Changed -= Sync;
            // Only the semibold font created above is disposed here.
            _name.Font.Dispose();
        };

        // Runs once so the dialog is filled in before it is first shown.
        Sync();
    }

    private void Sync()
    {
        var dev = Edition.DeveloperBuild;
        // True when a license is held but is due for an online check. In that case the title line
        // falls back to the free viewer name, and Check Again becomes the only action.
        var cache = !dev && Edition.NeedsCheck;

        Text = Edition.IsPro ? "Markdown Pro License" : "Upgrade to Markdown Pro";
        _name.Text = cache ? "Markdown Reader (free viewer)" : Edition.DisplayName;

        // The cases are tried in order: developer build, then a stored license (overdue check,
        // named licensee, or plain), then an active trial, then the free viewer. For example,
        // DaysLeft 1 gives "1 day left" and 3 gives "3 days left".
        _status.Text = dev
            ? "Developer build — every Pro feature is unlocked in this build."
            : Edition.License is { } license
                ? cache
                    ? $"Your license (key {LicenseKey.Mask(license.Key)}) couldn't be checked for 30 days. "
                      + "Connect to the internet and click Check Again."
                    : license.Licensee.Length > 0
                        ? $"Licensed to {license.Licensee}."
                        : "Licensed."
                : Edition.InTrial
                    ? $"Your free Markdown Pro trial has {Edition.Trial!.DaysLeft} " +
                      $"day{(Edition.Trial.DaysLeft == 1 ? "" : "s")} left. " +
                      (LemonSqueezy.PurchasingOpen
                          ? "Enter a license key to keep editing, exporting and the terminal afterwards."
                          : "Markdown Pro goes on sale soon. An app update will let you buy a license and pick up where you left off.")
                    : $"{(Edition.TrialEnded ? "Your Markdown Pro trial has ended. " : "")}" +
                      $"You're using the free viewer: reading, printing, PDF export and copying. " +
                      (LemonSqueezy.PurchasingOpen
                          ? "Enter a license key to unlock editing, templates, the terminal, and branded PDF, HTML, Word and email export."
                          : "Markdown Pro goes on sale soon. An app update will let you buy a license and pick up where you left off.");

        _price.Visible = !dev && Edition.License is null;
        // The masked key line appears only when the edition counts as licensed and a license
        // object exists. Otherwise the text is cleared and the label is hidden by the next line.
        _keyLabel.Text = !dev && Edition.IsLicensed && Edition.License is { } masked ? "License key:  " + LicenseKey.Mask(masked.Key) : "";
        _keyLabel.Visible = !dev && Edition.IsLicensed;
        // Off-sale builds take the key box out of the way so nobody can enter a dead key.
        _keyRow.Visible = !dev && Edition.License is null && LemonSqueezy.PurchasingOpen;
        _learnMore.Visible = !dev && Edition.License is null;
        _startTrial.Visible = !dev && Edition.License is null && Edition.CanStartTrial;
        _remove.Visible = !dev && Edition.License != null;
        _check.Visible = cache;
        // Sync never changes the message text; it only hides the line in developer builds or when
        // the text is empty.
        _message.Visible = !dev && _message.Text.Length > 0;
        // Don't leave a hidden control as the Enter target.
        AcceptButton = !dev && Edition.License is null && LemonSqueezy.PurchasingOpen ? _activate
            : cache ? _check
            : _close;
    }

    private void ShowMessage(string text)
    {
        _message.Text = text;
        // Uses the same visibility rule as Sync, so a message can appear or clear without a full
        // resync.
        _message.Visible = !Edition.DeveloperBuild && text.Length > 0;
    }

    private async Task CheckAgainAsync()
    {
        // The button is disabled for the whole round trip, so repeated clicks cannot start
        // overlapping rechecks.
        _check.Enabled = false;
        ShowMessage("Checking…");
        var result = await Edition.RecheckAsync(true);
        // If the dialog was closed during the check, the handler returns without touching any
        // controls.
        if (IsDisposed) return;
        _check.Enabled = true;
        // Only Invalid and Unavailable results carry a reason to show; any other result clears the
        // message line.
        ShowMessage(result switch
        {
            LicenseResult.Invalid { Reason: var reason } => reason,
            LicenseResult.Unavailable { Reason: var reason } => reason,
            _ => "",
        });
        // Resyncing afterwards updates the layout for whatever state the recheck left behind, such
        // as hiding Check Again once it succeeds.
        Sync();
    }

    private async Task RemoveAsync()
    {
        // Only an explicit OK goes on to deactivate; Cancel or closing the box leaves the license
        // untouched.
        if (MessageBox.Show(this,
                "Remove the Markdown Pro license from this computer?\n\n"
                + "Markdown Reader goes back to the free viewer, and this computer no longer counts "
                + "toward the key's 5 devices. You can enter the key again at any time.",
                "Markdown Pro", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
        {
            return;
        }

        _remove.Enabled = false;
        try
        {
            var result = await Edition.DeactivateAsync();
            if (IsDisposed) return;
            // An unreachable server leaves the license in place, and this text explains that. Any
            // other result clears the message.
            ShowMessage(result is LicenseResult.Unavailable
                ? "Couldn't reach the license server, so the license stays on this computer "
                  + "(it still counts as one of its 5 devices). Try again when you're online."
                : "");
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            if (!IsDisposed)
                ShowMessage($"Couldn't remove it: {ex.Message}");
        }
        finally
        {
            // Runs on every path, including the early return after disposal, so it guards against
            // touching a disposed button.
            if (!IsDisposed) _remove.Enabled = true;
        }

        // Resyncs after both success and a caught failure, so the visible buttons match the
        // license state that is actually stored.
        if (!IsDisposed)
            Sync();
    }
}
