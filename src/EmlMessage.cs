using System.Globalization;
using System.Text;

namespace MarkdownReader;

/// <summary>
/// Builds an RFC 822 message, marked unsent with the X-Unsent header, for
/// opening in the default mail client as a draft.
/// </summary>
internal static class EmlMessage
{
    /// <summary>
    /// HTML body with the images travelling as <c>cid:</c> references into a
    /// multipart/related part, which is what most clients need for the
    /// pictures to appear in the message rather than as attachments.
    /// </summary>
    public static string Formatted(
        string subject, string html, IReadOnlyList<ExportHtml.InlineImage> images, string plain)
    {
        // The plain part comes first and the HTML last, because in multipart/alternative clients
        // prefer the last part they can show.
        var outer = Boundary();
        var sb = Headers(subject, "X-Unsent: 1\r\n", $"multipart/alternative; boundary=\"{outer}\"");

        sb.Append($"--{outer}\r\n");
        TextPart(sb, "text/plain", plain);

        sb.Append($"--{outer}\r\n");
        if (images.Count == 0)
        {
            TextPart(sb, "text/html", html);
        }
        else
        {
            // The nested part needs its own boundary, since reusing the outer one would end the
            // outer part early.
            var inner = Boundary();
            sb.Append($"Content-Type: multipart/related; type=\"text/html\"; boundary=\"{inner}\"\r\n\r\n");
            sb.Append($"--{inner}\r\n");
            TextPart(sb, "text/html", html);

            foreach (var image in images)
            {
                sb.Append($"--{inner}\r\n");
                // One-based name: "image1.png" is where the person looking at
                // the attachment list expects to start.
                var name = image.ContentId[..image.ContentId.IndexOf('.')] + Extension(image.MimeType);
                // The name takes the ContentId up to its first dot:
                // "image2.<guid>@markdown-reader" sent as image/jpeg gives "image2.jpg".
                sb.Append($"Content-Type: {image.MimeType}; name=\"{name}\"\r\n");
                sb.Append("Content-Transfer-Encoding: base64\r\n");
                sb.Append($"Content-ID: <{image.ContentId}>\r\n");
                sb.Append($"Content-Disposition: inline; filename=\"{name}\"\r\n\r\n");
                Base64Lines(sb, image.Data);
            }
            sb.Append($"--{inner}--\r\n");
        }
        sb.Append($"--{outer}--\r\n");
        return sb.ToString();
    }

    public static string WithAttachment(
        string subject, string note, string fileName, string mimeType, byte[] data)
    {
        var boundary = Boundary();
        var sb = Headers(subject, "X-Unsent: 1\r\n", $"multipart/mixed; boundary=\"{boundary}\"");

        sb.Append($"--{boundary}\r\n");
        TextPart(sb, "text/plain", note);

        sb.Append($"--{boundary}\r\n");
        var name = FileNameParam(fileName);
        sb.Append($"Content-Type: {mimeType}; name=\"{name}\"\r\n");
        sb.Append("Content-Transfer-Encoding: base64\r\n");
        sb.Append($"Content-Disposition: attachment; filename=\"{name}\"\r\n\r\n");
        Base64Lines(sb, data);

        sb.Append($"--{boundary}--\r\n");
        return sb.ToString();
    }

    /// <summary>Headers common to every message this builds.</summary>
    private static StringBuilder Headers(string subject, string extra, string contentType)
    {
        var sb = new StringBuilder();
        sb.Append(extra);
        sb.Append($"Subject: {EncodeHeader(subject)}\r\n");
        // Invariant culture keeps the day and month names in English, as the Date header requires.
        sb.Append($"Date: {DateTimeOffset.Now.ToString("ddd, dd MMM yyyy HH:mm:ss ", CultureInfo.InvariantCulture)}");
        var offset = DateTimeOffset.Now.Offset;
        // Hours and minutes are made absolute after the sign is chosen. An offset of −5:30 gives
        // "-0530", where formatting the negative parts directly would give "-05-30".
        sb.Append($"{(offset < TimeSpan.Zero ? '-' : '+')}{Math.Abs(offset.Hours):00}{Math.Abs(offset.Minutes):00}\r\n");
        sb.Append("MIME-Version: 1.0\r\n");
        sb.Append($"Content-Type: {contentType}\r\n\r\n");
        return sb;
    }

