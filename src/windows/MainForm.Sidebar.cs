/*
 * Runs the reader's sidebar, which has three tabs: a heading outline, a file tree of the current
 * folder, and a folder-wide text search. It also builds the status bar. Sizes are set from stored
 * logical widths, and show and hide are animated with the splitter; a slide can widen the window
 * leftwards and later give that width back. The folder scan and the search run on pool threads,
 * each with its own CancellationTokenSource, and only the run whose source is still current may
 * touch the UI. The `_treeStale` flag lets `EnsureSidebarContent` put off rebuilding the tree
 * until the files tab is actually showing.
 */
using System.Text.Json;

namespace MarkdownReader;

internal sealed partial class MainForm
{
	/// <summary>
	/// Every measurement below is written in logical (96-dpi) pixels and scaled here, when the form
	/// knows its own monitor's dpi — so the whole window keeps one physical size wherever it's dragged.
	/// </summary>
	protected override void OnDpiChanged(DpiChangedEventArgs e)
	{
		base.OnDpiChanged(e);
		// The status bar is rescaled here too, so both regions follow the new monitor's dpi
		// together.
		UpdateSidebarMetrics();
		UpdateStatusBarMetrics();
	}

	/// <summary>
	/// Applies the stored width, visibility and tab once, then sets `_sidebarLaidOut` and refreshes
	/// the toolbar.
	/// </summary>
	private void LayoutSidebar()
	{
		UpdateSidebarMetrics();

		try
		{
			_outer.Panel1MinSize = LogicalToDeviceUnits(140);
			_outer.Panel2MinSize = LogicalToDeviceUnits(240);

			// The widest splitter position that still leaves Panel2 its minimum. Math.Max stops it
			// dropping below Panel1MinSize, because Math.Clamp throws when min exceeds max. At 96
			// dpi, with a 600-px split container and a 4-px splitter, this gives 600-240-4 = 356,
			// so a stored width of 400 is cut to 356.
			int maxW = Math.Max(_outer.Panel1MinSize, _outer.Width - _outer.Panel2MinSize - _outer.SplitterWidth);
			int dist = LogicalToDeviceUnits(AppSettings.SidebarWidth);
			_outer.SplitterDistance = Math.Clamp(dist, _outer.Panel1MinSize, maxW);
		}
		catch (InvalidOperationException) { }
		catch (ArgumentException) { }

		// The splitter setter can throw on a container that is still too small; such failures are
		// swallowed and the previous distance stays.
		_outer.Panel1Collapsed = !AppSettings.SidebarVisible;

		// The stored tab is clamped to 0..2. With remember false, the setting is not written back
		// and the search box is not focused.
		SelectSidebarTab(Math.Clamp(AppSettings.SidebarTab, 0, 2), remember: false);

		_sidebarLaidOut = true;
		UpdateToolbar();
	}

	// --------------------------------------------------------- show / hide

	private void ToggleSidebar()
	{
		// Any running slide is brought to its end before Panel1Collapsed is read, so the toggle is
		// decided on the state that slide leaves.
		_sidebarAnimation.Finish();

		bool show = _outer.Panel1Collapsed;
		AppSettings.SidebarVisible = show;

		if (show)
			SlideSidebarIn();
		else
			SlideSidebarOut();

		UpdateToolbar();
	}

