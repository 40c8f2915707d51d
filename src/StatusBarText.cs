namespace MarkdownReader;

/// <summary>The status bar's file label, so a long path cannot push the bar's buttons off-screen.</summary>
internal static class StatusBarText
{
    /// <summary>The mark inserted where the middle of a long path is removed.</summary>
    public const string Ellipsis = "…";

    /// <returns>The longest truncation of <paramref name="text"/> that fits; empty if none does.</returns>
    public static string MiddleEllipsis(string text, int maxWidth, Func<string, int> measure)
    {
        if (text.Length == 0 || measure(text) <= maxWidth) return text;
        // If even the ellipsis does not fit, nothing is shown.
        if (measure(Ellipsis) > maxWidth) return "";
        var low = 0;
        var high = text.Length - 1;
        var best = Ellipsis;
        // Binary search over the kept character count from 0 to Length-1; it assumes the measured
        // width grows with kept.
        while (low <= high)
        {
            var kept = (low + high) / 2;
            var candidate = Shorten(text, kept);
            if (measure(candidate) <= maxWidth)
            {
                best = candidate;
                low = kept + 1;
            }
            else high = kept - 1;
        }
        return best;
    }

    /// <summary>The text with about <paramref name="kept"/> characters in total and an ellipsis in the middle.</summary>
    internal static string Shorten(string text, int kept)
    {
        // An odd count gives the head the extra character: "abcdefghij" with kept 5 becomes
        // "abc…ij".
        var head = kept - kept / 2;
        var tail = kept / 2;
        // A cut inside a surrogate pair would draw as two question marks; move it onto a boundary.
        if (head > 0 && head < text.Length && char.IsLowSurrogate(text[head]) && char.IsHighSurrogate(text[head - 1])) head--;
        var resume = text.Length - tail;
        if (resume > 0 && resume < text.Length && char.IsLowSurrogate(text[resume]) && char.IsHighSurrogate(text[resume - 1])) resume++;
        return text[..head] + Ellipsis + text[resume..];
    }
}
