using System.Text.RegularExpressions;

namespace MarkdownReader;

internal abstract partial class MarkdownEditingBase
{
    /// <summary>
    /// Auto-continuation in the usual editor house style: Enter at the end of a list item
    /// opens the next item, Enter on an empty item ends the list by cutting the marker
    /// away. Returns false when the caret is not at the end of a list item.
    /// </summary>
    public bool ContinueList()
    {
        if (SelectionLength != 0)
            return false;
        var (start, end) = LineAt(SelectionStart);
        if (SelectionStart != end)
            return false;
        string line = Text[start..end];
        Match m = ListItem.Match(line);
        if (!m.Success)
            return false;
        string indent = m.Groups[1].Value;
        // An item that holds only its marker is replaced by its indent, which ends the list.
        if (m.Length == line.Length)
        {
            Replace(start, end - start, indent, start + indent.Length, 0);
            return true;
        }
        string next = m.Groups[2].Value;
        // Numbers count up and keep their "." or ")". A task continues unchecked, so "- [x] a" is
        // followed by "- [ ] ". A number too large for int falls through and its marker is copied
        // unchanged.
        if (m.Groups[3].Success && int.TryParse(m.Groups[3].Value, out int n))
            next = (n + 1) + m.Groups[4].Value + " ";
        else if (next.Contains('['))
            next = next[0] + " [ ] ";
        InsertAtCaret(NewLine + indent + next);
        return true;
    }
}