	/// <summary>
	/// Slides the sidebar in, widening the window to the left over the monitor instead of the
	/// document when there is room; otherwise it parts the document.
	/// </summary>
	private void SlideSidebarIn()
	{
		int target = _outer.Panel1MinSize;
		int start = Math.Max(target, LogicalToDeviceUnits(AppSettings.SidebarWidth));
		Rectangle bounds = Bounds;

		// The window may only grow left while in Normal state, and only when
		// AnimationMath.CanGrowLeft accepts the window's left edge, the working area's left edge
		// and the target width.
		bool popOut = WindowState == FormWindowState.Normal && AnimationMath.CanGrowLeft(
			bounds.Left,
			Screen.FromControl(this).WorkingArea.Left,
			start);

		_sidebarAnimating = true;
		// The minimum is zeroed for the slide, because SetSidebarWidth clamps to Panel1MinSize and
		// would otherwise jump straight to 140 logical px.
		_outer.Panel1MinSize = 0;
		SetSidebarWidth(0);
		_outer.Panel1Collapsed = false;

		// On each frame in pop-out mode, the window's left edge moves left by the sidebar's width
		// and the window grows by the same amount, so the document keeps its place on screen. With
		// left 500, width 800 and a frame width of 120, the bounds become left 380, width 920.
		_sidebarAnimation.Run(0, start, width =>
		{
			if (popOut)
				Bounds = new Rectangle(bounds.Left - width, bounds.Top, bounds.Width + width, bounds.Height);

			SetSidebarWidth(width);
		}, () =>
		{
			// The real minimum is restored, and the grown amount is recorded for SlideSidebarOut
			// to take back. Tree loading waits until this point.
			_outer.Panel1MinSize = target;
			_sidebarPopOut = popOut ? start : 0;
			_sidebarAnimating = false;
			EnsureSidebarContent();
		});
	}

	private void SlideSidebarOut()
	{
		int minimum = _outer.Panel1MinSize;
		int from = _outer.SplitterDistance;
		// Only a Normal window gives the grown width back; a maximized one keeps its bounds.
		int grown = WindowState == FormWindowState.Normal ? _sidebarPopOut : 0;
		Rectangle bounds = Bounds;
		_sidebarPopOut = 0;

		_sidebarAnimating = true;
		_outer.Panel1MinSize = 0;

		_sidebarAnimation.Run(from, 0, width =>
		{
			SetSidebarWidth(width);

			if (grown > 0)
			{
				// The left edge moves right by AnimationMath.ShrinkOffset for this frame, and the
				// width shrinks by the same shift, so the right edge stays put.
				int shift = AnimationMath.ShrinkOffset(from, width, grown);
				Bounds = new Rectangle(bounds.Left + shift, bounds.Top, bounds.Width - shift, bounds.Height);
			}
		}, () =>
		{
			// The panel collapses only after the slide reaches 0. The minimum and the stored width
			// are then put back for the next layout.
			_outer.Panel1Collapsed = true;
			_outer.Panel1MinSize = minimum;
			SetSidebarWidth(LogicalToDeviceUnits(AppSettings.SidebarWidth));
			_sidebarAnimating = false;
		});
	}

	/// <summary>
	/// SplitterDistance is only honoured while the panel is visible and when it fits, so the width
	/// is always fed in with both bounds clamped first.
	/// </summary>
	private void SetSidebarWidth(int width)
	{
		try
		{
			// The same bounds as LayoutSidebar. During a slide Panel1MinSize is 0, so widths down
			// to 0 pass.
			int max = Math.Max(_outer.Panel1MinSize, _outer.Width - _outer.Panel2MinSize - _outer.SplitterWidth);
			_outer.SplitterDistance = Math.Clamp(width, _outer.Panel1MinSize, max);
		}
		catch (InvalidOperationException) { }
		catch (ArgumentException) { }
	}

	// ----------------------------------------------------------------- panes

	private void ShowSidebar(int tab)
	{
		// Toggling only when collapsed means an already open sidebar is never hidden by a request
		// to show a tab.
		if (_outer.Panel1Collapsed)
			ToggleSidebar();

		SelectSidebarTab(tab, remember: true);
	}

	private void SelectSidebarTab(int tab, bool remember = true)
	{
		_sidebarTab = tab;

		// Exactly one button is checked and one page shown. `_tabButtons` must have at least as
		// many entries as `_tabPages`.
		for (int i = 0; i < _tabPages.Length; i++)
		{
			_tabButtons[i].Checked = i == tab;
			_tabPages[i].Visible = i == tab;
		}

		if (remember)
		{
			AppSettings.SidebarTab = tab;
			// Tab 2 holds the search box, which gets focus only on a user-driven switch.
			if (tab == 2)
				_searchBox.Focus();
		}

		EnsureSidebarContent();
	}

