/*
 * Shows an about dialog over the given window, naming the app by its edition and giving the
 * version as the updater's label for the current version.
 */
namespace MarkdownReader;

/// <summary>About dialog.</summary>
internal static class AboutApp
{
    public static void Show(Gtk.Window owner)
    {
        var about = Adw.AboutDialog.New();
        about.SetApplicationName(Edition.DisplayName);
        about.SetApplicationIcon("com.eldenor.MarkdownReader");
        about.SetVersion(Updater.VersionLabel(Updater.CurrentVersion));
        about.SetDeveloperName("Example Developer");
        about.SetWebsite("https://www.developer.example");
        about.SetCopyright("© 2026 Example Developer");
        // The custom type makes the dialog show the text set next instead of a stock license.
        about.SetLicenseType(Gtk.License.Custom);
        about.SetLicense("See LICENSE.txt and THIRD-PARTY-NOTICES.txt in /usr/share/doc/markdown-reader.");
        about.Present(owner);
    }
}
