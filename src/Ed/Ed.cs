/*
 * An editor control built from Eto widgets: a RichTextArea for the text, a read-only TextArea
 * minimap, and a status label. The string doc holds the document. Every change goes through Edit,
 * which compares the new text with doc to find the single change, refuses changes to read-only
 * lines, and shifts the numbers of read-only lines below the change. Show then writes doc to the
 * surface, and Redraw repaints breakpoints, the stopped line, diagnostics and search highlights by
 * selecting ranges and colouring them. The busy flag keeps these writes by the code from reaching
 * Edit again through TextChanged. The Task-returning methods finish their work before returning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;

namespace Ed.Eto
{
	public enum BuiltInTheme { Light, Dark, HighContrast, LightCustom }

	/// <summary>
	/// The order matters: Redraw uses this value as an index into severityColors, and Ed.Lsp maps
	/// LSP severities 1 to 4 onto it by subtracting one.
	/// </summary>
	public enum DiagnosticSeverity { Error, Warning, Info, Hint }

	public class BreakpointsChangedEventArgs : EventArgs
	{
		public IEnumerable<(int line, bool isEnabled)> Breakpoints { get; set; }
	}

	public class ContentChangedEventArgs : EventArgs
	{
		/// <summary>
		/// Edit always sends a single change. Its lines and columns are 1-based positions in the
		/// old text, rangeLength is the number of characters it replaced, and text is what it put
		/// in.
		/// </summary>
		public IList<(int startLine, int startCol, int endLine, int endCol, int rangeLength, string text)> Changes { get; set; }
	}

	/// <summary>
	/// The end position is one past the last selected character. With no selection both positions
	/// are the caret's. X and Y are the mouse location in the text surface.
	/// </summary>
	public class ContextMenuEventArgs : EventArgs
	{
		public int StartLine { get; set; }
		public int StartCharacter { get; set; }
		public int EndLine { get; set; }
		public int EndCharacter { get; set; }
		public float X { get; set; }
		public float Y { get; set; }
	}

	/// <summary>
	/// A code editor: the document in a rich text surface, with a minimap beside it and a status label
	/// under it. Lines and columns are 1-based; the document's lines end with "\n".
	/// </summary>
	public partial class Ed : Panel
	{
		/// <summary>
		/// The fore colour is also the base colour Redraw repaints the whole text with.
		/// </summary>
		static readonly Dictionary<BuiltInTheme, (Color fore, Color back)> themes = new Dictionary<BuiltInTheme, (Color, Color)>
		{
			[BuiltInTheme.Light] = (Colors.Black, Colors.White),
			[BuiltInTheme.Dark] = (Colors.LightGrey, Color.FromRgb(0x1E1E1E)),
			[BuiltInTheme.HighContrast] = (Colors.White, Colors.Black),
			[BuiltInTheme.LightCustom] = (Colors.Black, Colors.Ivory),
		};
		/// <summary>
		/// Indexed by DiagnosticSeverity: errors red, warnings orange, infos blue, hints green.
		/// </summary>
		static readonly Color[] severityColors = { Colors.Red, Colors.Orange, Colors.Blue, Colors.Green };

		readonly RichTextArea surface = new RichTextArea();
		readonly TextArea minimap = new TextArea { ReadOnly = true, Width = 100 };
		readonly Label status = new Label();
		readonly Action<string> log;
		readonly List<string> logLines = new List<string>();
		readonly bool contextMenuEnabled;
		readonly SortedDictionary<int, bool> breakpoints = new SortedDictionary<int, bool>();
		readonly List<(string message, DiagnosticSeverity severity, int startLine, int startCol, int endLine, int endCol)> diagnostics
			= new List<(string, DiagnosticSeverity, int, int, int, int)>();
		/// <summary>
		/// Offsets of the last search's matches, start included and end excluded.
		/// </summary>
		readonly List<(int start, int end)> highlights = new List<(int, int)>();
		/// <summary>
		/// 1-based numbers of lines that Edit refuses to change. Edit shifts them when lines are
		/// added or removed above them.
		/// </summary>
		List<int> readOnlyLines = new List<int>();
		/// <summary>
		/// doc always uses "\n" line ends and never holds the whitespace glyphs that the surface
		/// may show.
		/// </summary>
		string doc = "", fontFamily;
		/// <summary>
		/// stoppedLine 0 means no stopped line, since Redraw's Mark skips lines below 1.
		/// completionAt is the offset where the open completion menu was requested.
		/// </summary>
		int fontSize = 14, stoppedLine, completionAt;
		/// <summary>
		/// busy is set while the code writes text, selection or formatting to the surface, so
		/// TextChanged ignores those writes.
		/// </summary>
		bool busy, initialized, minimapEnabled, whitespaceVisible, completionVisible;
		BuiltInTheme theme;
		Font font, boldFont;
		Func<string, int, char, Task<List<string>>> provideCompletions;
		char[] completionTriggers = new char[0];
		Func<string, int, Task<(int activeSignature, int activeParameter,
			IList<(int startOffset, string label, string documentation, IList<(string label, string documentation)> parameters)> signatures)>>
			provideSignatureHelp;

		public event EventHandler EditorInitializing;
		public event EventHandler EditorInitialized;
		public event EventHandler<BreakpointsChangedEventArgs> BreakpointsChanged;
		public event EventHandler<ContentChangedEventArgs> ContentChanged;
		public new event EventHandler<ContextMenuEventArgs> ContextMenu;

		public Ed(string languageId, string text, bool insertSpaces, int tabSize, bool whitespaceVisible, string fileName,
			Action<string> log, bool readOnly, bool minimapEnabled, bool contextMenuEnabled, string fontFamily, bool wordWrap)
		{
			(LanguageId, FileName, InsertSpaces, TabSize, this.log, this.contextMenuEnabled) = (languageId, fileName, insertSpaces, tabSize, log, contextMenuEnabled);
			Content = new TableLayout { Rows = { new TableRow(new TableCell(surface, true), minimap) { ScaleHeight = true }, status } };
			surface.Wrap = wordWrap;
			// The glyphs are turned back into spaces and tabs before comparing. The caret is
			// passed so that Edit places the change just before it.
			surface.TextChanged += (s, e) =>
			{
				if (!busy)
					Edit(WhitespaceVisible ? surface.Text.Replace('·', ' ').Replace('→', '\t') : surface.Text, surface.CaretIndex, true);
			};
			// The selection end is inclusive, so End + 1 is the position after the selection. With
			// no selection, End is Start - 1, and both positions become the caret's.
			surface.MouseDown += (s, e) =>
			{
				if (!this.contextMenuEnabled || e.Buttons != MouseButtons.Alternate)
					return;
				var selection = surface.Selection;
				var (startLine, startCol) = Pos(selection.Start);
				var (endLine, endCol) = Pos(selection.End + 1);
				ContextMenu?.Invoke(this, new ContextMenuEventArgs
				{
					StartLine = startLine, StartCharacter = startCol, EndLine = endLine, EndCharacter = endCol,
					X = e.Location.X, Y = e.Location.Y
				});
			};
			(ReadOnly, MinimapEnabled, FontFamily, WhitespaceVisible) = (readOnly, minimapEnabled, fontFamily, whitespaceVisible);
			// Setting FontFamily on the line before runs ApplyFont, so a font exists and the
			// theme's Redraw paints. SetTextAsync then loads the text through Edit.
			Theme = BuiltInTheme.Light;
			SetTextAsync(text);
		}

		public string LanguageId { get; set; }
		public string FileName { get; set; }
		public bool InsertSpaces { get; set; }
		public int TabSize { get; set; }
		public bool ReadOnly { get => surface.ReadOnly; set => surface.ReadOnly = value; }
		public bool MinimapEnabled { get => minimapEnabled; set => minimap.Visible = minimapEnabled = value; }
		public string FontFamily { get => fontFamily; set { fontFamily = value; ApplyFont(); } }
		public int FontSize { get => fontSize; set { fontSize = value; ApplyFont(); } }
		public bool WhitespaceVisible { get => whitespaceVisible; set { whitespaceVisible = value; Show(surface.CaretIndex); } }

		public BuiltInTheme Theme
		{
			get => theme;
			set
			{
				theme = value;
				surface.BackgroundColor = minimap.BackgroundColor = themes[value].back;
				surface.TextColor = minimap.TextColor = themes[value].fore;
				Redraw();
			}
		}

		/// <summary>
		/// An empty family falls back to "monospace". The bold variant is used for breakpoint,
		/// stopped-line and search marks, and the minimap uses the same family at size 2.
		/// </summary>
		void ApplyFont()
		{
			var family = string.IsNullOrEmpty(fontFamily) ? "monospace" : fontFamily;
			surface.Font = font = new Font(family, fontSize);
			boldFont = new Font(family, fontSize, FontStyle.Bold);
			minimap.Font = new Font(family, 2);
			Redraw();
		}

		/// <summary>
		/// The initialized flag makes the two events and the log line happen only once, even if
		/// loading completes again.
		/// </summary>
		protected override void OnLoadComplete(EventArgs e)
		{
			base.OnLoadComplete(e);
			if (initialized)
				return;
			initialized = true;
			EditorInitializing?.Invoke(this, EventArgs.Empty);
			Log("editor initialized");
			EditorInitialized?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Kept in logLines for ShowDevTools as well as passed to the caller's callback.
		/// </summary>
		void Log(string message)
		{
			logLines.Add(message);
			log?.Invoke(message);
		}

		public void ShowDevTools()
		{
			new Form
			{
				Title = "Dev Tools",
				ClientSize = new Size(600, 400),
				Content = new TextArea { ReadOnly = true, Text = string.Join("\n", logLines) }
			}.Show();
		}

		public Task<IEnumerable<string>> GetLanguageIdsAsync() => Task.FromResult<IEnumerable<string>>(new[] { "plaintext", "csharp", "python" });

		// The one pair of helpers between an offset in the document and a 1-based line and column.
		// A position outside the document is clamped to it.
		int Off(int line, int col)
		{
			// The line is clamped to the existing lines and the column to the line's length plus
			// one. In "ab\ncd", (2, 2) gives 3 + 1 = 4, the 'd', and (9, 9) gives 5, the end.
			var lines = doc.Split('\n');
			line = Math.Max(1, Math.Min(line, lines.Length));
			return lines.Take(line - 1).Sum(l => l.Length + 1) + Math.Max(0, Math.Min(col - 1, lines[line - 1].Length));
		}

		(int line, int col) Pos(int offset)
		{
			var before = doc.Substring(0, Math.Max(0, Math.Min(offset, doc.Length)));
			return (before.Count(c => c == '\n') + 1, before.Length - before.LastIndexOf('\n'));
		}

		/// <summary>
		/// "\r\n" is replaced first, so it becomes a single "\n", and a lone '\r' is replaced after
		/// that. Null counts as "".
		/// </summary>
		static string Normalize(string text) => (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n');

		/// <summary>
		/// Makes <paramref name="text"/> the document, as one change found from the common prefix and
		/// suffix with the old text; a caret after the change (-1 when unknown) bounds the suffix.
		/// A change that touches a read-only line is undone.
		/// </summary>
		bool Edit(string text, int caret = -1, bool typed = false)
		{
			text = Normalize(text);
			// Both scans stop at max minus the other's length, so prefix and suffix never overlap
			// within the shorter text.
			int max = Math.Min(doc.Length, text.Length), prefix = 0, suffix = 0;
			void Prefix() { while (prefix < max - suffix && doc[prefix] == text[prefix]) prefix++; }
			// With no caret the common prefix is taken first, which places the change as early as
			// possible. With a caret the suffix goes first and may not reach in front of the
			// caret. For example, doc "aa", text "aaa", caret 2: the suffix stops at 1 and the
			// prefix at 1, so "a" is inserted at 1, ending at the caret. Without a caret it would
			// be inserted at 2.
			if (caret < 0)
				Prefix();
			while (suffix < max - prefix && suffix < text.Length - Math.Max(caret, 0)
				&& doc[doc.Length - 1 - suffix] == text[text.Length - 1 - suffix])
				suffix++;
			Prefix();
			var (startLine, startCol) = Pos(prefix);
			var (endLine, endCol) = Pos(doc.Length - suffix);
			var inserted = text.Substring(prefix, text.Length - suffix - prefix);
			var rangeLength = doc.Length - suffix - prefix;
			// A single typed tab becomes spaces up to the next tab stop. With TabSize 4 at column
			// 6, 4 - 5 % 4 = 3 spaces reach column 9. A TabSize below 1 counts as 1.
			if (typed && inserted == "\t" && InsertSpaces)
			{
				var tabSize = Math.Max(1, TabSize);
				inserted = new string(' ', tabSize - (startCol - 1) % tabSize);
				text = text.Remove(prefix, 1).Insert(prefix, inserted);
				caret = prefix + inserted.Length;
			}
			// FirstOrDefault gives 0 when no line matches, and lines start at 1. Showing the
			// unchanged doc puts the refused text back on the surface.
			var readOnlyLine = readOnlyLines.FirstOrDefault(l => l >= startLine && l <= endLine);
			if (readOnlyLine > 0)
			{
				Log($"edit refused: line {readOnlyLine} is read-only");
				Show(prefix);
				return false;
			}
			var added = inserted.Count(c => c == '\n') - (endLine - startLine);
			readOnlyLines = readOnlyLines.Select(l => l > endLine ? l + added : l).ToList();
			doc = text;
			Show(caret < 0 ? prefix + inserted.Length : caret);
			// The surface has been resynced, but nothing changed, so no event is raised and
			// nothing is sent to the server.
			if (rangeLength == 0 && inserted.Length == 0)
				return true;
			ContentChanged?.Invoke(this, new ContentChangedEventArgs { Changes = new[] { (startLine, startCol, endLine, endCol, rangeLength, inserted) } });
			DocumentChanged();
			// Only a single typed character can start completion or signature help, and a tab
			// expanded to spaces does not. The offset passed is just after that character.
			if (typed && inserted.Length == 1)
				Typed(inserted[0], prefix + 1);
			return true;
		}

		void Show(int caret)
		{
			busy = true;
			// Each glyph replaces exactly one character, so offsets in doc are also offsets in the
			// surface, which Paint and the selection code rely on.
			var shown = WhitespaceVisible ? doc.Replace(' ', '·').Replace('\t', '→') : doc;
			// Skipped when the surface already shows this text, as after ordinary typing, so the
			// surface text is not replaced without need.
			if (surface.Text != shown)
				surface.Text = shown;
			minimap.Text = doc;
			busy = false;
			surface.CaretIndex = caret;
			Redraw();
		}

		/// <summary>Draws every mark anew, keeping the caret and selection.</summary>
		void Redraw()
		{
			// Before ApplyFont has run there is no font, and nothing is painted.
			if (font == null)
				return;
			busy = true;
			var selection = surface.Selection;
			var lineCount = doc.Count(c => c == '\n') + 1;
			// Marks on lines outside the document are skipped, for example a stale diagnostic or
			// stoppedLine 0. Off clamps an end column of int.MaxValue to the end of the line.
			void Mark(int startLine, int startCol, int endLine, int endCol, Color color, Font bold = null)
			{
				if (Math.Min(startLine, endLine) < 1 || Math.Max(startLine, endLine) > lineCount)
					return;
				var (from, to) = (Off(startLine, startCol), Off(endLine, endCol));
				Paint(Math.Min(from, to), Math.Max(from, to), color, bold);
			}
			// Resetting the whole text to plain theme colour removes old marks. Later paints cover
			// earlier ones, so search highlights show over diagnostics, and diagnostics over
			// breakpoints.
			Paint(0, doc.Length, themes[theme].fore, font);
			for (int i = 0; WhitespaceVisible && i < doc.Length; i++)
				if (doc[i] == ' ' || doc[i] == '\t')
					Paint(i, i + 1, Colors.Silver);
			foreach (var bp in breakpoints)
				Mark(bp.Key, 1, bp.Key, int.MaxValue, bp.Value ? Colors.DarkRed : Colors.Gray, boldFont);
			Mark(stoppedLine, 1, stoppedLine, int.MaxValue, Colors.DarkOrange, boldFont);
			foreach (var d in diagnostics.Concat(serverDiagnostics))
				Mark(d.startLine, d.startCol, d.endLine, d.endCol, severityColors[(int)d.severity]);
			foreach (var (start, end) in highlights)
				Paint(start, end, Colors.Magenta, boldFont);
			// Paint moves the selection, so the user's selection is put back.
			surface.Selection = selection;
			surface.ToolTip = string.Join("\n", diagnostics.Concat(serverDiagnostics).Select(d => $"{d.startLine}:{d.startCol} {d.severity}: {d.message}"));
			busy = false;
		}

		void Paint(int from, int to, Color color, Font font = null)
		{
			// The end is clamped to the document, and an empty range is skipped. The selection's
			// end is inclusive, hence the -1.
			if (from >= Math.Min(to, doc.Length))
				return;
			surface.Selection = new Range<int>(from, Math.Min(to, doc.Length) - 1);
			surface.SelectionForeground = color;
			if (font != null)
				surface.SelectionFont = font;
		}

		public Task SetTextAsync(string text, string readOnlyStringTag = null)
		{
			// Lines that start with the tag become read-only and lose the tag: with tag "#ro",
			// "#roint x;" shows as a read-only "int x;". The read-only list is emptied first so
			// that Edit does not refuse the new text.
			var lines = Normalize(text).Split('\n');
			var tagged = string.IsNullOrEmpty(readOnlyStringTag) ? new List<int>()
				: Enumerable.Range(1, lines.Length).Where(i => lines[i - 1].StartsWith(readOnlyStringTag)).ToList();
			readOnlyLines = new List<int>();
			Edit(string.Join("\n", lines.Select((l, i) => tagged.Contains(i + 1) ? l.Substring(readOnlyStringTag.Length) : l)));
			readOnlyLines = tagged;
			return Task.CompletedTask;
		}

		/// <summary>
		/// The reverse of SetTextAsync: each read-only line gets the tag back in front.
		/// </summary>
		public Task<string> GetTextAsync(string readOnlyStringTag = null) => Task.FromResult(string.IsNullOrEmpty(readOnlyStringTag) ? doc
			: string.Join("\n", doc.Split('\n').Select((l, i) => readOnlyLines.Contains(i + 1) ? readOnlyStringTag + l : l)));

		public Task<string> GetSelectedTextAsync()
		{
			var selection = surface.Selection;
			// The selection's end is inclusive. With no selection, End is Start - 1, so the length
			// is 0.
			return Task.FromResult(doc.Substring(selection.Start, selection.End - selection.Start + 1));
		}

		public Task InsertTextAtCursorPositionAsync(string text) => InsertAt(surface.CaretIndex, text);

		public Task InsertTextAsync(string text, int lineNumber, int column) => InsertAt(Off(lineNumber, column), text);

		/// <summary>
		/// The caret after the inserted text is passed to Edit, so the change is placed at the
		/// offset and not earlier in a run of equal text.
		/// </summary>
		Task InsertAt(int offset, string text)
		{
			text = Normalize(text);
			Edit(doc.Insert(offset, text), offset + text.Length);
			return Task.CompletedTask;
		}

		public Task SetAndRevealCursorPositionAsync(int lineNumber, int column)
		{
			surface.CaretIndex = Off(lineNumber, column);
			return Task.CompletedTask;
		}

		public Task<(int lineNumber, int column)> GetCurrentPositionAsync() => Task.FromResult(Pos(surface.CaretIndex));

		public Task<(bool insertSpaces, int tabSize)> SetIndentationSettingsBasedOnContentAsync()
		{
			// Tab-indented lines are compared with space-indented lines, and spaces win a tie. Tab
			// size becomes the greatest common divisor of the space indents, capped at 8: indents
			// 4, 8 and 12 give 4. With no indented lines both settings stay as they were.
			int Gcd(int a, int b) => b == 0 ? a : Gcd(b, a % b);
			var lines = doc.Split('\n');
			int tabs = lines.Count(l => l.StartsWith("\t")), spaces = 0, gcd = 0;
			foreach (var l in lines.Where(l => l.StartsWith(" ")))
			{
				spaces++;
				gcd = Gcd(gcd, l.Length - l.TrimStart(' ').Length);
			}
			// With only tab-indented lines InsertSpaces becomes false, and TabSize is left
			// unchanged.
			if (tabs + spaces > 0)
				InsertSpaces = tabs <= spaces;
			if (tabs + spaces > 0 && InsertSpaces)
				TabSize = Math.Min(gcd, 8);
			return Task.FromResult((InsertSpaces, TabSize));
		}

		public Task<List<(string[] matches, int startLine, int startCol, int endLine, int endCol)>> FindMatchesAsync(
			string searchString, bool isRegex, bool highlightMatches, bool cursorFollowsMatch)
		{
			var found = new List<(string[], int, int, int, int)>();
			highlights.Clear();
			try
			{
				// Plain text is escaped, so it matches literally. An invalid pattern throws
				// ArgumentException, which gives an empty result with the highlights cleared. An
				// empty search string finds nothing.
				foreach (Match m in string.IsNullOrEmpty(searchString) ? Enumerable.Empty<Match>()
					: new Regex(isRegex ? searchString : Regex.Escape(searchString)).Matches(doc).Cast<Match>())
				{
					var (startLine, startCol) = Pos(m.Index);
					var (endLine, endCol) = Pos(m.Index + m.Length);
					found.Add((m.Groups.Cast<Group>().Select(g => g.Value).ToArray(), startLine, startCol, endLine, endCol));
					if (highlightMatches)
						highlights.Add((m.Index, m.Index + m.Length));
				}
			}
			catch (ArgumentException)
			{
			}
			// The caret moves to the start of the first match. Each match lists its group values,
			// group 0 first, and its end position is just after the last character.
			if (cursorFollowsMatch && found.Count > 0)
				surface.CaretIndex = Off(found[0].Item2, found[0].Item3);
			Redraw();
			return Task.FromResult(found);
		}

		public Task AddDiagnosticsAsync(IEnumerable<(string message, DiagnosticSeverity severity, int startLine, int startCol, int endLine, int endCol)> diagnostics)
		{
			// Adds to the diagnostics already shown. Only ClearDiagnosticsAsync removes them, and
			// it clears the server's as well.
			this.diagnostics.AddRange(diagnostics);
			Redraw();
			return Task.CompletedTask;
		}

		public Task ClearDiagnosticsAsync()
		{
			diagnostics.Clear();
			serverDiagnostics.Clear();
			Redraw();
			return Task.CompletedTask;
		}

		/// <summary>
		/// Toggling removes any breakpoint on the line, a disabled one included, and otherwise adds
		/// an enabled one.
		/// </summary>
		public Task ToggleBreakpointAsync(int line) => SetBreakpoint(line, breakpoints.ContainsKey(line) ? (bool?)null : true);
		public Task SetBreakpointAsync(int line) => SetBreakpoint(line, true);
		public Task SetDisabledBreakpointAsync(int line) => SetBreakpoint(line, false);
		public Task ClearBreakpointAsync(int line) => SetBreakpoint(line, null);

		/// <summary>Gives the line an enabled or a disabled breakpoint, or none (null).</summary>
		Task SetBreakpoint(int line, bool? enabled)
		{
			// Comparing as bool? treats "no breakpoint" as null, so a call that would change
			// nothing raises no event and does not redraw.
			var had = breakpoints.TryGetValue(line, out var was) ? was : (bool?)null;
			if (had == enabled)
				return Task.CompletedTask;
			if (enabled.HasValue)
				breakpoints[line] = enabled.Value;
			else
				breakpoints.Remove(line);
			// The event carries the full list in line order, not just the line that changed.
			BreakpointsChanged?.Invoke(this, new BreakpointsChangedEventArgs { Breakpoints = Breakpoints() });
			Redraw();
			return Task.CompletedTask;
		}

		List<(int line, bool isEnabled)> Breakpoints() => breakpoints.Select(bp => (bp.Key, bp.Value)).ToList();

		public Task<IEnumerable<(int line, bool isEnabled)>> GetBreakpointsAsync() => Task.FromResult<IEnumerable<(int, bool)>>(Breakpoints());

		public Task<IEnumerable<int>> GetBreakpointLineNumbersAsync() => Task.FromResult<IEnumerable<int>>(breakpoints.Keys.ToList());

		public Task BreakOnLineAsync(int line) => BreakOnLineWithExceptionAsync(line, null, null);

		public Task BreakOnLineWithExceptionAsync(int line, string message, string description)
		{
			stoppedLine = line;
			// A null message clears the status label. Otherwise it shows the exception text and
			// description.
			status.Text = message == null ? "" : $"Exception: {message}\n{description}";
			surface.CaretIndex = Off(line, 1);
			Redraw();
			return Task.CompletedTask;
		}

		public Task CancelBreakOnLineAsync()
		{
			// 0 is below every line, so Redraw draws no stopped-line mark.
			stoppedLine = 0;
			status.Text = "";
			Redraw();
			return Task.CompletedTask;
		}

		public Task RegisterProvideCompletionsAsync(Func<string, int, char, Task<List<string>>> provideCompletions, char[] triggerCharacters)
		{
			(this.provideCompletions, completionTriggers) = (provideCompletions, triggerCharacters);
			return Task.CompletedTask;
		}

		/// <summary>
		/// Registers the function with '.' as the only trigger character.
		/// </summary>
		public Task RegisterGetCompletionsAsync(Func<string, int, char, Task<List<string>>> getCompletions) => RegisterProvideCompletionsAsync(getCompletions, new[] { '.' });

		public Task RegisterProvideSignatureHelpAsync(Func<string, int, Task<(int activeSignature, int activeParameter,
			IList<(int startOffset, string label, string documentation, IList<(string label, string documentation)> parameters)> signatures)>> provideSignatureHelp)
		{
			this.provideSignatureHelp = provideSignatureHelp;
			return Task.CompletedTask;
		}

		public Task<bool> GetCodeCompletionWindowIsVisibleAsync() => Task.FromResult(completionVisible);

		/// <summary>After one character typed at offset - 1: completion after a trigger, signature help after '(', ',' or ')'.</summary>
		async void Typed(char c, int offset)
		{
			// This is async void, so nothing awaits it. Any failure from a provider is caught and
			// logged here.
			try
			{
				if (provideCompletions != null && completionTriggers.Contains(c))
					ShowCompletions(await provideCompletions(doc, offset, c), offset);
				if (provideSignatureHelp == null || !"(,)".Contains(c))
					return;
				// ')' closes the call, and the default tuple's null list empties the status label.
				var (active, parameter, signatures) = c == ')' ? default : await provideSignatureHelp(doc, offset);
				// The active index is clamped to the last signature. A null or empty list gives a
				// default with a null label, which clears the label.
				var signature = signatures?.Count > 0 ? signatures[Math.Min(active, signatures.Count - 1)] : default;
				// The active parameter's label is added only when it exists. Active parameter 1 of
				// two shows the second one.
				status.Text = signature.label == null ? "" : signature.label
					+ (parameter < signature.parameters.Count ? "   " + signature.parameters[parameter].label : "") + "\n" + signature.documentation;
			}
			catch (Exception e)
			{
				Log(e.ToString());
			}
		}

		void ShowCompletions(List<string> items, int offset)
		{
			if (items == null || items.Count == 0)
				return;
			var menu = new global::Eto.Forms.ContextMenu();
			foreach (var item in items)
			{
				var menuItem = new ButtonMenuItem { Text = item };
				menuItem.Click += (s, e) =>
				{
					var start = completionAt;
					// The word before completionAt (letters, digits, underscore) is replaced by
					// the chosen item. In "foo.ba" with completionAt 6, start walks back to 4 and
					// "ba" is replaced. Right after a '.', nothing is replaced.
					while (start > 0 && (char.IsLetterOrDigit(doc[start - 1]) || doc[start - 1] == '_'))
						start--;
					Edit(doc.Remove(start, completionAt - start).Insert(start, item), start + item.Length);
				};
				menu.Items.Add(menuItem);
			}
			// completionVisible stays true until the menu closes, which is what
			// GetCodeCompletionWindowIsVisibleAsync reports.
			menu.Closed += (s, e) => completionVisible = false;
			(completionAt, completionVisible) = (offset, true);
			var (line, col) = Pos(offset);
			menu.Show(surface, new PointF(col * fontSize * 0.6f, line * fontSize * 1.5f));
		}
	}
}