	private void EnsureSidebarContent()
	{
		// The tree is rebuilt lazily: only when marked stale, with the sidebar open, on tab 1.
		if (_treeStale && !_outer.Panel1Collapsed && _sidebarTab == 1)
			RefreshFileTree();
	}

	// ----------------------------------------------------------------- theme

	private void ApplySidebarColors(bool dark)
	{
		Color back = dark ? Color.FromArgb(22, 27, 34) : Color.FromArgb(246, 248, 250);
		Color fore = dark ? Color.FromArgb(230, 237, 243) : Color.FromArgb(31, 35, 40);

		// Kept in fields because the owner-drawn outline and search lists read them on every
		// paint.
		_sidebarDim = dark ? Color.FromArgb(139, 148, 158) : Color.FromArgb(101, 109, 118);
		_sidebarAccent = dark ? Color.FromArgb(88, 166, 255) : Color.FromArgb(9, 105, 218);

		Control[] colored = [_sidebar, _outlineList, _filesPage, _fileTree, _searchPage, _searchResults];

		foreach (Control c in colored)
		{
			c.BackColor = back;
			c.ForeColor = fore;
		}

		_folderLabel.BackColor = _searchStatus.BackColor = back;
		_folderLabel.ForeColor = _searchStatus.ForeColor = _sidebarDim;
		_fileTree.LineColor = _sidebarDim;

		_searchBox.BackColor = dark ? Color.FromArgb(13, 17, 23) : SystemColors.Window;
		_searchBox.ForeColor = fore;

		// Both lists draw their own items, so they are repainted to pick up the new colors.
		_outlineList.Invalidate();
		_searchResults.Invalidate();
	}

	private void DisposeSidebar()
	{
		_sidebarAnimation.Dispose();
		_folderWatcher?.Dispose();
		// Running scans and searches are cancelled so their results are dropped rather than
		// applied.
		_scanCts?.Cancel();
		_searchCts?.Cancel();
		_searchTimer.Dispose();
		_folderTimer.Dispose();
	}

	private void UpdateOutline(List<OutlineItem> items)
	{
		// An outline equal item by item leaves the list, its scroll position and the cached editor
		// lines untouched.
		if (items.SequenceEqual(_outline))
			return;

		_outline = items;
		// Drops the cached heading-to-line map so OutlineSourceLines recomputes it for the new
		// headings.
		_outlineLines = null;
		// The shallowest level gets no extra indent. With levels 2 and 3, a level-3 item is
		// indented one step.
		_outlineMinLevel = items.Count > 0 ? items.Min(i => i.Level) : 1;

		// The scroll position survives the rebuild when it still lies within the new item count.
		int topIndex = _outlineList.TopIndex;
		_outlineList.BeginUpdate();
		_outlineList.Items.Clear();
		_outlineList.Items.AddRange(items.Cast<object>().ToArray());
		if (topIndex < items.Count)
			_outlineList.TopIndex = topIndex;
		_outlineList.EndUpdate();
	}

	private void SetActiveHeading(string? id)
	{
		if (id == _activeHeading)
			return;

		_activeHeading = id;
		_outlineList.Invalidate();

		int index = _outline.FindIndex(o => o.Id == id);
		if (index < 0)
			return;

		// Keep the active heading on screen, but don't fight the user's own scrolling
		// while the outline is being read.
		int visibleRows = Math.Max(1, _outlineList.ClientSize.Height / Math.Max(1, _outlineList.ItemHeight));
		// The list scrolls only when the heading is off screen, and then puts it about a third of
		// the way down. With 300 px of client height and 20-px rows, 15 rows are visible; index 40
		// then gives TopIndex 35.
		if (index < _outlineList.TopIndex || index >= _outlineList.TopIndex + visibleRows)
			_outlineList.TopIndex = Math.Max(0, index - visibleRows / 3);
	}

