using System;

namespace MarkdownReader;

/// <summary>A principal behind a line — a signed-in AI agent or a person.</summary>
internal sealed record Author(string Id, string Kind, string Name);

/// <summary>One source line with its attribution. Hash keys the line by content.</summary>
internal readonly record struct AttributedLine(uint Hash, string AuthorId, DateTimeOffset? Time);
