using System.Diagnostics;

namespace MarkdownReader;

/// <summary>
/// About dialog: the per-edition display name on top, the assembly version
/// beneath, then the maker's credit and web link. The title and name follow
/// the edition when it changes while the dialog is open.
/// </summary>
internal sealed class AboutForm : Form
{
    private AboutForm()
    {
        // The caption is set here and again in OnEditionChanged, so both must use the same format.
        Text = $"About {Edition.DisplayName}";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        // Dpi scaling grows the 320x230 client size and the fonts together on high-DPI screens.
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9f);
        ClientSize = new Size(320, 230);

        // FlowLayoutPanel rather than absolute positioning: every line is
        // centered in the client width, and Resize recenters the rows when it changes.
        var layout = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            Dock = DockStyle.Fill,
            WrapContents = false,
            Padding = new Padding(0, 18, 0, 0),
        };

        // The exe's own icon rather than a second copy of it.
        var icon = new PictureBox { Size = new Size(64, 64), SizeMode = PictureBoxSizeMode.Zoom };
        try
        {
            // ProcessPath can be null, so the WinForms executable path is the fallback.
            if (Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? Application.ExecutablePath) is { } extracted)
                using (extracted) icon.Image = extracted.ToBitmap();
        }
        catch { /* no icon: leave the picture box empty */ }

        var name = new Label
        {
            Text = Edition.DisplayName,
            Font = new Font("Segoe UI Semibold", 13f),
            AutoSize = true,
        };
        var version = typeof(AboutForm).Assembly.GetName().Version;
        var versionLabel = new Label
        {
            Text = "Version " + (version?.ToString(2) ?? "2.0"),
            ForeColor = SystemColors.GrayText,
            AutoSize = true,
        };
        var credit = new Label
        {
            Text = "Made by ElvaNor",
            ForeColor = SystemColors.GrayText,
            AutoSize = true,
            Margin = new Padding(3, 14, 3, 0),
        };
        var link = new LinkLabel
        {
            Text = "www.elvanor.com",
            AutoSize = true,
        };
        link.LinkClicked += (_, _) =>
        {
            try
            {
                // UseShellExecute is required on .NET for a URL to open in the default browser.
                // Without it, Process.Start tries to run the URL as a program and throws.
                Process.Start(new ProcessStartInfo("https://www.elvanor.com")
                { UseShellExecute = true });
            }
            catch { /* no browser registered */ }
        };

        var rows = new Control[] { icon, name, versionLabel, credit, link };
        foreach (var row in rows)
        {
            // Anchor is cleared so each row's position comes only from the left margin that
            // RecenterRows sets.
            row.Anchor = AnchorStyles.None;
            layout.Controls.Add(row);
        }
        layout.Resize += (_, _) => RecenterRows();
        Controls.Add(layout);

        Edition.Changed += OnEditionChanged;
        // Unsubscribing on close stops Edition.Changed from updating a form that has already been
        // closed and disposed.
        FormClosed += (_, _) => Edition.Changed -= OnEditionChanged;

        void OnEditionChanged()
        {
            Text = $"About {Edition.DisplayName}";
            name.Text = Edition.DisplayName;
            RecenterRows();
        }

        void RecenterRows()
        {
            var width = layout.ClientSize.Width;
            foreach (Control c in layout.Controls)
                c.Margin = new Padding(Math.Max(0, (width - c.Width) / 2), c.Margin.Top, 0, c.Margin.Bottom);
        }
    }

    /// <summary>
    /// One dialog serves every caller: a new one is made only when none is
    /// open, otherwise the open one is brought to the front.
    /// </summary>
    private static AboutForm? _shared;

    public static void ShowShared(IWin32Window owner)
    {
        // A closed modeless form is disposed, so a new one is created in its place.
        if (_shared is null || _shared.IsDisposed)
            _shared = new AboutForm();
        // The owner keeps the dialog above the main window and gives CenterParent its parent.
        if (!_shared.Visible) _shared.Show(owner);
        _shared.Activate();
    }
}
