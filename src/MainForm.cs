/*
 * Builds a test window for the Ed editor control, with one Properties tab of controls that each
 * call into the editor and a menu of commands for breakpoints, read-only state and code
 * completion. Every control starts disabled and is switched on, and seeded from the editor's
 * current settings, when ed1 raises its initialized event. All handlers reach the editor through
 * ed(), which picks ed1 or ed2 by whichEd. A C# completion provider is built once in the
 * constructor and shared by the completion, signature help and assembly commands. Results from the
 * editor are written back into text areas, the window title or message boxes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using CSharpCompletionProvider;
using Eto.Forms;

namespace Ed.Eto.TestUI
{
	public class MainForm : Form
	{
		/// <summary>
		/// Selects the editor that ed() returns: 1 means ed1, any other value means ed2. It starts
		/// at 1 and nothing in this class changes it, so every handler acts on ed1.
		/// </summary>
		private int whichEd = 1;

		private Ed ed1;
		private Ed ed2;

		private TextArea edOutputTextArea;

		private Button normalizeIndentationBtn;
		private Button determineIndentationBtn;
		private CheckBox insertSpacesCheckBox;
		private NumericStepper tabSizeNum;
		private CheckBox showWhitespaceCheckBox;
		private CheckBox enableMinimapCheckBox;

		private TextBox fontFamilyTextBox;
		private Button fontFamilyBtn;
		private NumericStepper fontSizeNum;

		private EnumDropDown<BuiltInTheme> colorThemesDropDown;
		private Button showThemesBtn;

		private DropDown languagesDropDown;

		private NumericStepper moveAndRevealNumStepper;
		private NumericStepper moveAndRevealColumnNumStepper;
		private Button moveAndRevealBtn;

		private TextArea textArea;
		private TextBox roTagTextBox;
		private Button docTextBtn;
		private Button docSetTextBtn;

		private CheckBox highlightMatchesCheckBox;
		private CheckBox cursorFollowsMatchCheckBox;
		private TextBox findTextBox;
		private TextArea matchesTextArea;
		private CheckBox isRegexCheckBox;

		private Button addDiagnosticsBtn;
		private Button clearDiagnosticsBtn;

		private Button CodeComplWindowVisibleBtn;

		private Button contentChangedSubsBtn;
		private Button contentChangedUnsubsBtn;
		private TextArea contentChangedTextArea;

		private Button contextMenuSubsBtn;
		private Button contextMenuUnsubsBtn;
		private TextArea contextMenuTextArea;

		private TextBox fileNameTextBox;
		private Button getFileNameBtn;
		private Button setFileNameBtn;

		private TextBox scriptWorkingDirectoryTextBox;
		private TextBox languageServerPathTextBox;

		private NumericStepper portNumberNumStep;
		private CheckBox startServerManuallyCheckBox;

		private CheckBox logLangSrvCheckBox;

		private Button connectToLangSrvBtn;

		private CompletionProvider CSharpComplProv;
		/// <summary>
		/// Completion callback taken from the C# provider and passed to the editor when completion
		/// is registered. The string, int and char arguments are supplied by the editor.
		/// </summary>
		private Func<string, int, char, Task<List<string>>>
			CSharpGetCompletions;
		/// <summary>
		/// Signature help callback from the same provider. Its result holds the active signature
		/// and parameter indexes and a list of signatures, each with a start offset, label,
		/// documentation and a list of parameter label and documentation pairs.
		/// </summary>
		private Func<string, int, Task<(int activeSignature, int activeParameter,
			IList<(int startOffset, string label, string documentation,
			IList<(string label, string documentation)> parameters)> signatures)>>
			CSharpProvideSignatureHelp;
		private Func<string, int, char, Task<List<string>>>
			PythonGetCompletions;

		/// <summary>
		/// Every button, checkbox and menu handler calls this on each use rather than holding an
		/// editor reference, so the target follows whichEd at the moment the event fires.
		/// </summary>
		private Ed ed() => whichEd == 1 ? ed1 : ed2;

		public MainForm(
			List<Assembly> extraAssemblies = null,
			List<string> extraUsings = null)
		{
			// The reference list is the default assemblies plus any extra ones, turned into file
			// paths through Location. A null extraAssemblies or extraUsings counts as an empty
			// list.
			var allReferencedAssemblies = CompletionProvider.DefaultAssemblies
				.Concat(extraAssemblies ?? new List<Assembly>())
				.Select(r => r.Location).ToList();
			var theUsings = CompletionProvider.DefaultUsings
				.Concat(extraUsings ?? new List<string>()).ToList();
			// The provider is created once here. The add and remove assembly commands further down
			// change this same instance.
			CSharpComplProv = CompletionProvider.Create(theUsings, allReferencedAssemblies);
			CSharpGetCompletions = CSharpComplProv.GetCompletion;
			CSharpProvideSignatureHelp = CSharpComplProv.ProvideSignatureHelp;
			PythonGetCompletions = PythonMockCompletionProvider.Create();

			Title = "TextEditor";
			MinimumSize = new global::Eto.Drawing.Size(1200, 400);

			// Created before ed1 because ed1's log callback appends to this area. Each message is
			// prefixed "ed1: ", so a message "ready" shows as "ed1: ready".
			edOutputTextArea = new TextArea { Height = 200 };

			ed1 = new Ed("csharp", "",
				false, 2,
				false, null,
				s => { edOutputTextArea.Append("ed1: " + s + Environment.NewLine); },
				false,
				true, true, "", false);
			// The counter is captured by the handler below, so it lives as long as the
			// subscription and counts every breakpoint event since startup.
			int bpseventscount = 0;
			ed1.BreakpointsChanged += (s, e) =>
			{
				Title = $"breakpoints events: {++bpseventscount}";
				// Aggregate without a seed throws on an empty sequence. DefaultIfEmpty supplies
				// one empty string when there are no breakpoints, which clears the box. For
				// example, breakpoints (3, true) and (7, false) give "ln:3, e:True" and "ln:7,
				// e:False" on two lines.
				roTagTextBox.Text = e.Breakpoints
				.Select(bp => $"ln:{bp.Item1}, e:{bp.Item2}").DefaultIfEmpty(string.Empty)
				.Aggregate((a, b) => a + "\r\n" + b);
			};

			var panel1 = new Panel();

			normalizeIndentationBtn = new Button
			{
				Text = "Normalize Indentation",
				Enabled = false
			};
			normalizeIndentationBtn.Click += (s, e) =>
			{
				ed().BreakOnLineWithExceptionAsync(5,
					"I take exception to this exception.",
					"Something just doesn't seem right.");
			};

			determineIndentationBtn = new Button
			{
				Text = "Set indentation from content",
				Enabled = false
			};
			// The awaited pair is copied into the checkbox and stepper, so they show the settings
			// the editor worked out from the text.
			determineIndentationBtn.Click += async (s, e) =>
			{
				(bool insertSpaces, int tabSize) = await ed().SetIndentationSettingsBasedOnContentAsync();
				insertSpacesCheckBox.Checked = insertSpaces;
				tabSizeNum.Value = tabSize;
			};

			insertSpacesCheckBox = new CheckBox { Text = "insert spaces", Enabled = false, ThreeState = false };
			insertSpacesCheckBox.CheckedChanged += (s, e) =>
			{
				// Checked is a nullable bool. GetValueOrDefault turns null into false, and with
				// ThreeState off only true or false are expected.
				ed().InsertSpaces = insertSpacesCheckBox.Checked.GetValueOrDefault();
			};

			// Tab size is limited to 0 through 16 with no decimals, so the int cast below loses
			// nothing.
			tabSizeNum = new NumericStepper
			{
				Enabled = false,
				MinValue = 0,
				MaxValue = 16,
				DecimalPlaces = 0
			};
			tabSizeNum.ValueChanged += (s, e) =>
			{
				ed().TabSize = (int)tabSizeNum.Value;
			};

			showWhitespaceCheckBox = new CheckBox { Text = "whitespace is visible", Enabled = false, ThreeState = false };
			showWhitespaceCheckBox.CheckedChanged += (s, e) =>
			{
				ed().WhitespaceVisible = showWhitespaceCheckBox.Checked.GetValueOrDefault();
			};

			enableMinimapCheckBox = new CheckBox { Text = "minimap is enabled", Enabled = false, ThreeState = false };
			enableMinimapCheckBox.CheckedChanged += (s, e) =>
			{
				ed().MinimapEnabled = enableMinimapCheckBox.Checked.GetValueOrDefault();
			};

			fontFamilyTextBox = new TextBox { Enabled = false };
			fontFamilyBtn = new Button
			{
				Text = "Set Font Family",
				Enabled = false
			};
			fontFamilyBtn.Click += (s, e) =>
			{
				ed().FontFamily = fontFamilyTextBox.Text;
			};

			// Font size is limited to 1 through 64 whole points.
			fontSizeNum = new NumericStepper
			{
				Enabled = false,
				MinValue = 1,
				MaxValue = 64,
				DecimalPlaces = 0
			};
			fontSizeNum.ValueChanged += (s, e) =>
			{
				ed().FontSize = (int)fontSizeNum.Value;
			};

			colorThemesDropDown = new EnumDropDown<BuiltInTheme>
			{
				Enabled = false
			};
			// Runs once for each enum value as the list fills. Setting ShouldAdd to false keeps
			// LightCustom out of the list, so it cannot be picked here.
			colorThemesDropDown.AddValue += (s, e) =>
			{
				e.ShouldAdd = e.Value != BuiltInTheme.LightCustom;
			};

			showThemesBtn = new Button
			{
				Text = "show list of themes",
				Enabled = false
			};


			var panel2 = new Panel();

			languagesDropDown = new DropDown
			{
				Enabled = false
			};

			// Line and column for moving the cursor. The same two steppers also give the insert
			// position for "Set text" and, through nsv, the line for the breakpoint commands.
			moveAndRevealNumStepper = new NumericStepper
			{
				Enabled = false
			};
			moveAndRevealColumnNumStepper = new NumericStepper
			{
				Enabled = false
			};
			moveAndRevealBtn = new Button
			{
				Text = "Move cursor and reveal line in center if outside viewport",
				Enabled = false
			};
			moveAndRevealBtn.Click += (s, e) =>
			{
				// The call is not awaited, so Focus runs as soon as the move has started and not
				// after it has finished.
				ed().SetAndRevealCursorPositionAsync(
					(int)moveAndRevealNumStepper.Value,
					(int)moveAndRevealColumnNumStepper.Value);
				ed().Focus();
			};

			textArea = new TextArea
			{
				Enabled = false
			};
			// Sample C# snippet in which lines starting with the tag in roTagTextBox are meant to
			// be read-only when the text is loaded with that tag.
			var textAreaText = "/*:r-o:*/using System.Collections.Generic;\r\n/*:r-o:*/\r\n/*:r-o:*/Func<int, int, int> doSomeCalculation = (x, y) =>" +
				" {\r\n\t// add your code here\r\n  return x + y;\r\n/*:r-o:*/};";
			textArea.Text = textAreaText;
			roTagTextBox = new TextBox
			{
				Enabled = false,
				Text = "/*:r-o:*/",
				ToolTip = "clear this box if there's no read-only tags in the text"
			};
			// Only two exact tag values change the text area: the read-only tag restores the
			// sample snippet, and the file tag puts a directory path into it. Any other value,
			// including an empty one, leaves the text area as it is.
			roTagTextBox.TextChanged += (s, e) =>
			{
				if (roTagTextBox.Text == "/*:r-o:*/")
					textArea.Text = textAreaText;
				if (roTagTextBox.Text == "/*:file:*/")
					textArea.Text = @"\\Mac\Home\Downloads\Test Files\";
			};
			docSetTextBtn = new Button
			{
				Text = "Set text",
				Enabled = false
			};

			// Not stored in a field and not disabled, so it is usable before the editor has
			// initialized. Only "Set text" reads it.
			var cbInsert = new CheckBox { Text = "Insert", Checked = false };
			docSetTextBtn.Click += async (s, e) =>
			{
				// The else clauses pair with the nearest if: the plain SetTextAsync belongs to the
				// Insert check, and the "else if" belongs to the blank-tag test. A blank tag with
				// Insert on and both steppers at 0 inserts at the cursor; with either stepper
				// non-zero it inserts at that line and column; with Insert off it replaces all
				// text. A tag starting with the file tag loads files, and any other tag sets the
				// text with that read-only tag.
				if (string.IsNullOrWhiteSpace(roTagTextBox.Text))
					if (cbInsert.Checked.GetValueOrDefault())
						if (moveAndRevealNumStepper.Value == 0 &&
							moveAndRevealColumnNumStepper.Value == 0)
							ed().InsertTextAtCursorPositionAsync(textArea.Text);
						else
							ed().InsertTextAsync(textArea.Text,
								(int)moveAndRevealNumStepper.Value,
								(int)moveAndRevealColumnNumStepper.Value);
					else
						ed().SetTextAsync(textArea.Text);
				else if (roTagTextBox.Text.StartsWith("/*:file:*/"))
				{
					// Each file replaces the whole document in turn, shown for about one second
					// while the window keeps responding.
					var files = Directory.GetFiles(textArea.Text);
					// Directory.GetFiles reads the text area as a directory path and throws if it
					// does not exist. Each file's text is awaited into the editor before the one
					// second pause, so files appear one after another in listing order.
					foreach (var file in files)
					{
						var ftxt = File.ReadAllText(file);
						await ed().SetTextAsync(ftxt);
						await Task.Delay(1000);
					}
				}
				else
					ed().SetTextAsync(textArea.Text,
						readOnlyStringTag: roTagTextBox.Text);
			};

			docTextBtn = new Button
			{
				Text = "Get document text",
				Enabled = false
			};
			docTextBtn.Click += async (s, e) =>
			{
				// A blank tag reads the whole text; otherwise the tag is passed along, so the
				// read-only markers are taken into account. The selected text is read only after
				// the document text has arrived.
				textArea.Text = string.IsNullOrWhiteSpace(roTagTextBox.Text)
					? await ed().GetTextAsync() : await ed().GetTextAsync(roTagTextBox.Text);
				var st = await ed().GetSelectedTextAsync();
				MessageBox.Show("selected text: " + st);
			};

			addDiagnosticsBtn = new Button
			{
				Text = "Add diagnostics",
				Enabled = false
			};
			addDiagnosticsBtn.Click += (s, e) =>
			{
				// Replaces the document with eight lines, one for each diagnostic row below. The
				// backslash lines give the "unexpected character" diagnostic something to point
				// at.
				ed().SetTextAsync("Error message\r\nA dire Warning\r\nHint\r\nInfo\r\n\\\r\nAn Error spanning\r\n2 lines\r\n\\");

				// A pass-through tuple builder whose only job is to fix the argument order,
				// documented on each line below, so the list entries read in one shape.
				Func<
					string, // message
					DiagnosticSeverity, // severity
					int, int, int, int, // start line, start character, end line, end character
					(string, DiagnosticSeverity, int, int, int, int)> f
					= (m, sv, sl, sc, el, ec) => (m, sv, sl, sc, el, ec);

				// Positions are 1-based as noted on each entry. End character 1000 is far past the
				// end of those short lines.
				var diags = new List<(string, DiagnosticSeverity, int, int, int, int)>()
				{
					f("an \"error\"", // message
						DiagnosticSeverity.Error, // severity
						1, 1, // 1-based start line:start character
						1, 6), // 1-based end line:end character
					f("a warning", // message
						DiagnosticSeverity.Warning, // severity
						2, 8, // 1-based start line:start character
						2, 1000), // 1-based end line:end character
					f("a hint", // message
						DiagnosticSeverity.Hint, // severity
						3, 1, // 1-based start line:start character
						3, 5), // 1-based end line:end character
					f("some information", // message
						DiagnosticSeverity.Info, // severity
						4, 1, // 1-based start line:start character
						3, 5), // 1-based end line:end character
					f("unexpected character '\\'", // message
						DiagnosticSeverity.Error, // severity
						5, 1, // 1-based start line:start character
						5, 2), // 1-based end line:end character
					f("2 line error", // message
						DiagnosticSeverity.Error, // severity
						6, 1, // 1-based start line:start character
						7, 1000) // 1-based end line:end character
				};
				// Not awaited, so it is issued right after SetTextAsync without waiting for the
				// text change to finish.
				ed().AddDiagnosticsAsync(diags);
			};

			clearDiagnosticsBtn = new Button
			{
				Text = "Clear diagnostics",
				Enabled = false
			};
			clearDiagnosticsBtn.Click += (s, e) =>
			{
				ed().ClearDiagnosticsAsync();
			};

			CodeComplWindowVisibleBtn = new Button
			{
				Text = "Compl. Window open",
				Enabled = false
			};
			CodeComplWindowVisibleBtn.Click += async (s, e) =>
			{
				var completionWindowVisible = await ed().GetCodeCompletionWindowIsVisibleAsync();
				MessageBox.Show($"Code Completion Window Visible: {completionWindowVisible}");
			};

			contentChangedTextArea = new TextArea
			{
				Enabled = false
			};
			contentChangedSubsBtn = new Button
			{
				Text = "Content Change subsc.",
				Enabled = false
			};
			// Kept in a local so subscribe and unsubscribe use the same delegate instance; a fresh
			// lambda in the unsubscribe handler would not match and would remove nothing. Each
			// click on subscribe adds the handler once more.
			EventHandler<ContentChangedEventArgs> contentChangedHandler = (s, e) =>
			{
				// Each change is written as its start line and column, end line and column,
				// replaced range length and new text, one change per line.
				contentChangedTextArea.Text = e.Changes
				.Select(c => $"sl:{c.startLine}, sc:{c.startCol}, " +
				$"el:{c.endLine}, ec:{c.endCol}, rl:{c.rangeLength}, " +
				$"text:{c.text}")
				.Aggregate((a, b) => a + Environment.NewLine + b);
			};
			// Subscribes whichever editor ed() returns at click time.
			contentChangedSubsBtn.Click += (s, e) =>
			{
				ed().ContentChanged += contentChangedHandler;
			};
			contentChangedUnsubsBtn = new Button
			{
				Text = "Content Change unsubsc.",
				Enabled = false
			};
			contentChangedUnsubsBtn.Click += (s, e) =>
			{
				ed().ContentChanged -= contentChangedHandler;
			};

			contextMenuTextArea = new TextArea
			{
				Enabled = false
			};
			contextMenuSubsBtn = new Button
			{
				Text = "Context Menu subsc.",
				Enabled = false
			};
			// Kept in a local for the same reason as the content-change handler, so unsubscribing
			// removes this exact delegate.
			EventHandler<ContextMenuEventArgs> contextMenuHandler = (s, e) =>
			{
				// Shows the selection range in which the menu was opened and the x and y of the
				// click.
				contextMenuTextArea.Text = $"sl:{e.StartLine}, sc:{e.StartCharacter}, " +
				$"el:{e.EndLine}, ec:{e.EndCharacter}, x:{e.X}, y:{e.Y}";
			};
			contextMenuSubsBtn.Click += (s, e) =>
			{
				ed().ContextMenu += contextMenuHandler;
			};
			contextMenuUnsubsBtn = new Button
			{
				Text = "Context Menu unsubsc.",
				Enabled = false
			};
			contextMenuUnsubsBtn.Click += (s, e) =>
			{
				ed().ContextMenu -= contextMenuHandler;
			};

			highlightMatchesCheckBox = new CheckBox { Text = "highlight", Checked = true, ThreeState = false, Enabled = false };
			cursorFollowsMatchCheckBox = new CheckBox { Text = "follow", Checked = true, ThreeState = false, Enabled = false };
			findTextBox = new TextBox { Enabled = false };
			// The search runs again on every keystroke, with the highlight and follow boxes'
			// values. The "matches?.Count > 0" check covers both a null result and an empty
			// one before Aggregate runs.
			findTextBox.TextChanged += async (s, e) =>
			{
				// Regex, highlight and follow flags are all read at the moment of the keystroke,
				// so changing a checkbox has no effect until the search text changes again.
				var matches = await ed().FindMatchesAsync(findTextBox.Text,
					isRegexCheckBox.Checked.GetValueOrDefault(),
					highlightMatchesCheckBox.Checked.GetValueOrDefault(),
					cursorFollowsMatchCheckBox.Checked.GetValueOrDefault());
				matchesTextArea.Text = matches?.Count > 0
				? matches.Select(m => (m.Item1.Aggregate((a, b) => a + "," + b),
				$"sl:{m.Item2}, sc:{m.Item3}, el:{m.Item4}, ec:{m.Item5}"))
				.Select(t => "matches:" + t.Item1 + ", " + t.Item2)
				.Aggregate((x, y) => x + Environment.NewLine + y)
				: "< no matches found >";
			};
			// Assigned after the find handler above captures it. The handler only runs once the
			// find box has been enabled, by which point this field is set.
			matchesTextArea = new TextArea
			{
				Enabled = false
			};
			isRegexCheckBox = new CheckBox { Text = "is regex", Enabled = false, Checked = false };

			fileNameTextBox = new TextBox
			{
				Text = "file:///C:/Users/norvovex/src/dotnet-script-scratch/main.csx",
				Enabled = false
			};
			// The starting Text is set in the initializer before this handler is attached, so it
			// does not run while setFileNameBtn is still null.
			fileNameTextBox.TextChanged += (s, e) =>
			{
				setFileNameBtn.Enabled = !string.IsNullOrWhiteSpace(fileNameTextBox.Text);
			};
			getFileNameBtn = new Button
			{
				Text = "get file name",
				Enabled = false
			};
			getFileNameBtn.Click += (s, e) =>
			{
				fileNameTextBox.Text = ed().FileName;
			};
			setFileNameBtn = new Button
			{
				Text = "set file name",
				Enabled = false
			};
			setFileNameBtn.Click += (s, e) =>
			{
				// Checked again here because the button may already be enabled when the box is
				// cleared through other code.
				if (!string.IsNullOrWhiteSpace(fileNameTextBox.Text))
					ed().FileName = fileNameTextBox.Text;
			};

			scriptWorkingDirectoryTextBox = new TextBox
			{
				Text = @"C:\Users\norvovex\src\dotnet-script-scratch\",
				Enabled = false
			};
			languageServerPathTextBox = new TextBox
			{
				Text = @"C:\Users\norvovex\src\omnisharp-roslyn\bin\Debug\OmniSharp.Stdio.Driver\net472\OmniSharp.exe",
				Enabled = false
			};

			// Only the port is passed when connecting; the working directory and server path boxes
			// are shown but not read by the connect handler.
			portNumberNumStep = new NumericStepper
			{
				Value = 3000,
				MaximumDecimalPlaces = 0,
				Enabled = false
			};
			logLangSrvCheckBox = new CheckBox
			{
				Text = "console log lang srv",
				Checked = false,
				ThreeState = false,
				Enabled = false
			};
			startServerManuallyCheckBox = new CheckBox
			{
				Text = "start srv manually and just connect to it",
				Checked = true,
				ThreeState = false,
				Enabled = false
			};
			connectToLangSrvBtn = new Button
			{
				Text = "connect to lang srv",
				Enabled = false
			};
			connectToLangSrvBtn.Click += (s, e) =>
			{
				// The editor's own file name takes priority; the text box value is used only when
				// the editor has none yet.
				if (string.IsNullOrWhiteSpace(ed().FileName))
					ed().FileName = fileNameTextBox.Text;
				// The port is a double in the stepper and is truncated to int. The call is not
				// awaited, so the click returns right away.
				ed().ConnectToLanguageServerAsync((int)portNumberNumStep.Value, ed().LanguageId);
			};
			Splitter mainSplitter;
			TabControl leftSplitterTabControl;
			// Right side of the splitter: ed1 stretches to fill the height and the output area
			// below it keeps its fixed 200-pixel height.
			var rightSplitterTable = new StackLayout
			{
				Padding = 0,
				Items = {
					new StackLayoutItem(ed1, true) {
						VerticalAlignment = VerticalAlignment.Stretch,
						HorizontalAlignment = HorizontalAlignment.Stretch },
					new StackLayoutItem(edOutputTextArea, HorizontalAlignment.Stretch)
				}
			};
			// Takes the default label font's family and size and rebuilds it as bold, used for the
			// section headings.
			var boldFont = new Label().Font;
			boldFont = new global::Eto.Drawing.Font(boldFont.Family,
				boldFont.Size, global::Eto.Drawing.FontStyle.Bold, global::Eto.Drawing.FontDecoration.None);
			// Vertically centred labels so they line up with the steppers and dropdowns in the
			// same row.
			Func<string, Label> labelFactory = t => new Label { Text = t, VerticalAlignment = VerticalAlignment.Center };
			Content = new TableLayout
			{
				Rows =
				{
					(mainSplitter = new Splitter()
					{
						Panel1 = leftSplitterTabControl = new TabControl
						{
							Pages =
							{
								new TabPage { // for properties
									// Controls appear in the order their handlers are defined
									// above: indentation, whitespace, minimap and font, then the
									// shared theme, then document-level text, diagnostics, events,
									// search, file name and language server.
									Text = "Properties",
									Content = new TableLayout {
										Padding = 3,
										Rows = {
											new TableLayout {
												Padding = new global::Eto.Drawing.Padding(0, 0, 0, 1),
												Rows = {
													new Label { Text = "TextEditorOptions", Font = boldFont },
												}
											},
											new TableLayout
											{
												Padding = new global::Eto.Drawing.Padding(5, 1, 0, 1),
											    Rows = {
													new TableRow(
														insertSpacesCheckBox
													)
												}
											},
											new TableLayout
											{
												Padding = new global::Eto.Drawing.Padding(5, 1, 0, 1), Rows = {
												new TableRow( // next row
													labelFactory("Tab size  "), // first cell
													tabSizeNum
												)}
											},
											new TableLayout { Padding = new global::Eto.Drawing.Padding(5, 1, 0, 1), Rows = { new TableRow(normalizeIndentationBtn)}},
											new TableLayout { Padding = new global::Eto.Drawing.Padding(5, 1, 0, 1), Rows = { new TableRow(determineIndentationBtn)}},
											new TableLayout { Padding = new global::Eto.Drawing.Padding(5, 1, 0, 1), Rows = { new TableRow(showWhitespaceCheckBox)}},
											new TableLayout { Padding = new global::Eto.Drawing.Padding(5, 1, 0, 1), Rows = { new TableRow(enableMinimapCheckBox)}},
											new TableLayout {
												Padding = new global::Eto.Drawing.Padding(5, 1, 0, 1), Rows = {
												new TableRow( // next row
													fontFamilyTextBox,
													fontFamilyBtn
												),
												new TableRow( // next row
													labelFactory("Font size  "), // first cell
													fontSizeNum
												)}},
											new TableLayout {
												Padding = new global::Eto.Drawing.Padding(0, 2, 0, 1),
												Rows = {
													new TableRow(
														new Label{ Text = "Applies to all editors", Font = boldFont }
													)}},
											new TableLayout { Padding = new global::Eto.Drawing.Padding(5, 1, 0, 1), Rows = { new TableRow(
												// first row
												labelFactory("Color theme  "), colorThemesDropDown, showThemesBtn)}},
											new TableLayout {
												Padding = new global::Eto.Drawing.Padding(0, 2, 0, 1),
												Rows = {
													new TableRow(
														new Label{ Text = "Applies to the TextDocument", Font = boldFont }
													)}},
											new TableLayout { Padding = new global::Eto.Drawing.Padding(5, 1, 0, 1), Rows = { new TableRow(
												// first row
												labelFactory("Language  "), // first cell
												languagesDropDown // second cell
											)}},
											new TableLayout { Padding = new global::Eto.Drawing.Padding(5, 1, 0, 1), Rows = { new TableRow(
												// first row
												moveAndRevealNumStepper, // first cell
												moveAndRevealColumnNumStepper, // second cell
												moveAndRevealBtn // third cell
											)}},
											new TableLayout { Padding = new global::Eto.Drawing.Padding(5, 1, 0, 1), Rows = { new TableRow(
												new TableCell(textArea, true),
												roTagTextBox,
												docSetTextBtn,
												cbInsert,
												docTextBtn
											)}},
											new TableLayout { Padding = new global::Eto.Drawing.Padding(5, 1, 0, 1), Rows = { new TableRow(
												addDiagnosticsBtn,
												clearDiagnosticsBtn,
												CodeComplWindowVisibleBtn
											)}},
											new TableLayout { Padding = new global::Eto.Drawing.Padding(5, 1, 0, 1), Rows = { new TableRow(
												contentChangedSubsBtn,
												contentChangedUnsubsBtn,
												contentChangedTextArea
											)}},
											new TableLayout { Padding = new global::Eto.Drawing.Padding(5, 1, 0, 1), Rows = { new TableRow(
												contextMenuSubsBtn,
												contextMenuUnsubsBtn,
												contextMenuTextArea
											)}},
											new TableLayout { Padding = new global::Eto.Drawing.Padding(5, 1, 0, 1), Rows = { new TableRow(
												findTextBox,
												new StackLayout { Items = {
													isRegexCheckBox, highlightMatchesCheckBox, cursorFollowsMatchCheckBox }},
												matchesTextArea
											)}},
											new TableLayout { Padding = new global::Eto.Drawing.Padding(5, 1, 0, 1), Rows = { new TableRow(
												new TableCell(fileNameTextBox, true),
												getFileNameBtn,
												setFileNameBtn
											)}},
											new TableLayout { Padding = new global::Eto.Drawing.Padding(5, 1, 0, 1), Rows = { new TableRow(
												// first row
												"script wrk dir",
												new TableCell(scriptWorkingDirectoryTextBox, true)
											  ),
											  new TableRow(
												// first row
												"srv port number (if required)",
												new TableCell(portNumberNumStep, true)
											)}},
											new TableLayout { Padding = new global::Eto.Drawing.Padding(5, 1, 0, 1), Rows = { new TableRow(
												new TableCell(connectToLangSrvBtn, false)
											)}},
											null
										}
									}
								},
								new TabPage {
									Text = "Tests",
									Content = new Label { Text = "Temporary disabled." },
								}
							}
						},
						Panel2 = rightSplitterTable
					})
				}
			};

			// Attached after the layout is built. The initialized handler enables and fills the
			// controls created above.
			ed1.EditorInitializing += Ed1_EditorIsInitializing;
			ed1.EditorInitialized += Ed1_EditorHasBeenInitialized;
			// create menu
			Command showDevTools = new Command { MenuText = "Show Dev Tools", ToolBarText = "Show Dev Tools" };
			showDevTools.Executed += (sender, e) =>
			{
				// Opens developer tools for the editor's embedded view.
				ed().ShowDevTools();
			};
			Command setEditorReadOnlyEqualsTrue = new Command
			{
				MenuText = "Set editor ReadOnly = true"
			};
			setEditorReadOnlyEqualsTrue.Executed += (s, e) =>
			{
				ed().ReadOnly = true;
			};
			Command setEditorReadOnlyEqualsFalse = new Command { MenuText = "Set editor ReadOnly = false" };
			setEditorReadOnlyEqualsFalse.Executed += (s, e) =>
			{
				ed().ReadOnly = false;
			};
			var isEditorReadOnly = new Command { MenuText = "Is editor read only?" };
			isEditorReadOnly.Executed += (s, e) =>
			{
				MessageBox.Show($"ReadOnly = {ed().ReadOnly}");
			};
			var registerPythonCodeCompletionCallback = new Command { MenuText = "Register Python code completion callback" };
			registerPythonCodeCompletionCallback.Executed += (sender, e) =>
			{
				ed().RegisterGetCompletionsAsync(PythonGetCompletions);
			};
			var registerCodeSenseOfCSharp = new Command
			{ MenuText = "Register C# code completion and signature help" };
			registerCodeSenseOfCSharp.Executed += (sender, e) =>
			{
				// The trigger set comes from the provider, so completion pops up on the same
				// characters the provider reacts to.
				var csharpCompletionTriggers = CompletionProvider.CompletionProviderTriggers;
				ed().RegisterProvideCompletionsAsync(
					CSharpGetCompletions, csharpCompletionTriggers);
				ed().RegisterProvideSignatureHelpAsync(CSharpProvideSignatureHelp);
			};

			var addAssemblyDllClassLibrary1 = new Command
			{ MenuText = "Add 'ClassLibrary1.dll' to completion provider" };
			addAssemblyDllClassLibrary1.Executed += (sender, e) =>
			{
				// Adds the assembly and its namespace to the shared provider, so any editor
				// already using the C# callbacks sees the new types.
				CSharpComplProv.AddAssembly(
					@"C:\Users\norvovex\src\ClassLibrary1\bin\Debug\netstandard2.0\ClassLibrary1.dll");
				CSharpComplProv.AddUsing("ClassLibrary1");
			};

			var removeAssemblyDllClassLibrary1 = new Command
			{ MenuText = "Remove 'ClassLibrary1.dll' to completion provider" };
			removeAssemblyDllClassLibrary1.Executed += (sender, e) =>
			{
				// Undoes the add above on the same provider: the assembly and its using are
				// removed together.
				CSharpComplProv.RemoveAssembly(
					@"C:\Users\norvovex\src\ClassLibrary1\bin\Debug\netstandard2.0\ClassLibrary1.dll");
				CSharpComplProv.RemoveUsing("ClassLibrary1");
			};

			var registerCodeSenseOfCSharpLegacy = new Command
			{ MenuText = "Register C# code completion (legacy)" };
			registerCodeSenseOfCSharpLegacy.Executed += (sender, e) =>
			{
				ed().RegisterGetCompletionsAsync(CSharpGetCompletions);
			};

			// Reads the line stepper each time a breakpoint command runs, so all of them act on
			// the line shown at that moment.
			Func<int> nsv = () => (int)moveAndRevealNumStepper.Value;

			var breakOnLine = new Command
			{ MenuText = "Break on line" };
			breakOnLine.Executed += (s, e) =>
			{
				ed().BreakOnLineAsync(nsv());
			};

			var cancelBreakOnLine = new Command
			{ MenuText = "Cancel break on line" };
			cancelBreakOnLine.Executed += (s, e) =>
			{
				ed().CancelBreakOnLineAsync();
			};

			var toggleBreakpoint = new Command
			{ MenuText = "toggle breakpoint on line" };
			toggleBreakpoint.Executed += (s, e) =>
			{
				ed().ToggleBreakpointAsync(nsv());
			};

			var setBreakpoint = new Command
			{ MenuText = "set breakpoint on line" };
			setBreakpoint.Executed += (sender, e) =>
			{
				ed().SetBreakpointAsync(nsv());
			};

			var setDisBreakpoint = new Command
			{ MenuText = "set disabled breakpoint on line" };
			setDisBreakpoint.Executed += (sender, e) =>
			{
				ed().SetDisabledBreakpointAsync(nsv());
			};

			var clearBreakpoint = new Command
			{ MenuText = "clear breakpoint on line" };
			clearBreakpoint.Executed += (sender, e) =>
			{
				ed().ClearBreakpointAsync(nsv());
			};

			Command getBreakpoints = new Command
			{ MenuText = "get breakpoints" };
			// Each breakpoint is shown as its line and enabled flag, one per line. DefaultIfEmpty
			// keeps Aggregate from throwing when there are none.
			getBreakpoints.Executed += async (sender, e) =>
			{
				var bps = await ed().GetBreakpointsAsync();
				roTagTextBox.Text = bps.Select(bp => $"ln:{bp.line}, e:{bp.isEnabled}")
				.DefaultIfEmpty(string.Empty)
				.Aggregate((a, b) => a + "\r\n" + b);
			};

			Command getBreakpointLineNumbers = new Command
			{ MenuText = "get breakpoint line numbers" };
			getBreakpointLineNumbers.Executed += async (sender, e) =>
			{
				var bps = await ed().GetBreakpointLineNumbersAsync();
				// Same layout as above but with line numbers only, so enabled and disabled
				// breakpoints look alike here.
				roTagTextBox.Text = bps.Select(bpln => $"ln:{bpln}")
				.DefaultIfEmpty(string.Empty)
				.Aggregate((a, b) => a + "\r\n" + b);
			};
			
			Command getCurrentCursorPosition = new Command
			{ MenuText = "get current cursor position" };
			getCurrentCursorPosition.Executed += async (sender, e) =>
			{
				// Reads the cursor position from the editor and shows line and column in a message
				// box.
				var (lineNumber, character) = await ed().GetCurrentPositionAsync();
				MessageBox.Show($"lineNumber: {lineNumber}, character (column): {character}");
			};

			// create quit command
			Command quitCommand = new Command { MenuText = "Quit", Shortcut = Application.Instance.CommonModifier | Keys.Q };
			// CommonModifier is Control on Windows and Linux and Command on macOS, so Q quits with
			// the platform's usual key.
			quitCommand.Executed += (sender, e) =>
			{
				Application.Instance.Quit();
			};

			// create about command
			Command aboutCommand = new Command { MenuText = "About..." };
			aboutCommand.Executed += (sender, e) =>
			{
				new AboutDialog().ShowDialog(this);
			};

			Command findCommand = new Command
			{
				MenuText = "Find",
				Shortcut = Application.Instance.CommonModifier | Keys.F
			};
			findCommand.Executed += (sender, e) =>
			{
				// Only confirms that the shortcut reached the form; nothing is searched.
				MessageBox.Show("CommonModifier+F clicked!");
			};

			// create menu
			Menu = new MenuBar
			{
				Items =
				{
					new ButtonMenuItem
					{
						// Every editor command from the constructor hangs under File, in the order
						// they were created.
						Text = "&File",
						Items =
						{
							showDevTools,
							setEditorReadOnlyEqualsTrue,
							setEditorReadOnlyEqualsFalse,
							isEditorReadOnly,
							registerPythonCodeCompletionCallback,
							registerCodeSenseOfCSharp,
							addAssemblyDllClassLibrary1,
							removeAssemblyDllClassLibrary1,
							registerCodeSenseOfCSharpLegacy,
							breakOnLine,
							cancelBreakOnLine,
							toggleBreakpoint,
							setBreakpoint,
							setDisBreakpoint,
							clearBreakpoint,
							getBreakpoints,
							getBreakpointLineNumbers,
							getCurrentCursorPosition,
						}
					},

					new ButtonMenuItem
					{
						Text = "&Edit",
						Items = {
							findCommand,
						}
					},
				},
				ApplicationItems =
				{
					new ButtonMenuItem
					{
						Text = "&Preferences..."
					}
				},
				QuitItem = quitCommand,
				AboutItem = aboutCommand
			};

		}

		/// <summary>
		/// Forwards ed1's initialized event to the shared handler.
		/// </summary>
		private void Ed1_EditorHasBeenInitialized(object sender, EventArgs ea)
		{
			Ed_EditorHasBeenInitialized(sender, ea);
		}

		/// <summary>
		/// Forwards ed1's initializing event to the shared handler, which does nothing.
		/// </summary>
		private void Ed1_EditorIsInitializing(object sender, EventArgs ea)
		{
			Ed_EditorIsInitializing(sender, ea);
		}

		/// <summary>
		/// This handler waits until ed1 has also reported. Nothing ever sets ed1_init, and nothing
		/// attaches this handler.
		/// </summary>
		private void Ed2_EditorHasBeenInitialized(object sender, EventArgs ea)
		{
			ed2_init = true;
			if (ed1_init)
				Ed_EditorHasBeenInitialized(sender, ea);
		}

		bool ed1_init = false;
		bool ed2_init = false;

		/// <summary>
		/// Async void, so anything thrown after the await below goes to the synchronization context
		/// rather than to the event's raiser. Values come partly from sender and partly from ed().
		/// </summary>
		private async void Ed_EditorHasBeenInitialized(object sender, EventArgs ea)
		{
			var e = sender as Ed;
			normalizeIndentationBtn.Enabled = true;
			determineIndentationBtn.Enabled = true;
			insertSpacesCheckBox.Enabled = true;
			insertSpacesCheckBox.Checked = ed().InsertSpaces;
			showWhitespaceCheckBox.Enabled = true;
			showWhitespaceCheckBox.Checked = ed().WhitespaceVisible;
			enableMinimapCheckBox.Enabled = true;
			enableMinimapCheckBox.Checked = ed().MinimapEnabled;
			tabSizeNum.Enabled = true;
			// Each control is filled from the editor's current value so the panel starts in step
			// with the editor.
			tabSizeNum.Value = ed().TabSize;
			fontFamilyTextBox.Enabled = true;
			fontFamilyTextBox.Text = e.FontFamily;
			fontFamilyBtn.Enabled = true;
			fontSizeNum.Enabled = true;
			fontSizeNum.Value = e.FontSize;
			colorThemesDropDown.Enabled = true;
			// The theme change handler is attached only after the first SelectedValue is set, so
			// seeding the dropdown does not write the theme back. The handler is added each time
			// this method runs.
			colorThemesDropDown.SelectedValue = e.Theme;
			colorThemesDropDown.SelectedValueChanged += (s, ee) =>
			{
				ed().Theme = colorThemesDropDown.SelectedValue;
			};
			showThemesBtn.Enabled = true;
			// Detached before the list is filled and reattached at the end, so filling the list
			// and selecting the current language does not write LanguageId back to the editor.
			// Detaching first also keeps a second run from adding the handler twice.
			languagesDropDown.SelectedKeyChanged -= languagesDropDown_Changed;
			languagesDropDown.Enabled = true;
			moveAndRevealNumStepper.Enabled = true;
			moveAndRevealColumnNumStepper.Enabled = true;
			moveAndRevealBtn.Enabled = true;
			textArea.Enabled = true;
			roTagTextBox.Enabled = true;
			docTextBtn.Enabled = true;
			docSetTextBtn.Enabled = true;
			highlightMatchesCheckBox.Enabled = true;
			cursorFollowsMatchCheckBox.Enabled = true;
			findTextBox.Enabled = true;
			matchesTextArea.Enabled = true;
			isRegexCheckBox.Enabled = true;
			addDiagnosticsBtn.Enabled = true;
			clearDiagnosticsBtn.Enabled = true;
			CodeComplWindowVisibleBtn.Enabled = true;
			contentChangedSubsBtn.Enabled = true;
			contentChangedUnsubsBtn.Enabled = true;
			contentChangedTextArea.Enabled = true;
			contextMenuSubsBtn.Enabled = true;
			contextMenuUnsubsBtn.Enabled = true;
			contextMenuTextArea.Enabled = true;
			fileNameTextBox.Enabled = true;
			getFileNameBtn.Enabled = true;
			setFileNameBtn.Enabled = true;
			portNumberNumStep.Enabled = true;
			logLangSrvCheckBox.Enabled = true;
			connectToLangSrvBtn.Enabled = true;
			e.Focus();
			// The editor reports its available language ids; a null result leaves the dropdown
			// empty. Each id is used as both key and display text.
			var lids = await e.GetLanguageIdsAsync();
			if (lids != null)
				languagesDropDown.DataStore = lids.Select(lid => new ListItem { Key = lid, Text = lid });
			var l = e.LanguageId;
			// A null LanguageId leaves nothing selected in the dropdown.
			if (l != null)
				languagesDropDown.SelectedKey = l;
			languagesDropDown.SelectedKeyChanged += languagesDropDown_Changed;
		}

		/// <summary>
		/// Sets the editor's language, then reads it back from the editor to choose the file name
		/// and server path. Languages other than python and csharp leave both boxes unchanged.
		/// </summary>
		private void languagesDropDown_Changed(object sender, EventArgs e)
		{
			ed().LanguageId = languagesDropDown.SelectedKey;
			if (ed().LanguageId == "python")
			{
				// Changing this text fires the file name box's TextChanged handler, which enables
				// "set file name".
				fileNameTextBox.Text = @"file:///C:/Users/norvovex/src/dotnet-script-scratch/main.py";
				languageServerPathTextBox.Text = "<path to jedi-language-server>";
			}
			if (ed().LanguageId == "csharp")
			{
				fileNameTextBox.Text = @"file:///C:/Users/norvovex/src/dotnet-script-scratch/main.csx";
				languageServerPathTextBox.Text = @"C:\Users\norvovex\src\omnisharp-roslyn\bin\Debug\OmniSharp.Stdio.Driver\net472\OmniSharp.exe";
			}
		}

		/// <summary>
		/// Empty, so the initializing event currently changes nothing in the form.
		/// </summary>
		private void Ed_EditorIsInitializing(object sender, EventArgs ea)
		{
		}

		/// <summary>
		/// Appends one line to the output area with the same "ed1: " prefix as the log callback
		/// given to ed1.
		/// </summary>
		private void p(string s)
		{
			edOutputTextArea.Append("ed1: " + s + Environment.NewLine);
		}
	}
}