	private void DrawOutlineItem(object? sender, DrawItemEventArgs e)
	{
		if (e.Index < 0 || e.Index >= _outline.Count)
			return;

		OutlineItem item = _outline[e.Index];

		// The selection highlight shows only while the list has focus; otherwise the background is
		// plain.
		using (SolidBrush back = new(e.State.HasFlag(DrawItemState.Selected) && _outlineList.Focused
			? SystemColors.Highlight
			: _outlineList.BackColor))
			e.Graphics.FillRectangle(back, e.Bounds);

		if (item.Id == _activeHeading)
		{
			using SolidBrush accent = new(_sidebarAccent);
			// A 3-logical-px accent bar, inset 2 px top and bottom, marks the active heading.
			e.Graphics.FillRectangle(accent, e.Bounds.X, e.Bounds.Y + 2, LogicalToDeviceUnits(3), e.Bounds.Height - 4);
		}

		// The indent is 10 logical px plus MaxFolderDepth logical px for each level below the
		// shallowest.
		int indent = LogicalToDeviceUnits(10 + MaxFolderDepth * (item.Level - _outlineMinLevel));
		Rectangle rect = new(e.Bounds.X + indent, e.Bounds.Y, Math.Max(0, e.Bounds.Width - indent - LogicalToDeviceUnits(6)), e.Bounds.Height);

		Color fore = e.State.HasFlag(DrawItemState.Selected) && _outlineList.Focused
			? SystemColors.HighlightText
			: item.Id == _activeHeading ? _sidebarAccent : _outlineList.ForeColor;

		TextRenderer.DrawText(e.Graphics, item.Text, _outlineList.Font, rect, fore,
			TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
	}

	private async void GoToHeading(int index)
	{
		if (index < 0 || index >= _outline.Count)
			return;

		OutlineItem item = _outline[index];

		if (_mode == ViewMode.Edit)
		{
			// In edit mode the heading's mapped editor line is used; -1 means no heading matched,
			// so nothing moves.
			int line = OutlineSourceLines[index];
			if (line < 0)
				return;

			_editor.GoToLine(line);
			_editor.Focus();
			HighlightEditorHeading();
			return;
		}

		SetActiveHeading(item.Id);

		// Until `_ready` is set, the preview only updates the highlight and does not scroll.
		if (!_ready)
			return;

		try
		{
			// JsonSerializer.Serialize turns the id into a quoted, escaped JavaScript string. The
			// script first checks that mdScrollToHeading exists.
			await _webView.CoreWebView2.ExecuteScriptAsync("window.mdScrollToHeading && window.mdScrollToHeading(" + JsonSerializer.Serialize(item.Id) + ")");
		}
		catch (InvalidOperationException) { }
	}

    /// <summary>What two headings have to agree on before they are treated as the same.</summary>
	private static string HeadingKey(string text) => new(LinkTarget.Replace(text, "]").Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

	/// <summary>Where each outline entry starts in the editor, matched by heading text and occurrence.</summary>
	private int[] OutlineSourceLines => _outlineLines ??= SourceLinesOfOutline();

	private int[] SourceLinesOfOutline()
	{
		var source = MarkdownEditingBase.SourceHeadings(_editor.Text);
		// Maps each heading key to its editor lines in source order, so repeated headings keep
		// their order.
		var byText = source.GroupBy(h => HeadingKey(h.text)).ToDictionary(g => g.Key, g => g.Select(h => h.line).ToList());

		var seenByText = new Dictionary<string, int>();
		var lines = new int[_outline.Count];

		for (int i = 0; i < _outline.Count; i++)
		{
			string key = HeadingKey(_outline[i].Text);
			int ordinal = seenByText.GetValueOrDefault(key);
			seenByText[key] = ordinal + 1;

			lines[i] = byText.TryGetValue(key, out var occurrences) && ordinal < occurrences.Count
				? occurrences[ordinal]
				// Without a textual match, position is only trusted while both lists have the same
				// length; -1 is skipped by the callers.
				: source.Count == _outline.Count ? source[i].line : -1;
		}

		return lines;
	}

	private void HighlightEditorHeading()
	{
		if (_mode != ViewMode.Edit || _outline.Count == 0)
			return;

		// The heading near the top of the view: the last one positioned at or before
		// two rows below the first visible line.
		int topDisplayLine = _editor.FirstVisibleLine + 2;
		// Mapped lines past the editor's last line, such as a stale map, are skipped.
		int last = _editor.Lines.Count;

		int[] sourceLines = OutlineSourceLines;
		string? id = null;

		for (int i = 0; i < sourceLines.Length; i++)
		{
			if (sourceLines[i] < 0 || sourceLines[i] >= last)
				continue;

			// Folded or wrapped lines make document lines and display rows differ,
			// so display rows are compared.
			int display = _editor.Lines[sourceLines[i]].DisplayIndex;

			// The outline runs in document order, so the first heading below the threshold ends
			// the scan. If no heading lies above it, id stays null and nothing is marked.
			if (display > topDisplayLine)
				break;

			id = _outline[i].Id;
		}

		SetActiveHeading(id);
	}

	private static bool IsInside(string path, string folder)
	{
		// A trailing separator is appended so that a folder does not match a sibling sharing its
		// prefix, for example "docs" against "docs2\a.md". The path itself is compared as given,
		// ignoring case.
		string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)) + Path.DirectorySeparatorChar;
		return path.StartsWith(root, StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>Called on navigation: moves the tree to the new document's folder, expanding down to it.</summary>
	private void UpdateSidebarFolder()
	{
		if (_path is not null)
		{
			string? dir = Path.GetDirectoryName(_path);
			// The tree root changes only when the new document lies outside the current folder, so
			// browsing within it keeps the root.
			if (dir is not null && (_folder is null || !IsInside(_path, _folder)))
				SetFolder(dir);
		}

		SelectCurrentFileNode();
	}

	private void ShowFolderInSidebar(string folder)
	{
		SetFolder(Path.GetFullPath(folder));
		ShowSidebar(1);
	}

	private void OpenFolder()
	{
		using FolderBrowserDialog dialog = new()
		{
			Description = "Open Folder",
			UseDescriptionForTitle = true,
			SelectedPath = _folder ?? BaseDir
		};

		if (dialog.ShowDialog(this) == DialogResult.OK)
			ShowFolderInSidebar(dialog.SelectedPath);
	}

	private void SetFolder(string folder)
	{
		// Setting the same folder again causes no rescan, new watcher or repeated search.
		if (_folder is not null && AppSettings.SamePath(_folder, folder))
			return;

		_folder = folder;
		// A drive root has no file name, so the full path becomes the label.
		_folderLabel.Text = Path.GetFileName(Path.TrimEndingDirectorySeparator(folder)) is { Length: > 0 } name ? name : folder;
		_expandedDirs.Clear();
		_fileTree.Nodes.Clear();
		_treeStale = true;

		WatchFolder();
		EnsureSidebarContent();

		// A search already typed is rerun against the new root.
		if (_searchBox.Text.Trim().Length > 0)
			RunSidebarSearch();
	}

	private void WatchFolder()
	{
		_folderWatcher?.Dispose();
		_folderWatcher = null;

		// No watcher is created before the window handle exists.
		if (_folder is null || !IsHandleCreated)
			return;

		try
		{
			// Only file and directory names, deliberately: changes to contents don't alter
			// the file list.
			FileSystemWatcher watcher = new(_folder)
			{
				IncludeSubdirectories = true,
				NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName
			};
			watcher.Created += OnFolderEntryChanged;
			watcher.Deleted += OnFolderEntryChanged;
			watcher.Renamed += OnFolderEntryChanged;
			watcher.EnableRaisingEvents = true;
			_folderWatcher = watcher;
		}
		catch (Exception) { }
	}

	private void OnFolderEntryChanged(object? sender, FileSystemEventArgs e)
	{
		// Runs on a watcher thread. Only Markdown names matter, including the old name of a
		// rename, so renaming a file away from Markdown still triggers a refresh.
		bool relevant = MarkdownFile(e.Name);

		if (!relevant && e is RenamedEventArgs renamed)
			relevant = MarkdownFile(renamed.OldName);

		if (!relevant)
			return;

		PostToUi(() =>
		{
			// Changes tend to arrive in bursts; restarting the timer turns them into one refresh.
			_folderTimer.Stop();
			_folderTimer.Start();
		});
	}

	private static IEnumerable<string> MarkdownFiles(string root, CancellationToken ct)
	{
		// Hidden, system and reparse-point entries are skipped, and so are entries that cannot be
		// read.
		EnumerationOptions options = new()
		{
			IgnoreInaccessible = true,
			AttributesToSkip = FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint
		};

		Stack<(string Dir, int Depth)> pending = new();
		pending.Push((root, 0));
		int dirs = 0;

		// The walk is depth-first on an explicit stack and stops after 5000 directories. Below
		// MaxFolderDepth it lists no further subdirectories.
		while (pending.Count > 0 && dirs < 5000)
		{
			ct.ThrowIfCancellationRequested();

			(string dir, int depth) = pending.Pop();
			dirs++;

			string[] files;
			string[] subdirs;

			try
			{
				files = Directory.GetFiles(dir, "*", options);
				subdirs = depth < MaxFolderDepth ? Directory.GetDirectories(dir, "*", options) : Array.Empty<string>();
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
			{
				// A directory that cannot be read is skipped; the walk goes on with the rest.
				continue;
			}

			Array.Sort(files, StringComparer.CurrentCultureIgnoreCase);
			Array.Sort(subdirs, StringComparer.CurrentCultureIgnoreCase);

			// The files in a folder come before any of its subfolders, each in culture order
			// ignoring case.
			foreach (string file in files)
				if (IsMarkdownFile(file))
					yield return file;

			// Pushed in reverse so the first folder alphabetically is walked first.
			for (int i = subdirs.Length - 1; i >= 0; i--)
			{
				string name = Path.GetFileName(subdirs[i]);
				// Dot-folders and node_modules are never entered.
				if (!name.StartsWith('.') && !name.Equals("node_modules", StringComparison.OrdinalIgnoreCase))
					pending.Push((subdirs[i], depth + 1));
			}
		}
	}

	private async void RefreshFileTree()
	{
		// The stale flag is cleared first, so EnsureSidebarContent does not start a second scan
		// while this one runs.
		_treeStale = false;
		_scanCts?.Cancel();

		if (_folder is not { } root)
			return;

		CancellationTokenSource cts = _scanCts = new();

		List<string> files;

		try
		{
			files = await Task.Run(() => MarkdownFiles(root, cts.Token).ToList(), cts.Token);
		}
		catch (OperationCanceledException)
		{
			return;
		}

		// Only the newest scan may rebuild the tree; a superseded or post-dispose result is
		// discarded.
		if (!ReferenceEquals(cts, _scanCts) || IsDisposed)
			return;

		_fileTree.BeginUpdate();
		_fileTree.Nodes.Clear();

		// Relative folder path to its node collection; "" is the root and is keyed ignoring case.
		var folders = new Dictionary<string, TreeNodeCollection>(StringComparer.OrdinalIgnoreCase)
		{
			[""] = _fileTree.Nodes
		};

		foreach (string file in files)
		{
			string relative = Path.GetRelativePath(root, file);
			string directory = Path.GetDirectoryName(relative) ?? "";

			// Creates missing ancestors recursively, so "a\b" adds "a" before "b" and each folder
			// node is made only once.
			TreeNodeCollection NodesFor(string dir)
			{
				if (folders.TryGetValue(dir, out TreeNodeCollection? existing))
					return existing;

				TreeNodeCollection parent = NodesFor(Path.GetDirectoryName(dir) ?? "");
				TreeNode node = parent.Add(Path.GetFileName(dir));
				node.Tag = new FileNode(Path.Combine(root, dir), false);
				return folders[dir] = node.Nodes;
			}

			NodesFor(directory).Add(new TreeNode(Path.GetFileName(file)) { Tag = new FileNode(file, true) });
		}

		_fileTree.Sort();

		// Folders recorded in `_expandedDirs` are reopened after the rebuild.
		foreach (TreeNode node in AllNodes(_fileTree.Nodes))
			if (node.Tag is FileNode { IsFile: false } dir && _expandedDirs.Contains(dir.Path))
				node.Expand();

		SelectCurrentFileNode();
		_fileTree.EndUpdate();
	}

	private static IEnumerable<TreeNode> AllNodes(TreeNodeCollection nodes)
	{
		foreach (TreeNode node in nodes)
		{
			// Pre-order: each node comes before its descendants.
			yield return node;

			foreach (TreeNode child in AllNodes(node.Nodes))
				yield return child;
		}
	}

	private void SelectCurrentFileNode()
	{
		if (_path is null)
			return;

		if (AllNodes(_fileTree.Nodes).FirstOrDefault(n => n.Tag is FileNode { IsFile: true } f && AppSettings.SamePath(f.Path, _path)) is { } node)
			_fileTree.SelectedNode = node;
	}

	private void OpenFromSidebar(string path)
	{
		// A file that has vanished marks the tree stale and rescans it if visible, instead of
		// navigating.
		if (!File.Exists(path))
		{
			_treeStale = true;
			EnsureSidebarContent();
			return;
		}

		NavigateTo(path);
	}

	private async void RunSidebarSearch()
	{
		// Stopping the timer keeps a pending debounce from starting the same search again.
		_searchTimer.Stop();
		_searchCts?.Cancel();

		string query = _searchBox.Text.Trim();
		_searchResults.Items.Clear();

		if (_folder is not { } root || query.Length == 0)
		{
			// The hint appears only when there is text but no folder; otherwise the status is
			// cleared.
			_searchStatus.Text = _folder is null && query.Length > 0 ? "Open a document or folder to search." : "";
			return;
		}

		CancellationTokenSource cts = _searchCts = new();
		_searchStatus.Text = "Searching…";

		List<SearchHit> hits;

		try
		{
			hits = await Task.Run(() => SearchFolder(root, query, cts.Token), cts.Token);
		}
		catch (OperationCanceledException)
		{
			return;
		}

		if (!ReferenceEquals(cts, _searchCts) || IsDisposed)
			return;

		// Recorded only once results are shown, so OpenSearchHit finds with the query that
		// produced them.
		_searchQuery = query;
		_searchResults.BeginUpdate();
		_searchResults.Items.AddRange([.. hits.Cast<object>()]);
		_searchResults.EndUpdate();

		// Reaching MaxSearchHits means the search stopped early, so the count is reported as a
		// limit.
		_searchStatus.Text = hits.Count >= MaxSearchHits
			? $"First {MaxSearchHits:N0} matches"
			: hits.Count switch
			{
				0 => "No matches",
				1 => "1 match",
				_ => $"{hits.Count:N0} matches"
			};
	}

	private static List<SearchHit> SearchFolder(string root, string query, CancellationToken ct)
	{
		var hits = new List<SearchHit>();

		// At most 5000 files are scanned, and files over 10,000,000 bytes are skipped.
		foreach (string file in MarkdownFiles(root, ct).Take(5000))
		{
			ct.ThrowIfCancellationRequested();

			try
			{
				if (new FileInfo(file).Length > 10_000_000)
					continue;

				int line = 0;

				foreach (string text in File.ReadLines(file))
				{
					// Only the first match on a line counts, so a line gives at most one hit.
					// Lines are numbered from 0.
					int at = text.IndexOf(query, StringComparison.OrdinalIgnoreCase);

					if (at >= 0)
					{
						hits.Add(new SearchHit(file, line, Snippet(text, at)));

						if (hits.Count >= MaxSearchHits)
							return hits;
					}

					line++;
				}
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
		}

		return hits;
	}

	private static string Snippet(string line, int at)
	{
		string snippet = line.Replace('\t', ' ');

		// A line longer than 120 characters shows a 120-character window starting 40 characters
		// before the match. With length 300 and match at 200, the start is 160, and both ends get
		// "…"; with the match at 10, the start is 0 and no leading ellipsis is added.
		if (snippet.Length <= 120)
			return snippet.Trim();

		int start = Math.Clamp(at - 40, 0, snippet.Length - 120);
		return (start > 0 ? "…" : "") + snippet.Substring(start, 120).Trim() + (start + 120 < snippet.Length ? "…" : "");
	}

	private void DrawSearchHit(object? sender, DrawItemEventArgs e)
	{
		if (e.Index < 0 || e.Index >= _searchResults.Items.Count || _searchResults.Items[e.Index] is not SearchHit hit)
			return;

		bool selected = e.State.HasFlag(DrawItemState.Selected);

		using (SolidBrush back = new(selected ? SystemColors.Highlight : _searchResults.BackColor))
			e.Graphics.FillRectangle(back, e.Bounds);

		Font font = _searchResults.Font;
		int pad = LogicalToDeviceUnits(6);
		int row = font.Height;
		Color where = selected ? SystemColors.HighlightText : _sidebarDim;
		Color snippet = selected ? SystemColors.HighlightText : _searchResults.ForeColor;
		TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis;

		// The location is the path relative to the folder, with a 1-based line number.
		string location = (_folder is not null ? Path.GetRelativePath(_folder, hit.Path) : Path.GetFileName(hit.Path))
			+ ":" + (hit.Line + 1).ToString(System.Globalization.CultureInfo.CurrentCulture);

		int width = Math.Max(0, e.Bounds.Width - 2 * pad);
		// Each hit is two rows of font height: the location in the dim color, then the snippet.
		TextRenderer.DrawText(e.Graphics, location, font, new Rectangle(e.Bounds.X + pad, e.Bounds.Y + pad / 2, width, row), where, flags);
		TextRenderer.DrawText(e.Graphics, hit.Snippet, font, new Rectangle(e.Bounds.X + pad, e.Bounds.Y + pad / 2 + row, width, row), snippet, flags);
	}

	private void OpenSearchHit(int index)
	{
		if (index < 0 || index >= _searchResults.Items.Count || _searchResults.Items[index] is not SearchHit hit)
			return;

		// A hit in the open document starts a find directly, with no navigation.
		if (_path is not null && AppSettings.SamePath(_path, hit.Path))
		{
			StartFind(_searchQuery, hit.Line);
			return;
		}

		if (!File.Exists(hit.Path) || !NavigateTo(hit.Path))
			return;

		// The editor can search at once; in preview the find is stored in `_pendingFind`.
		if (_mode == ViewMode.Edit)
			StartFind(_searchQuery, hit.Line);
		else
			_pendingFind = (_searchQuery, hit.Line);
	}

	private void BuildStatusBar()
	{
		// Dividers are collected in `_statusDividers` so that UpdateStatusBarMetrics can reach
		// them.
		StatusDivider Divider()
		{
			StatusDivider divider = new();
			_statusDividers.Add(divider);
			return divider;
		}

		ToolStripButton Button(string text, string tip, Action onClick)
		{
			ToolStripButton button = new(text)
			{
				ToolTipText = tip,
				// Text, not the image+text default: let the label say what the glyph is.
				DisplayStyle = ToolStripItemDisplayStyle.Text,
				AutoToolTip = false
			};

			button.Click += (_, _) => onClick();
			return button;
		}

		_statusBar.Renderer = _statusRenderer;

		_trialButton = Button("", "Your Markdown Pro trial — click for license options", () => LicenseForm.ShowShared(this));
		// The trial button starts hidden.
		_trialButton.Visible = false;

		ToolStripButton zoomOutButton = Button("−", "Zoom out (Ctrl+-)", () => AdjustZoom(-0.1));
		_zoomButton = Button("100%", "Reset zoom to 100% (Ctrl+0)", () => SetZoom(1.0));
		ToolStripButton zoomInButton = Button("+", "Zoom in (Ctrl++)", () => AdjustZoom(0.1));

		// Items are laid out left to right in this order; the zoom buttons step by 0.1.
		_statusBar.Items.AddRange([_linkStatus, _trialButton, _statsLabel, Divider(), zoomOutButton, _zoomButton, zoomInButton]);
		UpdateStatusBarMetrics();
		_statusBar.Visible = AppSettings.ShowStatusBar;
	}
}
