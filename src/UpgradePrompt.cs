using System.Security;

namespace MarkdownReader;

/// <summary>The Markdown Pro offers: the upgrade prompt, the trial's end and a revoked licence, as Adw dialogs.</summary>
internal static class UpgradePrompt
{
    /// <summary>
    /// Offers the trial when it can still start, a licence key when purchasing
    /// is open, and a link to learn more.
    /// </summary>
    public static async Task ShowAsync(Gtk.Window owner)
    {
        var responses = new List<(string, string)>();
        if (Edition.CanStartTrial) responses.Add(("trial", "Start 14-Day Free Trial"));
        if (LemonSqueezy.PurchasingOpen) responses.Add(("key", "Enter License Key…"));
        responses.Add(("learn", "Learn More"));
        responses.Add((Dialogs.Cancel, "Not Now"));
        var suggested = Edition.CanStartTrial ? "trial" : LemonSqueezy.PurchasingOpen ? "key" : "learn";
        var chosen = await Dialogs.ChooseAsync(owner, "Markdown Pro",
            "Write and share documents, not just read them. Markdown Pro adds:\n\n" +
            "•  Collaborate with AI agents like Claude Code and Codex — see who wrote what\n" +
            "•  Edit and Split views, with the formatting toolbar and Format menu\n" +
            "•  New documents and templates\n" +
            "•  Tables, images, and Find and Replace in the editor\n" +
            "•  Branded PDF, HTML and Word export\n" +
            "•  Email as formatted text or as a PDF\n" +
            "•  A built-in terminal in the document's folder, to run your AI agent\n\n" +
            Edition.PriceText, responses, suggested);
        if (chosen == "trial") await StartTrialAsync(owner);
        else if (chosen == "key") LicenseWindow.ShowShared(owner);
        else if (chosen == "learn") OpenLearnMore();
    }

    /// <summary>
    /// Starts the trial, reporting a failure to record it.
    /// </summary>
    public static async Task StartTrialAsync(Gtk.Window owner)
    {
        try
        {
            Edition.StartTrial();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException or System.Security.Cryptography.CryptographicException)
        {
            await Dialogs.InfoAsync(owner, "The trial couldn't be started.", ex.Message);
        }
    }

    /// <summary>Shown once, after the trial runs out.</summary>
    public static async Task ShowTrialEndedAsync(MainWindow owner)
    {
        if (!LemonSqueezy.PurchasingOpen)
        {
            // Buy wording before purchasing is switched on would dead-end a
            // user who had just decided to pay.
            if (await Dialogs.ChooseAsync(owner.Window, "Your Markdown Pro trial has ended",
                    "Thanks for trying Markdown Pro. Your documents are still here to read, print and export as PDF. Markdown Pro goes on sale soon. An app update will let you buy a license and pick up where you left off.",
                    [("ok", "OK"), ("learn", "Learn More")], "ok") == "learn")
                OpenLearnMore();
            return;
        }

        var choice = await Dialogs.ChooseAsync(owner.Window, "Your Markdown Pro trial has ended",
            "Your documents are still here to read, print and export as PDF. " +
            "Buy Markdown Pro to keep editing, exporting and using the terminal.\n\n" + Edition.PriceText,
            [("buy", "Buy Markdown Pro"), ("key", "Enter License Key…"), ("ok", "OK")], "buy");
        // Buying goes through the same page as Learn More.
        if (choice == "buy") OpenLearnMore();
        else if (choice == "key") LicenseWindow.ShowShared(owner.Window);
    }

    /// <summary>
    /// Tells the user that the licensing server no longer accepts the saved key,
    /// and offers to enter another.
    /// </summary>
    public static async Task ShowLicenseRevokedAsync(MainWindow owner, string reason)
    {
        if (await Dialogs.ChooseAsync(owner.Window, "Markdown Pro is no longer activated on this computer",
                reason + " Your documents stay readable in Markdown Reader.",
                [("ok", "OK"), ("key", "Enter License Key…")], "ok") == "key")
            LicenseWindow.ShowShared(owner.Window);
    }

    public static void OpenLearnMore() => Xdg.Open(Edition.LearnMoreUrl);
}
