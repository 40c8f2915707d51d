using System.Runtime.InteropServices;
using System.Text;

namespace MarkdownReader;

/// <summary>
/// Puts an HTML fragment on the clipboard in the "HTML Format" wire format, with a plain-text twin for everything else — the pair Outlook, Word, and every rich-text field read to decide they're being handed a formatted message body rather than a .htm file.
/// </summary>
internal static class ClipboardHtml
{
    /// <summary>Sets the clipboard to a fragment and its text twin; the plain text is left out when empty. The fragment is exactly what goes between CF_HTML's StartFragment/EndFragment markers. Clipboard writes fail transiently when another process holds the clipboard open, so this retries briefly; persistent failure surfaces as a beep rather than an exception.</summary>
    public static void SetHtmlAndText(string htmlFragment, string plainText)
    {
        var data = new DataObject();
        // The HTML goes on as raw bytes, so the byte offsets written in its header match what is
        // placed.
        data.SetData(DataFormats.Html, new MemoryStream(BuildCfHtml(htmlFragment)));
        if (plainText.Length > 0)
            data.SetData(DataFormats.UnicodeText, plainText);
        try
        {
            // copy: true keeps the data after the application exits; five retries at 100ms allow
            // about half a second.
            Clipboard.SetDataObject(data, copy: true, retryTimes: 5, retryDelay: 100);
        }
        catch (ExternalException)
        {
            System.Media.SystemSounds.Beep.Play();
        }
    }

    /// <summary>Lays the document out as CF_HTML: an ASCII header whose values are fixed-width byte offsets into the rest (UTF-8), so StartHTML and EndHTML must equal the lengths of everything above and through the footer — computed as byte counts here because readers seek rather than trust the separators. Documented at learn.microsoft.com/windows/win32/dataxchg/html-clipboard-format.</summary>
    static byte[] BuildCfHtml(string fragment)
    {
        // No BOM, because three extra leading bytes would shift every offset in the header.
        var enc = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
        const string header0 = "Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n";
        // The header is 105 bytes, so StartHTML is 105 and StartFragment is 105 plus the 32-byte
        // opening tags, 137.
        var startHtml = enc.GetByteCount(string.Format(header0, 0, 0, 0, 0));   // == the real header length, since zeros print as ten digits regardless
        var startFragment = startHtml + enc.GetByteCount("<html><body><!--StartFragment-->");
        // Counts UTF-8 bytes, not chars: an "é" in the fragment adds 2.
        var endFragment = startFragment + enc.GetByteCount(fragment);
        var endHtml = endFragment + enc.GetByteCount("<!--EndFragment--></body></html>");
        var cfHtml = string.Format(header0, startHtml, endHtml, startFragment, endFragment)
            + "<html><body><!--StartFragment-->" + fragment + "<!--EndFragment--></body></html>";
        return enc.GetBytes(cfHtml);
    }
}
