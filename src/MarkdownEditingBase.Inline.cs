using System.Text.RegularExpressions;

namespace MarkdownReader;

internal abstract partial class MarkdownEditingBase
{
    /// <summary>
    /// Whitespace is required after the hashes, so "#tag" is not a heading.
    /// </summary>
    private static readonly Regex Heading = new(@"^(#{1,6})[ \t]+");

    /// <summary>A task list item: a bullet followed by a checkbox.</summary>
    private static readonly Regex Task = new(@"^([ \t]*)[-*+][ \t]+\[[ xX]\][ \t]+");
    private static readonly Regex Bullet = new(@"^([ \t]*)[-*+][ \t]+");
    private static readonly Regex Numbered = new(@"^([ \t]*)(\d+)([.)])[ \t]+");
    private static readonly Regex Quote = new(@"^([ \t]*)>[ \t]?");
    /// <summary>
    /// The task alternative comes first so a checkbox is removed together with its bullet.
    /// </summary>
    private static readonly Regex AnyList = new(@"^([ \t]*)(?:[-*+][ \t]+\[[ xX]\]|[-*+]|\d+[.)])[ \t]+");

    /// <summary>A header row's delimiter: runs of dashes, optionally separated and bounded by pipes, each with optional alignment colons.</summary>
    private static readonly Regex Delimiter = new(@"^\s*\|?\s*:?-+:?\s*(\|\s*:?-+:?\s*)*\|?\s*$");

    /// <summary>
    /// Group 1 is the indent, 2 the whole marker, 3 the number and 4 its delimiter. A quote marker
    /// also matches, so quotes continue too.
    /// </summary>
    private static readonly Regex ListItem = new(
        @"^([ \t]*)([-*+][ \t]+\[[ xX]\][ \t]+|[-*+][ \t]+|(\d+)([.)])[ \t]+|>[ \t]?)");
}