    private static void TextPart(StringBuilder sb, string type, string text)
    {
        sb.Append($"Content-Type: {type}; charset=utf-8\r\n");
        sb.Append("Content-Transfer-Encoding: base64\r\n\r\n");
        // CRLF is first folded to LF so existing CRLFs do not become CR CR LF; every line then
        // ends in CRLF. A lone CR is left as it is.
        Base64Lines(sb, Encoding.UTF8.GetBytes(text.Replace("\r\n", "\n").Replace("\n", "\r\n")));
    }

    private static void Base64Lines(StringBuilder sb, byte[] data)
    {
        var text = Convert.ToBase64String(data);
        // Base64 body lines are capped at 76 characters. Example: 100 bytes encode to 136
        // characters, written as lines of 76 and 60.
        for (var i = 0; i < text.Length; i += 76) sb.Append(text, i, Math.Min(76, text.Length - i)).Append("\r\n");
    }

    /// <summary>A fresh MIME boundary.</summary>
    private static string Boundary() => "=_mdr_" + Guid.NewGuid().ToString("N");

    /// <summary>RFC 2047 encoding, used only when the text is not plain ASCII.</summary>
    public static string EncodeHeader(string text)
    {
        text = text.Replace("\r", " ").Replace("\n", " ").Trim();
        // Only printable ASCII passes unchanged. Line breaks were turned into spaces first so the
        // text cannot split the header.
        if (text.All(c => c is >= ' ' and < (char)127)) return text;

        static string Word(string s) => "=?UTF-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(s)) + "?=";

        // Split by text element, never by character: a surrogate pair or a
        // combining sequence split across encoded words leaves the halves
        // unreadable to the mail client even when both are individually valid.
        var words = new List<string>();
        var currentWord = new StringBuilder();
        foreach (var element in EnumerateTextElements(text))
        {
            // 45 UTF-8 bytes encode to 60 base64 characters, or 72 with the "=?UTF-8?B?" and "?="
            // wrapper, which stays under the 75-character limit for one encoded word.
            if (Encoding.UTF8.GetByteCount(currentWord.ToString() + element) > 45)
            {
                words.Add(Word(currentWord.ToString()));
                currentWord.Clear();
            }
            currentWord.Append(element);
        }
        if (currentWord.Length > 0) words.Add(Word(currentWord.ToString()));
        // CRLF plus a space folds the header, putting each encoded word on a continuation line.
        return string.Join("\r\n ", words);
    }

    private static IEnumerable<string> EnumerateTextElements(string text)
    {
        // StringInfo.GetTextElementEnumerator walks one element at a time.
        var enumerator = StringInfo.GetTextElementEnumerator(text);
        while (enumerator.MoveNext()) yield return (string)enumerator.Current;
    }

    private static string FileNameParam(string name)
    {
        // A double quote would end the quoted parameter early, and a backslash is the
        // quoted-string escape.
        name = name.Replace("\"", "'").Replace("\\", "_");
        return name.All(c => c is >= ' ' and < (char)127)
            ? name
            : "=?UTF-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(name)) + "?=";
    }

    /// <summary>Best effort: an extension a client can recognise, never required.</summary>
    private static string Extension(string mime) => mime.ToLowerInvariant() switch
    {
        "image/jpeg" => ".jpg",
        "image/gif" => ".gif",
        "image/svg+xml" => ".svg",
        "image/webp" => ".webp",
        "image/bmp" => ".bmp",
        _ => ".png"
    };
}
