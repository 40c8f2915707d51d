/*
 * Defines the enumerations for line styles, shell kinds, table alignment, table commands and view
 * modes. Each member has an explicit number, so a member's number does not depend on its position.
 */
namespace MarkdownReader;

internal enum LineStyle
{
    Bullet = 0,
    Numbered = 1,
    Task = 2,
    Quote = 3,
}

internal enum ShellKind
{
    PowerShell = 0,
    Cmd = 1,
}

internal enum TableAlign
{
    None = 0,
    Left = 1,
    Center = 2,
    Right = 3,
}

internal enum TableOp
{
    RowAbove = 0,
    RowBelow = 1,
    DeleteRow = 2,
    ColLeft = 3,
    ColRight = 4,
    DeleteCol = 5,
    AlignLeft = 6,
    AlignCenter = 7,
    AlignRight = 8,
    Tidy = 9,
    NextCell = 10,
    PrevCell = 11,
}

internal enum ViewMode
{
    Read = 0,
    Edit = 1,
    Split = 2,
}
