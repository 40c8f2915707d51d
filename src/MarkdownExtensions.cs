/*
 * Six lowercase markdown file suffixes, each with its leading dot.
 */
namespace MarkdownReader;

internal static partial class Program
{
    public static readonly string[] MarkdownExtensions =
        [".md", ".markdown", ".mdown", ".mkd", ".markdn", ".mdtext"];
}
