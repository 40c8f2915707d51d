namespace MarkdownReader;

/// <summary>One line matching in a folder search.</summary>
sealed record SearchHit(string Path, int Line, string Snippet);
