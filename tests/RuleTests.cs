/*
 * Checks the editor's rules through direct calls on Ed, without the form's controls, and checks
 * the C# and Python completion providers on their own. The editor tests run inside Run on the
 * program's thread, while the provider tests await the providers directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CSharpCompletionProvider;
using Ed.Eto;
using Ed.Eto.TestUI;
using Eto.Drawing;
using Eto.Forms;
using Xunit;
using static Tests.TheProgram;

namespace Tests
{
	/// <summary>The rules that the jobs rest on: the editor's own, and the completion providers'.</summary>
	[Collection("program")]
	public class RuleTests
	{
		[Fact]
		public void EditsAreFoundAtTheCaretAndRefusedOnReadOnlyLines() => Run(() =>
		{
			var changes = new List<(int, int, int, int, int, string)>();
			EventHandler<ContentChangedEventArgs> record = (s, e) => changes.AddRange(e.Changes);
			Editor.SetTextAsync("ab\n#cd", "#");
			Editor.ContentChanged += record;
			Editor.SetAndRevealCursorPositionAsync(1, 3);
			Type("\n");
			// On "ab\n\n#cd", offsets 1 to 2 cover "b\n", so deleting them gives the change
			// (1,2,2,1,2,"") and leaves "a\n#cd".
			Surface.Selection = new Range<int>(1, 2);
			Type("");
			Assert.Equal("a\n#cd", Editor.GetTextAsync("#").Result);
			// Now offsets 1 to 2 reach into the read-only line, so this deletion and the insert at
			// 2,2 are refused and recorded nowhere.
			Surface.Selection = new Range<int>(1, 2);
			Type("");
			Editor.InsertTextAsync("x", 2, 2);
			Editor.ContentChanged -= record;
			Assert.Equal(new[] { (1, 3, 1, 3, 0, "\n"), (1, 2, 2, 1, 2, "") }, changes);
			Assert.Equal("a\n#cd", Editor.GetTextAsync("#").Result);
			Assert.EndsWith("ed1: edit refused: line 2 is read-only\n", MainWindow.Children.OfType<TextArea>().Last().Text);
		});

		[Fact]
		public void IndentationIsFoundFromTheIndentedLines() => Run(() =>
		{
			(Editor.InsertSpaces, Editor.TabSize) = (true, 3);
			Editor.SetTextAsync("a\n\tb\n\tc\n  d");
			// Two lines are indented with a tab and one with spaces, so spaces are turned off and
			// the tab size stays 3; with no indented lines, the previous result is returned.
			Assert.Equal((false, 3), Editor.SetIndentationSettingsBasedOnContentAsync().Result);
			Editor.SetTextAsync("a\nb");
			Assert.Equal((false, 3), Editor.SetIndentationSettingsBasedOnContentAsync().Result);
		});

		[Fact]
		public void BreakpointsChangeOnlyWhenTheirStateChanges() => Run(() =>
		{
			int raised = 0;
			EventHandler<BreakpointsChangedEventArgs> count = (s, e) => raised++;
			Editor.BreakpointsChanged += count;
			Editor.ToggleBreakpointAsync(7);
			Editor.SetDisabledBreakpointAsync(8);
			Editor.SetBreakpointAsync(8);
			Assert.Equal(new[] { (7, true), (8, true) }, Editor.GetBreakpointsAsync().Result);
			Editor.ToggleBreakpointAsync(7);
			Editor.ClearBreakpointAsync(7);
			Editor.SetBreakpointAsync(8);
			Editor.ClearBreakpointAsync(8);
			Editor.BreakpointsChanged -= count;
			// Five events: toggle 7, disabled 8, enabling 8, toggle 7 off, clear 8; clearing the
			// absent 7 and setting the enabled 8 raise none.
			Assert.Equal(5, raised);
			Assert.Empty(Editor.GetBreakpointLineNumbersAsync().Result);
		});

		[Fact]
		public void DiagnosticRangesAreSwappedAndClippedToTheLine() => Run(() =>
		{
			Editor.ClearDiagnosticsAsync();
			Editor.SetTextAsync("abcd\nef\ng");
			Editor.AddDiagnosticsAsync(new[] { ("swapped", DiagnosticSeverity.Error, 1, 3, 1, 1),
				("clipped", DiagnosticSeverity.Warning, 2, 2, 2, 99), ("outside", DiagnosticSeverity.Hint, 9, 1, 9, 2) });
			Assert.Equal(new[] { Colors.Red, Colors.Red, Colors.Black, Colors.Black, Colors.Orange, Colors.Black },
				new[] { 0, 1, 2, 5, 6, 8 }.Select(ColorAt));
			Editor.ClearDiagnosticsAsync();
		});

		/// <summary>
		/// One provider is shared by these tests, so each added assembly or using is removed again.
		/// </summary>
		static readonly CompletionProvider provider = CompletionProvider.Create(
			CompletionProvider.DefaultUsings.ToList(), CompletionProvider.DefaultAssemblies.Select(a => a.Location).ToList());

		[Fact]
		public async Task CSharpCompletionOffersMembersAndTheAddedAssemblyAndUsing()
		{
			// The offset is the text's length, 14, just after the dot.
			Assert.Contains("Length", await provider.GetCompletion("var s = \"\"; s.", 14, '.'));
			var path = typeof(Assert).Assembly.Location;
			provider.AddAssembly(path);
			provider.AddUsing("Xunit");
			Assert.Contains("Equal", await provider.GetCompletion("Assert.", 7, '.'));
			provider.RemoveUsing("Xunit");
			Assert.DoesNotContain("Equal", await provider.GetCompletion("Assert.", 7, '.'));
			Assert.Contains("Equal", await provider.GetCompletion("Xunit.Assert.", 13, '.'));
			provider.RemoveAssembly(path);
			// Without the assembly, not even the fully qualified name finds Assert.
			Assert.DoesNotContain("Equal", await provider.GetCompletion("Xunit.Assert.", 13, '.'));
		}

		[Fact]
		public async Task SignatureHelpTellsTheActiveParameterInsideACallOnly()
		{
			// Offset 12 is just before the 2, so the second parameter is active; 8 is the offset
			// of the opening parenthesis.
			var (signature, parameter, signatures) = await provider.ProvideSignatureHelp("Math.Max(1, 2)", 12);
			Assert.Equal(("System.Math.Max(int, int)", 1, 8), (signatures[signature].label, parameter, signatures[signature].startOffset));
			Assert.Equal("int val2", signatures[signature].parameters[parameter].label);
			(signature, parameter, signatures) = await provider.ProvideSignatureHelp("Math.Max(1, 2)", 0);
			Assert.Equal((0, 0, 0), (signature, parameter, signatures.Count));
		}

		[Fact]
		public async Task PythonCompletionOffersTheWordsThatStartWithTheTypedWord()
		{
			var code = "import os\nvalue = 1\nva";
			Assert.Equal(new[] { "value" }, await PythonMockCompletionProvider.Create()(code, code.Length, 'a'));
			// Offset 10 starts the second line, and a newline trigger offers the full list, print
			// included.
			Assert.Contains("print", await PythonMockCompletionProvider.Create()(code, 10, '\n'));
		}
	}
}
