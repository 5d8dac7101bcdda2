using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using Ed.Eto.TestUI;
using Eto.Drawing;
using Eto.Forms;
using Xunit;
using SWF = System.Windows.Forms;

namespace Tests
{
	/// <summary>The program, started as Program.Main starts it on a thread of its own, once its editor has initialized.</summary>
	public class TheProgram
	{
		public static ContextMenu LastContextMenu;

		static SWF.Form window;

		public TheProgram()
		{
			new Thread(() => Ed.Eto.TestUI.Program.Main()) { IsBackground = true }.Start();
			while ((window = SWF.Application.OpenForms.Cast<SWF.Form>().FirstOrDefault()) == null)
				Thread.Sleep(100);
			Run(() => global::Eto.Platform.Instance.WidgetCreated += (s, e) => LastContextMenu = e.Instance as ContextMenu ?? LastContextMenu);
			Until(() => Find<Button>("Set text").Enabled);
		}

		// Eto's statics belong to the program's thread, so each step runs there.
		public static T Run<T>(Func<T> function) => (T)window.Invoke(function);
		public static void Run(Action action) => window.Invoke(action);

		public static void Until(Func<bool> condition)
		{
			for (int i = 0; i < 300 && !Run(condition); i++)
				Thread.Sleep(100);
			Assert.True(Run(condition));
		}

		public static MainForm MainWindow => (MainForm)window.Tag;
		public static Ed.Eto.Ed Editor => MainWindow.Children.OfType<Ed.Eto.Ed>().First();
		public static RichTextArea Surface => Editor.Children.OfType<RichTextArea>().First();
		public static T Find<T>(string text) where T : TextControl => MainWindow.Children.OfType<T>().First(c => c.Text == text);
		public static T Nth<T>(int index) where T : Control => MainWindow.Children.OfType<T>().ElementAt(index);
		public static void Click(string text) => Find<Button>(text).PerformClick();
		public static void Menu(string text) => MainWindow.Menu.Items.OfType<ButtonMenuItem>().SelectMany(m => m.Items).First(i => i.Text == text).PerformClick();
		public static string Text => Editor.GetTextAsync().Result;

		public static void SetText(string text, int line = 1, int column = 1) => Run(() =>
		{
			Editor.SetTextAsync(text);
			Editor.SetAndRevealCursorPositionAsync(line, column);
		});

		public static Color ColorAt(int offset)
		{
			Surface.Selection = new Range<int>(offset, offset);
			return Surface.SelectionForeground;
		}

		/// <summary>Types text at the caret, as the keyboard does.</summary>
		public static void Type(string text) => Surface.SelectedText = text;

		/// <summary>The System.Windows.Forms object that does the widget's work in the platform stand-in.</summary>
		public static T Native<T>(global::Eto.Widget widget) => (T)((global::Eto.WinForms.Handler)widget.Handler).Native;

		/// <summary>Types text into a control's native box, as the keyboard does.</summary>
		public static void TypeInto(Control control, string text) => Native<SWF.Control>(control).Text = text;

		/// <summary>Presses a key in the surface, through the native control's key handling.</summary>
		public static void Press(SWF.Keys key)
		{
			var box = Native<SWF.Control>(Surface);
			var down = SWF.Message.Create(box.Handle, 0x100, (IntPtr)key, IntPtr.Zero);
			if (!box.PreProcessMessage(ref down))
				typeof(SWF.Control).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(box, new object[] { down });
		}

		/// <summary>The text of the message box that the action shows, which is closed again.</summary>
		public static string MessageOf(Action action)
		{
			string text = null;
			Application.Instance.AsyncInvoke(() =>
			{
				var box = SWF.Application.OpenForms.Cast<SWF.Form>().Last();
				text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(box);
				box.Close();
			});
			action();
			return text;
		}
	}

	[CollectionDefinition("program")]
	public class ProgramCollection : ICollectionFixture<TheProgram>
	{
	}
}
