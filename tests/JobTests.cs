/*
 * Drives the running program's main window through its buttons, checkboxes, steppers, drop-downs
 * and menu items, then checks what the editor and the other controls show. Every step that touches
 * widgets goes through Run so it executes on the program's own thread, and Until polls for results
 * that arrive later, such as focus, completion lists or language-server diagnostics. Controls are
 * picked by caption with Find or by position among controls of the same type with Nth, so
 * reordering the form's controls changes which control a test drives. All tests share one program
 * through the "program" collection, so state such as the breakpoint count in the title carries
 * over between tests.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Ed.Eto;
using Eto.Drawing;
using Eto.Forms;
using Xunit;
using static Tests.TheProgram;
using SWF = System.Windows.Forms;

namespace Tests
{
	/// <summary>The jobs of MainForm, each run through its own controls and menu commands.</summary>
	[Collection("program")]
	public class JobTests
	{
		/// <summary>
		/// The line and column steppers are the form's third and fourth NumericStepper, at
		/// zero-based indexes 2 and 3.
		/// </summary>
		static NumericStepper LineStepper => Nth<NumericStepper>(2);
		static NumericStepper ColumnStepper => Nth<NumericStepper>(3);
		static TextBox TagBox => Nth<TextBox>(1);
		/// <summary>
		/// The log is the form's last TextArea; its text begins with the editor's initialization
		/// line.
		/// </summary>
		static string Output => MainWindow.Children.OfType<TextArea>().Last().Text;
		/// <summary>
		/// The status is the first Label inside the editor; it shows exceptions and signature help.
		/// </summary>
		static Label Status => Editor.Children.OfType<Label>().First();

		[Fact]
		public void StartShowsTheOptionsWithTheEditorsValuesAndTheLog() => Run(() =>
		{
			Assert.Equal(new[] { "&File", "&Edit" }, MainWindow.Menu.Items.Select(i => i.Text));
			Assert.Equal(new[] { "Properties", "Tests" }, MainWindow.Children.OfType<TabPage>().Select(p => p.Text));
			Assert.True(Find<CheckBox>("insert spaces").Enabled && Nth<DropDown>(1).Enabled);
			Assert.Equal(Editor.MinimapEnabled, Find<CheckBox>("minimap is enabled").Checked);
			Assert.Equal((Editor.FontSize, Editor.LanguageId), ((int)Nth<NumericStepper>(1).Value, Nth<DropDown>(1).SelectedKey));
			Assert.StartsWith("ed1: editor initialized", Output);
		});

		[Fact]
		public void TabInsertsSpacesToTheNextTabStopOrATab()
		{
			// The caret sits between a and b. With spaces on and a tab size of 4, Tab at column 2
			// adds three spaces to reach the stop at column 5. With spaces off, the second Tab
			// adds a tab character, giving "a   \tb".
			SetText("ab", 1, 2);
			Run(() =>
			{
				Find<CheckBox>("insert spaces").Checked = true;
				Nth<NumericStepper>(0).Value = 4;
				Press(SWF.Keys.Tab);
				Find<CheckBox>("insert spaces").Checked = false;
				Press(SWF.Keys.Tab);
				Assert.Equal("a   \tb", Text);
			});
		}

		[Fact]
		public void IndentationFromContentIsShownInTheOptions()
		{
			// Two lines are indented with spaces, by four and by two, and one with a tab; the
			// options are expected to come out as spaces with a tab size of 2.
			SetText("if x:\n    a\n  b\n\tc");
			Run(() =>
			{
				Click("Set indentation from content");
				Assert.Equal((true, 2.0), (Find<CheckBox>("insert spaces").Checked, Nth<NumericStepper>(0).Value));
			});
		}

		[Fact]
		public void OptionsApplyToTheEditor() => Run(() =>
		{
			Find<CheckBox>("whitespace is visible").Checked = true;
			Editor.SetTextAsync("a b\tc");
			Assert.Equal("a·b→c", Surface.Text);
			Find<CheckBox>("whitespace is visible").Checked = false;
			Assert.Equal("a b\tc", Surface.Text);
			Find<CheckBox>("minimap is enabled").Checked = false;
			// With the minimap off, the editor's first plain TextArea is hidden, not the
			// RichTextArea surface.
			Assert.False(Editor.Children.OfType<TextArea>().First(t => !(t is RichTextArea)).Visible);
			Find<CheckBox>("minimap is enabled").Checked = true;
			Nth<TextBox>(0).Text = "DejaVu Serif";
			Click("Set Font Family");
			Nth<NumericStepper>(1).Value = 20;
			Assert.Equal(("DejaVu Serif", 20f), (Surface.Font.Family.Name, Surface.Font.Size));
			var themes = Nth<DropDown>(0);
			Assert.Equal(new[] { "Light", "Dark", "HighContrast" }, themes.DataStore.Select(themes.ItemTextBinding.GetValue));
			themes.SelectedIndex = 1;
			// The dark theme is checked through both the editor's Theme property and the surface's
			// background colour.
			Assert.Equal((BuiltInTheme.Dark, Color.FromRgb(0x1E1E1E)), (Editor.Theme, Surface.BackgroundColor));
			themes.SelectedIndex = 0;
			Nth<DropDown>(1).SelectedKey = "python";
			Assert.Equal("python", Editor.LanguageId);
			// Choosing python also changes the file name box so that it ends in main.py.
			Assert.EndsWith("main.py", Nth<TextBox>(3).Text);
		});

		[Fact]
		public void MoveCursorAndRevealFocusesTheEditorAtThatPlace()
		{
			SetText("one\ntwo\nthree");
			Run(() =>
			{
				foreach (var (line, column) in new[] { ("3", "1"), ("2", "3") })
				{
					// Writing the native box's text imitates typing, so the stepper picks the
					// value up as it does from the keyboard.
					TypeInto(LineStepper, line);
					TypeInto(ColumnStepper, column);
					Click("Move cursor and reveal line in center if outside viewport");
				}
			});
			// Focus reaches the surface only after the clicks are handled, so it is polled outside
			// Run.
			Until(() => Surface.HasFocus);
			Assert.Equal("lineNumber: 2, character (column): 3", Run(() => MessageOf(() => Menu("get current cursor position"))));
		}

		[Fact]
		public void SetTextShowsTaggedLinesWithoutTagAndGetTextPutsTheTagsBack() => Run(() =>
		{
			// Clearing the box first makes the next assignment a real change, even if the box
			// already held this tag.
			TagBox.Text = "";
			TagBox.Text = "/*:r-o:*/";
			var sample = Nth<TextArea>(0).Text;
			Click("Set text");
			// The surface shows the sample with every tag removed and CRLF line ends turned into
			// LF.
			Assert.Equal(sample.Replace("/*:r-o:*/", "").Replace("\r\n", "\n"), Surface.Text);
			// Eto ranges include both ends, so offsets 0 to 4 select the five characters of
			// "using".
			Surface.Selection = new Range<int>(0, 4);
			Assert.Equal("selected text: using", MessageOf(() => Click("Get document text")));
			// Get document text writes the text back with its tags, so the input equals the
			// original sample.
			Assert.Equal(sample.Replace("\r\n", "\n"), Nth<TextArea>(0).Text);
		});

		[Fact]
		public void SetTextWithoutTagReplacesOrInsertsAndWithTheFileTagSetsEachFile()
		{
			// A fresh temporary folder holds two files, named 1 and 2, for the file-tag case.
			var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
			File.WriteAllText(Path.Combine(folder, "1"), "first");
			File.WriteAllText(Path.Combine(folder, "2"), "second");
			Run(() =>
			{
				TagBox.Text = "";
				Nth<TextArea>(0).Text = "ab";
				Click("Set text");
				Find<CheckBox>("Insert").Checked = true;
				(LineStepper.Value, ColumnStepper.Value) = (1, 2);
				Click("Set text");
				(LineStepper.Value, ColumnStepper.Value) = (0, 0);
				Editor.SetAndRevealCursorPositionAsync(1, 1);
				Click("Set text");
				Find<CheckBox>("Insert").Checked = false;
				Assert.Equal("abaabb", Text);
				TagBox.Text = "/*:file:*/";
				Nth<TextArea>(0).Text = folder;
				Click("Set text");
				// With the file tag, the input is read as a folder; the first file's text shows at
				// once.
				Assert.Equal(File.ReadAllText(Directory.GetFiles(folder).First()), Text);
				TagBox.Text = "/*:r-o:*/";
			});
			// The last file's text replaces it later, so it is polled outside Run.
			Until(() => Text == File.ReadAllText(Directory.GetFiles(folder).Last()));
		}

		[Fact]
		public void BreakWithExceptionMarksLineFiveAndShowsTheException()
		{
			SetText("1\n2\n3\n4\nfive\n6");
			Run(() =>
			{
				Click("Normalize Indentation");
				Assert.Equal((Colors.DarkOrange, (5, 1)), (ColorAt(8), Editor.GetCurrentPositionAsync().Result));
				Assert.Equal("Exception: I take exception to this exception.\nSomething just doesn't seem right.", Status.Text);
				Menu("Cancel break on line");
				// Cancelling the break restores the default colour and empties the status.
				Assert.Equal((Colors.Black, ""), (ColorAt(8), Status.Text));
			});
		}

		[Fact]
		public void DiagnosticsAreShownAndCleared() => Run(() =>
		{
			Click("Add diagnostics");
			// Each severity gets its own colour at the given offsets, and offset 35 is left
			// uncoloured.
			Assert.Equal(new[] { Colors.Red, Colors.Orange, Colors.Green, Colors.Black }, new[] { 0, 21, 29, 35 }.Select(ColorAt));
			// The tooltip lists each diagnostic as line:column, severity and message.
			Assert.Contains("2:8 Warning: a warning\n3:1 Hint: a hint\n4:1 Info: some information", Surface.ToolTip);
			Click("Clear diagnostics");
			Assert.Equal(("", Colors.Black), (Surface.ToolTip, ColorAt(0)));
		});

		[Fact]
		public void ContentChangesAndContextMenuAreListedWhileSubscribed()
		{
			SetText("abc", 1, 2);
			Run(() =>
			{
				Click("Content Change subsc.");
				Click("Context Menu subsc.");
				Type("x");
				// The change record gives start and end line and column, the range length, 0 for
				// an insertion, and the inserted text.
				Assert.Equal("sl:1, sc:2, el:1, ec:2, rl:0, text:x", Nth<TextArea>(1).Text);
				// OnMouseDown is protected, so it is reached through reflection to imitate a right
				// click at 10,20 on the native control.
				typeof(SWF.Control).GetMethod("OnMouseDown", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
					.Invoke(Native<object>(Surface), new[] { new SWF.MouseEventArgs(SWF.MouseButtons.Right, 1, 10, 20, 0) });
				// The context menu record gives the caret after the typed x, column 3, and the
				// click coordinates.
				Assert.Equal("sl:1, sc:3, el:1, ec:3, x:10, y:20", Nth<TextArea>(2).Text);
				Click("Content Change unsubsc.");
				Type("y");
				// After unsubscribing, typing y adds nothing, so the list still ends with the x
				// change.
				Assert.EndsWith("text:x", Nth<TextArea>(1).Text);
			});
		}

		[Fact]
		public void FindListsMatchesWithCaptures()
		{
			SetText("ab a\nab", 2, 3);
			Run(() =>
			{
				Find<CheckBox>("is regex").Checked = true;
				Nth<TextBox>(2).Text = "a(b)?";
				Assert.Equal("matches:ab,b, sl:1, sc:1, el:1, ec:3\nmatches:a,, sl:1, sc:4, el:1, ec:5\nmatches:ab,b, sl:2, sc:1, el:2, ec:3",
					Nth<TextArea>(3).Text);
				// The caret moves to the first match, and the second match's a at offset 3 is
				// coloured magenta.
				Assert.Equal(((1, 1), Colors.Magenta), (Editor.GetCurrentPositionAsync().Result, ColorAt(3)));
				// An unbalanced parenthesis is not a valid regex, and the list then reports that
				// nothing was found.
				Nth<TextBox>(2).Text = "(";
				Assert.Equal("< no matches found >", Nth<TextArea>(3).Text);
			});
		}

		[Fact]
		public void FileNameIsReadAndSet() => Run(() =>
		{
			Nth<TextBox>(3).Text = "file:///tmp/a.py";
			Click("set file name");
			Nth<TextBox>(3).Text = "";
			// The set button is disabled while the file name box is empty.
			Assert.False(Find<Button>("set file name").Enabled);
			Click("get file name");
			Assert.Equal("file:///tmp/a.py", Nth<TextBox>(3).Text);
		});

		[Fact]
		public void MenuCommandsShowTheirWindows() => Run(() =>
		{
			Menu("Show Dev Tools");
			// The Dev Tools window is the last form opened; its first control holds the log.
			var devTools = SWF.Application.OpenForms.Cast<SWF.Form>().Last();
			Assert.Equal(("Dev Tools", true), (devTools.Text, devTools.Controls[0].Text.StartsWith("editor initialized")));
			devTools.Close();
			Menu("Set editor ReadOnly = true");
			Assert.Equal("ReadOnly = True", MessageOf(() => Menu("Is editor read only?")));
			Assert.True(Surface.ReadOnly);
			Menu("Set editor ReadOnly = false");
			Assert.Equal("Code Completion Window Visible: False", MessageOf(() => Click("Compl. Window open")));
			Assert.Equal("CommonModifier+F clicked!", MessageOf(() => Menu("Find")));
			// The About item only has to show some message text.
			Assert.NotEmpty(MessageOf(() => MainWindow.Menu.AboutItem.PerformClick()));
		});

		[Fact]
		public void BreakpointsAreCountedInTheTitleAndListed()
		{
			SetText("a\nb");
			Run(() =>
			{
				// "breakpoints events: " is 20 characters, so the count follows it; earlier tests
				// may already have raised events.
				var count = MainWindow.Title.StartsWith("breakpoints") ? int.Parse(MainWindow.Title.Substring(20)) : 0;
				LineStepper.Value = 1;
				Menu("toggle breakpoint on line");
				LineStepper.Value = 2;
				Menu("set disabled breakpoint on line");
				// The toggle and the disabled set raise two events, and the tag box lists each
				// breakpoint's line and enabled state.
				Assert.Equal(($"breakpoints events: {count + 2}", "ln:1, e:True\r\nln:2, e:False"), (MainWindow.Title, TagBox.Text));
				Assert.Equal((Colors.DarkRed, Colors.Gray), (ColorAt(0), ColorAt(2)));
				Menu("clear breakpoint on line");
				Menu("get breakpoint line numbers");
				Assert.Equal("ln:1", TagBox.Text);
				LineStepper.Value = 1;
				Menu("set breakpoint on line");
				Menu("get breakpoints");
				Assert.Equal("ln:1, e:True", TagBox.Text);
				Menu("toggle breakpoint on line");
				Menu("Break on line");
				Assert.Equal(($"breakpoints events: {count + 4}", Colors.DarkOrange), (MainWindow.Title, ColorAt(0)));
				Menu("Cancel break on line");
			});
		}

		/// <summary>
		/// Completion is shown as a context menu, and its native drop-down is closed directly.
		/// </summary>
		static void CloseCompletion() => Run(() => Native<SWF.ToolStripDropDown>(LastContextMenu).Close());

		[Fact]
		public void PythonCompletionIsOfferedAndInserted()
		{
			SetText("value = 1\nv", 2, 2);
			Run(() => Menu("Register Python code completion callback"));
			Run(() => Type("."));
			Until(() => Editor.GetCodeCompletionWindowIsVisibleAsync().Result);
			Run(() =>
			{
				Assert.Contains("print", LastContextMenu.Items.Select(i => i.Text));
				// The caret followed "v.", so picking value gives "v.value".
				LastContextMenu.Items.First(i => i.Text == "value").PerformClick();
				Assert.Equal("value = 1\nv.value", Text);
			});
			CloseCompletion();
			// The visibility query runs on the program's thread through Run like every other
			// widget call.
			Assert.False(Run(() => Editor.GetCodeCompletionWindowIsVisibleAsync().Result));
		}

		[Fact]
		public void CSharpCompletionAndSignatureHelpAreComputedFromTheText()
		{
			// Column 13 puts the caret after Math, so the typed dot asks for Math's members.
			SetText("var x = Math", 1, 13);
			Run(() => Menu("Register C# code completion and signature help"));
			Run(() => Type("."));
			Until(() => LastContextMenu?.Items.Any(i => i.Text == "Max") == true);
			CloseCompletion();
			// Each character is typed in its own Run, so the program handles each keystroke before
			// the next arrives.
			foreach (var c in "Max(1,")
				Run(() => Type(c.ToString()));
			// After "Max(1," the status shows an overload with the second parameter, val2, as the
			// active one.
			Until(() => Status.Text.StartsWith("System.Math.Max(byte, byte)   byte val2"));
			SetText("DateTime", 1, 9);
			Run(() => Menu("Register C# code completion (legacy)"));
			Run(() => Type("."));
			Until(() => LastContextMenu?.Items.Any(i => i.Text == "Now") == true);
			CloseCompletion();
		}

		[Fact]
		public void LanguageServerDiagnosticsAppearAndANonListeningPortIsLogged()
		{
			// Binding port 0 lets the system choose a free port, which is released at once for
			// later use.
			int FreePort()
			{
				var listener = new TcpListener(IPAddress.Loopback, 0);
				listener.Start();
				var free = ((IPEndPoint)listener.LocalEndpoint).Port;
				listener.Stop();
				return free;
			}
			var port = FreePort();
			Run(() => Nth<NumericStepper>(4).Value = port);
			// Nothing listens on the port yet, so the failed connection only appears in the log.
			Run(() => Click("connect to lang srv"));
			Until(() => Output.Contains($"language server on port {port}:"));
			using (var server = Process.Start("pylsp", $"--tcp --host 127.0.0.1 --port {port}"))
			{
				// Waits up to 100 times 200 ms, 20 seconds, for pylsp to accept connections on the
				// port.
				for (int i = 0; i < 100 && !IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(e => e.Port == port); i++)
					System.Threading.Thread.Sleep(200);
				SetText("import os\n");
				Run(() =>
				{
					Nth<DropDown>(1).SelectedKey = "python";
					Click("connect to lang srv");
				});
				Until(() => Surface.ToolTip.Contains("1:1 Warning: 'os' imported but unused"));
				server.Kill();
			}
			Run(() => Click("Clear diagnostics"));
		}
	}
}
