/*
 * Switches the window between read, edit and split views, carrying the scroll position across as a
 * fraction of the document. It widens a narrow window for split mode and remembers the old width
 * so it can be restored. It also applies a pending heading, scroll or find once content is ready,
 * saves state before closing, and builds a branded PDF print step.
 */
using System;
using System.Globalization;
using System.Text.Json;
using System.Threading.Tasks;

namespace MarkdownReader;

internal sealed partial class MainWindow
{
	private sealed record FileRow(string Path, bool IsFile, int Depth);

	/// <summary>
	/// The returned step takes a destination path. The page's branded markup is cleared even if
	/// printing fails, and the intermediate PDF is always deleted.
	/// </summary>
	private Func<string, Task> BrandedPrintStep(string logo, PdfBrand brand)
	{
		return async temp =>
		{
			var printed = TempFile(".pdf");
			try
			{
				await RunScriptAsync("window.mdPrepareBrandedPrint && window.mdPrepareBrandedPrint(" + BrandJson(logo) + ")");
				try
				{
					await PrintToPdfAsync(printed, BrandedPdf.MarginTop, BrandedPdf.MarginBottom, BrandedPdf.MarginSide);
				}
				finally
				{
					await RunScriptAsync("window.mdClearBrandedPrint && window.mdClearBrandedPrint()");
				}
				// Stamping runs off the UI thread, reading the printed PDF and writing the branded
				// copy to the step's target.
				await Task.Run(() => BrandedPdf.Stamp(printed, temp, brand));
			}
			finally
			{
				DeleteQuietly(printed);
			}
		};
	}

	private async Task ApplyPendingPositionAsync()
	{
		if (_pendingAnchor is { } anchor)
		{
			// Cleared before the await so a second call cannot scroll to the same heading again. A
			// heading anchor wins over a scroll offset, which is used only when the heading isn't found.
			_pendingAnchor = null;
			if (await ScriptStringAsync("window.mdScrollToHeading && window.mdScrollToHeading(" + JsonSerializer.Serialize(anchor) + ") ? 'ok' : 'no'") == "ok")
				_pendingScroll = 0;
		}
		if (_pendingScroll > 0)
		{
			await RunScriptAsync(string.Create(CultureInfo.InvariantCulture, $"window.mdScrollTo && window.mdScrollTo({_pendingScroll})"));
		}
		// Reset whether or not it was used, so an offset never carries over to a later load.
		_pendingScroll = 0;
		if (_pendingFind is { } find)
		{
			_pendingFind = null;
			StartFind(find.Query, find.Index);
		}
	}

	/// <summary>
	/// Only the first call prompts to save and records file and window state. Once confirmed, later
	/// calls just close. Returns false if the save prompt is cancelled.
	/// </summary>
	private async Task<bool> RequestCloseAsync()
	{
		if (_closed)
		{
			return true;
		}
		if (!_closeConfirmed)
		{
			if (!await ConfirmSaveChangesAsync())
			{
				return false;
			}
			_closeConfirmed = true;
			RememberFileState();
			_app.WindowClosing();
			if (!Window.IsMaximized() && !Window.IsFullscreen())
			{
				Window.GetDefaultSize(out var width, out var height);
				// The width from before split mode enlarged the window is saved, not the enlarged
				// one.
				AppSettings.WindowWidth = _preSplitWidth ?? width;
				AppSettings.WindowHeight = height;
			}
		}
		Window.Close();
		return true;
	}

	private async void SetViewMode(ViewMode mode, bool force = false)
	{
		var previous = _mode;
		// If the mode is the same, or an edit mode is refused for a bundled document or a failed
		// Pro check, only the toolbar is refreshed.
		if (!force && (previous == mode || (mode != ViewMode.Read && (IsBundled || !await RequireProAsync()))))
		{
			UpdateToolbar();
			return;
		}

		// Forced switches start at the top (0).
		double fraction;
		if (force)
		{
			fraction = 0;
		}
		else if (previous == ViewMode.Read)
		{
			fraction = await PreviewScrollFractionAsync();
		}
		else
		{
			fraction = _editor.ScrollFraction;
		}

		_mode = mode;
		if (mode != ViewMode.Read && !force)
		{
			AppSettings.LastEditMode = (int)mode;
		}
		if (_findBar.GetRevealChild())
		{
			await HideFindBarAsync();
		}

		if (mode == ViewMode.Split && !Window.IsMaximized() && !Window.IsFullscreen())
		{
			Window.GetDefaultSize(out var width, out var height);
			var sidebarWidth = SidebarShown ? _outer.GetPosition() : 0;
			// For example, a 900 width with a 250 sidebar is below 1250, so the window grows to
			// 1370. The ??= keeps the first pre-split width across repeated split entries.
			if (width < 1000 + sidebarWidth)
			{
				_preSplitWidth ??= width;
				Window.SetDefaultSize(1120 + sidebarWidth, height);
			}
		}
		else if (mode != ViewMode.Split && _preSplitWidth is { } restoreWidth)
		{
			Window.GetDefaultSize(out _, out var height);
			if (!Window.IsMaximized() && !Window.IsFullscreen())
			{
				Window.SetDefaultSize(restoreWidth, height);
			}
			_preSplitWidth = null;
		}

		_editor.Scroller.SetVisible(mode != ViewMode.Read);
		_webView.SetVisible(mode != ViewMode.Edit);
		if (!force)
		{
			FadeIn(_split);
		}
		_editor.Centered = mode == ViewMode.Edit;
		if (mode == ViewMode.Split)
		{
			GLib.Functions.IdleAdd(GLib.Constants.PRIORITY_DEFAULT_IDLE, PlaceSplitDivider);
		}
		UpdateToolbar();
		RefreshAuthorship();
		ShowLinkStatus(null);
		// A table edited before leaving the editor is tidied now.
		_edit.SelectionChanged();
		if (mode == ViewMode.Read)
		{
			_webView.GrabFocus();
		}
		else
		{
			_editor.View.GrabFocus();
		}

		if (force)
		{
			return;
		}
		if (previous == ViewMode.Read)
		{
			_editor.ScrollToFraction(fraction);
			HighlightEditorHeading();
		}
		else if (previous == ViewMode.Edit)
		{
			// The preview was hidden in edit mode, so a short delay comes before scrolling it.
			await Task.Delay(50);
			await PreviewScrollToAsync(fraction);
		}
		else
		{
			HighlightEditorHeading();
		}
	}
}
