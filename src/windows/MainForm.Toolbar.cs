/*
 * Builds the main window's formatting toolbar, whose buttons and dropdown route clicks into
 * Format, Table and SetMode, and records the formatting items in _formatItems. It also exports a
 * branded PDF: injected script prepares the page, WebView2 prints it to a temporary file, the
 * injected heading is cleared, and the result is stamped on a worker thread. Folder tree helpers
 * build nested TreeNodes cached by relative path. After a render, ApplyFindHighlightsAsync
 * consumes the one-shot pending anchor, scroll and find state.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace MarkdownReader;

internal sealed partial class MainForm
{
    /// <summary>Wraps <paramref name="command"/> so toolbar clicks and Format menu entries look identical.</summary>
    private EventHandler FormatClick(Action<MarkdownEditing> command)
        => (_, _) => Format(command);

    /// <summary>Wraps a structured table edit for the toolbar table menu.</summary>
    private EventHandler TableClick(TableOp op)
        => (_, _) => Table(op);

    /// <summary>
    /// Prints the branded page to a temporary file, then stamps it into <paramref name="temp"/>.
    /// </summary>
    private async Task DoPdfExportAsync(string temp, string? logo, PdfBrand brand)
    {
        // The intermediate printout gets its own temp file. The outer finally deletes it whether
        // printing or stamping fails, so only the stamped output reaches temp.
        string printed = TempFile(".pdf");
        try
        {
            CoreWebView2 core = _webView.CoreWebView2;
            CoreWebView2PrintSettings settings = PrintSettings();
            // These margins from BrandedPdf's constants replace whatever PrintSettings returned
            // for top, bottom and both sides.
            settings.MarginTop = BrandedPdf.MarginTop;
            settings.MarginBottom = BrandedPdf.MarginBottom;
            settings.MarginLeft = settings.MarginRight = BrandedPdf.MarginSide;
            // The && guard turns the call into a no-op when the page does not define the function.
            // The argument is whatever BrandJson builds from the logo.
            await core.ExecuteScriptAsync(
                "window.mdPrepareBrandedPrint && window.mdPrepareBrandedPrint(" + BrandJson(logo) + ")");

            try
            {
                await PrintToPdfAsync(printed, settings);   // render on the UI thread
            }
            finally
            {
                // The form may close while the print is awaited, and then the cleanup script is
                // skipped. Otherwise the cleanup script runs after both successful and failed
                // prints.
                if (!IsDisposed)                            // always remove the injected heading
                {
                    await core.ExecuteScriptAsync(
                        "window.mdClearBrandedPrint && window.mdClearBrandedPrint()");
                }
            }

            // Stamping is CPU work over a finished file — never on the UI thread.
            await Task.Run(() => BrandedPdf.Stamp(printed, temp, brand));
        }
        finally
        {
            DeleteQuietly(printed);
        }
    }

    /// <summary>
    /// The token is handed to MarkdownFiles. Take(5000) caps the result, so a very large folder
    /// yields at most 5000 paths.
    /// </summary>
    private static List<string> ListMarkdownFiles(string root, CancellationToken token)
        => MarkdownFiles(root, token).Take(5000).ToList();

    /// <summary>The child collection for the folder <paramref name="rel"/>, creating its node and parents on demand.</summary>
    private static TreeNodeCollection FolderNodes(string root, Dictionary<string, TreeNodeCollection> folders, string rel)
    {
        // Cached by relative path, so a folder seen before returns its existing children. The ""
        // key is the only base case and must be seeded by the caller.
        if (folders.TryGetValue(rel, out TreeNodeCollection? nodes))
        {
            return nodes;
        }
        var node = new TreeNode(Path.GetFileName(rel)) { Tag = new FileNode(Path.Combine(root, rel), false) };
        // Example: for "a\b" with only "" seeded, this recurses to "a", which recurses to "" and
        // gets the seeded collection. Node a is added there and cached, then node b is added under
        // a's Nodes.
        FolderNodes(root, folders, Path.GetDirectoryName(rel) ?? "").Add(node);
        // Caching the new node's children lets later files and subfolders in the same folder
        // attach here instead of creating a duplicate node.
        return folders[rel] = node.Nodes;
    }

    private void BuildToolbar()
    {
        // format defaults to true, so every button built here joins _formatItems unless it passes
        // format: false. Only the three mode buttons opt out.
        ToolStripButton Button(string text, string tip, Action onClick, FontStyle style = FontStyle.Regular, bool format = true)
        {
            var button = new ToolStripButton(text) { ToolTipText = tip, DisplayStyle = ToolStripItemDisplayStyle.Text };
            if (style != FontStyle.Regular)
            {
                // The bold and italic buttons get a Font derived from the toolbar font so the
                // label itself shows the style it applies.
                button.Font = new Font(_toolbar.Font, style);
            }
            button.Click += (_, _) => onClick();
            if (format)
            {
                _formatItems.Add(button);
            }
            return button;
        }

        // An entry whose action is null becomes a separator, and its text is ignored. The dropdown
        // as a whole is always added to _formatItems.
        ToolStripDropDownButton Dropdown(string text, string tip, params (string? Text, Action? OnClick)[] items)
        {
            var dropdown = new ToolStripDropDownButton(text) { ToolTipText = tip, DisplayStyle = ToolStripItemDisplayStyle.Text };
            foreach ((string? itemText, Action? onClick) in items)
            {
                if (onClick is null)
                {
                    dropdown.DropDownItems.Add(new ToolStripSeparator());
                    continue;
                }
                dropdown.DropDownItems.Add(new ToolStripMenuItem(itemText, null, (_, _) => onClick()));
            }
            _formatItems.Add(dropdown);
            return dropdown;
        }

        _toolbar.Items.Add(Button("Edit", "Return to editing", () => SetMode(ViewMode.Read), format: false));
        // Edition.IsPro is read once for the tooltip at build time, but again on every click. So
        // the click follows the current edition while the tooltip keeps its original wording.
        _toolbar.Items.Add(Button("Markdown", Edition.IsPro ? "Return to Markdown editing" : "Unlock Markdown",
                                  () => { if (Edition.IsPro) SetMode(ViewMode.Edit); else _context.OpenProTour(); },
                                  format: false));
        _toolbar.Items.Add(Button("Split", "Edit Markdown beside the rendered preview",
                                  () => SetMode(ViewMode.Split), format: false));
        _toolbar.Items.Add(new ToolStripSeparator());

        // SetHeading(0) turns the line back into a plain paragraph. The next four buttons pass
        // heading levels 1 to 4.
        _toolbar.Items.Add(Button("Paragraph", "Normal paragraph", () => Format(e => e.SetHeading(0))));
        _toolbar.Items.Add(Button("H1", "Format as a top-level heading", () => Format(e => e.SetHeading(1))));
        _toolbar.Items.Add(Button("H2", "Format as a second-level heading", () => Format(e => e.SetHeading(2))));
        _toolbar.Items.Add(Button("H3", "Format as a third-level heading", () => Format(e => e.SetHeading(3))));
        _toolbar.Items.Add(Button("H4", "Format as a fourth-level heading", () => Format(e => e.SetHeading(4))));
        ToolStripDropDownButton table = Dropdown("Tables", "Edit the current Markdown table",
            ("Insert row above", () => Table(TableOp.RowAbove)), ("Insert row below", () => Table(TableOp.RowBelow)), ("Delete row", () => Table(TableOp.DeleteRow)), (null, null),
            ("Insert column to left", () => Table(TableOp.ColLeft)), ("Insert column to right", () => Table(TableOp.ColRight)), ("Delete column", () => Table(TableOp.DeleteCol)), (null, null),
            ("Align column left", () => Table(TableOp.AlignLeft)), ("Center column", () => Table(TableOp.AlignCenter)), ("Align column right", () => Table(TableOp.AlignRight)), (null, null),
            ("Normalize padding", () => Table(TableOp.Tidy)));
        // Enablement is recomputed each time the menu opens, so every entry, separators included,
        // is enabled only while the caret sits inside a table.
        table.DropDownOpening += (_, _) =>
        {
            bool inTable = _edit.CaretInTable;
            for (int i = 0; i < table.DropDownItems.Count; i++)
            {
                table.DropDownItems[i].Enabled = inTable;
            }
        };
        _toolbar.Items.Add(table);
        _toolbar.Items.Add(Button("B", "Bold selection", () => Format(e => e.ToggleInline("**", "bold text")), FontStyle.Bold));
        _toolbar.Items.Add(Button("I", "Italic selection", () => Format(e => e.ToggleInline("_", "italic text")), FontStyle.Italic));
        _toolbar.Items.Add(Button("S", "Strikethrough selection", () => Format(e => e.ToggleInline("~~", "text"))));
        _toolbar.Items.Add(Button("<>", "Inline code selection", () => Format(e => e.ToggleInline("`", "code"))));
        _toolbar.Items.Add(Button("Link", "Insert or edit a Markdown link", () => Format(e => e.InsertLink())));
        _toolbar.Items.Add(Button("•", "Turn selected lines into bullets", () => Format(e => e.ToggleLineStyle(LineStyle.Bullet))));
        _toolbar.Items.Add(Button("1.", "Turn selected lines into a numbered list", () => Format(e => e.ToggleLineStyle(LineStyle.Numbered))));
        _toolbar.Items.Add(Button("Tasks", "Turn selected lines into a task list", () => Format(e => e.ToggleLineStyle(LineStyle.Task))));
        _toolbar.Items.Add(Button("Quote", "Quote selected lines", () => Format(e => e.ToggleLineStyle(LineStyle.Quote))));
        _toolbar.Items.Add(Button("Code", "Insert a fenced code block", () => Format(e => e.InsertCodeBlock())));
        _toolbar.Items.Add(Button("---", "Insert a horizontal rule", () => Format(e => e.InsertRule())));

        _toolbar.Items.Add(new ToolStripSeparator());
        // Find and Terminal are built directly instead of through Button, so they are never added
        // to _formatItems.
        _toolbar.Items.Add(new ToolStripButton("Find", null, (_, _) => ShowFindBar(null, false))
        {
            ToolTipText = "Find and replace (Ctrl+F)", DisplayStyle = ToolStripItemDisplayStyle.Text,
        });
        _toolbar.Items.Add(new ToolStripButton("Terminal", null, (_, _) => ToggleTerminal())
        {
            ToolTipText = "Show or hide the per-document terminal", DisplayStyle = ToolStripItemDisplayStyle.Text,
        });
    }

    /// <summary>After a render: restore the pending heading or scroll position, then run any pending search.</summary>
    private async Task ApplyFindHighlightsAsync()
    {
        // A pending heading anchor takes priority over a pending scroll fraction.
        CoreWebView2 core = _webView.CoreWebView2;
        RefreshAuthorship();
        string? anchor = _pendingAnchor;
        if (anchor is not null)
        {
            _pendingAnchor = null;
            // JsonSerializer.Serialize turns the anchor into a quoted, escaped string literal that
            // is safe to splice into the script.
            await core.ExecuteScriptAsync(
                "window.mdScrollToHeading && window.mdScrollToHeading(" + JsonSerializer.Serialize(anchor) + ")");
        }
        else if (_pendingScroll > 0)
        {
            // Formatting with the invariant culture keeps a dot decimal separator, for example 0.5
            // rather than 0,5, so the script stays valid in every locale.
            await core.ExecuteScriptAsync(
                string.Create(CultureInfo.InvariantCulture,
                              $"window.mdScrollTo && window.mdScrollTo({_pendingScroll})"));
        }
        // This clears the scroll in every branch, so a scroll left over beside an anchor is
        // discarded rather than applied to a later render.
        _pendingScroll = 0;
        if (_pendingFind is (var q, var o))
        {
            // The pending find is cleared before StartFind runs, so each queued request runs at
            // most once.
            _pendingFind = null;
            StartFind(q, o);
        }
    }

    private async Task ScrollAsync(double fraction)
    {
        // A scroll request made before the view is ready is dropped, not queued.
        if (!_ready)
        {
            return;
        }
        await _webView.CoreWebView2.ExecuteScriptAsync(
            string.Create(CultureInfo.InvariantCulture,
                          $"window.mdScrollTo && window.mdScrollTo({fraction});"));
    }
}
