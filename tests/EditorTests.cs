/*
 * Drives a real SourceEditor, shown in a GTK window under the Gui runner, to check the Markdown
 * formatting commands, table insertion and tidying, undo and redo around the save point, and
 * scrolling to a line. Each test builds its own window with Make, works on the loaded text through
 * the editor and MarkdownEditing, and destroys the window at the end.
 */
using Xunit;

namespace MarkdownReader.Tests;

public class EditorTests
{
    /// <summary>A real SourceEditor in a shown window, with MarkdownEditing over it.</summary>
    static (Gtk.Window Window, SourceEditor Editor, MarkdownEditing Edit) Make(string text)
    {
        var editor = new SourceEditor();
        var edit = new MarkdownEditing(editor);
        var window = Gtk.Window.New();
        window.SetDefaultSize(600, 400);
        window.SetChild(editor.Widget);
        window.Present();
        editor.LoadText(text);
        return (window, editor, edit);
    }

    [Fact]
    public void FormattingTogglesOnTheSelectionHeadingsListsAndTasks()
    {
        Gui.Run(async () =>
        {
            var (window, editor, edit) = Make("😀 hello world");
            // Offsets count UTF-16 code units. The emoji is a surrogate pair, so "world" starts at
            // 9 rather than 8.
            editor.Select(9, 5);
            Assert.Equal("world", editor.SelectedText);
            // Bold wraps the selection and leaves "world" selected inside the markers, so the
            // second toggle finds them and removes them.
            edit.ToggleInline("**", "bold text");
            Assert.Equal("😀 hello **world**", editor.Text);
            Assert.Equal("world", editor.SelectedText);
            edit.ToggleInline("**", "bold text");
            Assert.Equal("😀 hello world", editor.Text);
            // Italic and then code wrap the still-selected word, nesting code inside italic.
            edit.ToggleInline("_", "italic text");
            edit.ToggleInline("`", "code");
            Assert.Equal("😀 hello _`world`_", editor.Text);

            // The heading prefix goes at the start of the caret's line, in front of all the inline
            // markup.
            edit.SetHeading(2);
            Assert.Equal("## 😀 hello _`world`_", editor.Text);

            editor.LoadText("- first");
            editor.SetEmptySelection(editor.TextLength);
            // ContinueList at the end of a list item starts a new item with the same marker.
            Assert.True(edit.ContinueList());
            Assert.Equal("- first\n- ", editor.Text);
            // Task style inserts an empty checkbox after the existing bullet instead of adding a
            // second marker.
            edit.ToggleLineStyle(LineStyle.Task);
            Assert.Equal("- first\n- [ ] ", editor.Text);
            window.Destroy();
            await Task.CompletedTask;
        });
    }

    [Fact]
    public void ATableIsInsertedAndTidiedOnceTheCaretLeavesIt()
    {
        Gui.Run(async () =>
        {
            var (window, editor, edit) = Make("Intro\n");
            editor.SetEmptySelection(editor.TextLength);
            edit.InsertTable(2, 1);
            // The table is separated from the preceding text by a blank line, and the caret is
            // left inside it.
            Assert.Equal("Intro\n\n| Column 1 | Column 2 |\n| -------- | -------- |\n|          |          |", editor.Text);
            Assert.True(edit.CaretInTable);

            // Typing into a cell leaves the table ragged; once the caret leaves it, it is tidied.
            var cell = editor.Text.LastIndexOf("|          |", StringComparison.Ordinal) + 2;
            editor.SetEmptySelection(cell);
            editor.InsertText(cell, "a much wider cell");
            // After typing, the header row and the edited row differ in width.
            Assert.NotEqual(editor.Text.Split('\n')[2].Length, editor.Text.Split('\n')[4].Length);
            // Moving the caret out of the table tidies it: every row is padded to the widest cell
            // in its column.
            editor.SetEmptySelection(0);
            var lines = editor.Text.Split('\n');
            Assert.Equal("| a much wider cell | Column 2 |".Length, lines[2].Length);
            Assert.Equal(lines[2].Length, lines[3].Length);
            Assert.Equal(lines[2].Length, lines[4].Length);
            window.Destroy();
            await Task.CompletedTask;
        });
    }

    [Fact]
    public void UndoRedoReplaceAllAndTheSavePoint()
    {
        Gui.Run(async () =>
        {
            var (window, editor, _) = Make("cat dog cat");
            var changes = 0;
            editor.ModifiedChanged += () => changes++;
            Assert.False(editor.Modified);
            Assert.False(editor.Buffer.GetCanUndo());

            // Both ranges are replaced in one call, which gives a single undo step and a single
            // ModifiedChanged event.
            editor.ReplaceAll([(0, 3), (8, 3)], "bird");
            Assert.Equal("bird dog bird", editor.Text);
            Assert.True(editor.Modified);
            Assert.Equal(1, changes);
            editor.Buffer.Undo();
            Assert.Equal("cat dog cat", editor.Text);
            // Undoing back to the loaded text counts as unmodified again.
            Assert.False(editor.Modified);
            editor.Buffer.Redo();
            Assert.Equal("bird dog bird", editor.Text);

            // SetSavePoint makes the current text the unmodified state; any later edit marks the
            // buffer modified again.
            editor.SetSavePoint();
            Assert.False(editor.Modified);
            editor.ReplaceRange(5, 3, "fox");
            Assert.Equal("bird fox bird", editor.Text);
            Assert.True(editor.Modified);
            window.Destroy();
            await Task.CompletedTask;
        });
    }

    [Fact]
    public void GoToLineScrollsTheLineIntoViewWithTheCaret()
    {
        Gui.Run(async () =>
        {
            var (window, editor, _) = Make(string.Join("\n", Enumerable.Range(0, 300).Select(i => "line " + i)));
            // Gives the window time to lay out, so line positions and scroll sizes exist.
            await Gui.Wait(200);
            editor.GoToLine(150);
            Assert.Equal(editor.Text.IndexOf("line 150", StringComparison.Ordinal), editor.Caret);
            await Gui.Until(() => editor.FirstVisibleLine == 148);
            Assert.InRange(editor.ScrollFraction, 0.3, 0.7);
            Assert.True(editor.LineY(150) > editor.TopY);
            editor.ScrollToFraction(0);
            await Gui.Until(() => editor.FirstVisibleLine == 0);
            window.Destroy();
        });
    }
}
