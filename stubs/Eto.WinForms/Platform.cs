// A stand-in for Eto's Windows Forms platform package (Eto.WinForms), which no registry here serves.
// Each Eto handler is one Handler, a DispatchProxy over the System.Windows.Forms object that does the
// work: properties map by name onto that object (else into a dictionary), its events reach the widget's
// callback, and only what the program calls is special-cased.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Eto.Drawing;
using Eto.Forms;
using SD = System.Drawing;
using SWF = System.Windows.Forms;

namespace Eto.WinForms
{
	public class Platform : global::Eto.Platform
	{
		public override string ID => "WinForms";

		public Platform()
		{
			var grow = SWF.AutoSizeMode.GrowAndShrink;
			AddHandler<Application.IHandler>(() => new SWF.Control());
			AddHandler<Form.IHandler>(() => new SWF.Form());
			AddHandler<Panel.IHandler>(() => new SWF.Panel { AutoSize = true, AutoSizeMode = grow });
			AddHandler<TableLayout.IHandler>(() => new SWF.TableLayoutPanel { AutoSize = true, AutoSizeMode = grow });
			AddHandler<Splitter.IHandler>(() => new SWF.SplitContainer());
			AddHandler<TabControl.IHandler>(() => new SWF.TabControl());
			AddHandler<TabPage.IHandler>(() => new SWF.TabPage());
			AddHandler<Button.IHandler>(() => new SWF.Button { AutoSize = true, AutoSizeMode = grow });
			AddHandler<CheckBox.IHandler>(() => new SWF.CheckBox { AutoSize = true });
			AddHandler<TextBox.IHandler>(() => new SWF.TextBox());
			AddHandler<TextArea.IHandler>(() => new SWF.TextBox { Multiline = true, AutoSize = false, ScrollBars = SWF.ScrollBars.Vertical });
			AddHandler<RichTextArea.IHandler>(() => new SWF.RichTextBox { ContextMenu = null, AcceptsTab = true });
			AddHandler<NumericStepper.IHandler>(() => new Stepper { Minimum = -1000000, Maximum = 1000000 });
			AddHandler<DropDown.IHandler>(() => new SWF.ComboBox { DropDownStyle = SWF.ComboBoxStyle.DropDownList });
			AddHandler<Label.IHandler>(() => new SWF.Label { AutoSize = true });
			AddHandler<Font.IHandler>(() => null);
			AddHandler<FontFamily.IHandler>(() => null);
			AddHandler<MessageBox.IHandler>(() => new object());
			AddHandler<AboutDialog.IHandler>(() => new object());
			AddHandler<MenuBar.IHandler>(() => new SWF.MenuStrip());
			AddHandler<ContextMenu.IHandler>(() => new SWF.ContextMenuStrip());
			AddHandler<ButtonMenuItem.IHandler>(() => new SWF.ToolStripMenuItem());
			AddHandler<SeparatorMenuItem.IHandler>(() => new SWF.ToolStripSeparator());
		}

		void AddHandler<T>(Func<object> native) where T : class => Add<T>(() => Handler.Create<T>(native()));
	}

	public class Handler : DispatchProxy
	{
		static readonly SWF.ToolTip tips = new SWF.ToolTip { ShowAlways = true };
		static readonly Dictionary<string, string> renames = new Dictionary<string, string>
		{
			["Title"] = "Text", ["BackgroundColor"] = "BackColor", ["TextColor"] = "ForeColor", ["MinValue"] = "Minimum",
			["MaxValue"] = "Maximum", ["Wrap"] = "WordWrap", ["Position"] = "SplitterDistance", ["HasFocus"] = "Focused",
			["SelectionForeground"] = "SelectionColor", ["Shortcut"] = "ShortcutKeys", ["Family"] = "FontFamily",
		};
		static readonly Dictionary<string, string> events = new Dictionary<string, string>
		{
			["Click"] = "OnClick", ["CheckedChanged"] = "OnCheckedChanged", ["TextChanged"] = "OnTextChanged",
			["ValueChanged"] = "OnValueChanged", ["SelectedIndexChanged"] = "OnSelectedIndexChanged", ["MouseDown"] = "OnMouseDown",
			["Shown"] = "OnLoadComplete", ["Opening"] = "OnOpening", ["Closed"] = "OnClosed",
		};
		public object Native;
		Widget Widget;
		readonly Dictionary<string, object> values = new Dictionary<string, object>();

		public static T Create<T>(object native) where T : class
		{
			var h = Create<T, Handler>();
			((Handler)(object)h).Native = native;
			return h;
		}

		static object NativeOf(object o) => o is Widget w ? ((Handler)w.Handler).Native : o;
		static SWF.ToolStripItemCollection Items(object n) => n is SWF.ToolStripDropDownItem d ? d.DropDownItems : ((SWF.ToolStrip)n).Items;

		protected override object Invoke(MethodInfo m, object[] a)
		{
			var c = Native as SWF.Control;
			var t = Native as SWF.TextBoxBase;
			var layout = Native as SWF.TableLayoutPanel;
			var w = Widget as Application;
			switch (m.Name)
			{
				case "set_Widget": Widget = (Widget)a[0]; return null;
				case "get_Widget": return Widget;
				case "Initialize": Wire(); return null;
				case "get_VisualControls": return (Widget as Container)?.Controls ?? Enumerable.Empty<Control>();
				case "get_RecurseToChildren": return true;
				case "Run":
					((Application.ICallback)((ICallbackSource)w).Callback).OnInitialized(w, EventArgs.Empty);
					SWF.Application.Run((SWF.Form)NativeOf(w.MainForm));
					return null;
				case "Quit": SWF.Application.Exit(); return null;
				case "Invoke" when c.InvokeRequired: c.Invoke((Action)a[0]); return null;
				case "Invoke": ((Action)a[0])(); return null;
				case "AsyncInvoke": c.BeginInvoke((Action)a[0]); return null;
				case "get_CommonModifier": return Keys.Control;
				case "get_AlternateModifier": return Keys.Alt;
				case "Create" when a.Length == 1:
					try { Native = new SD.FontFamily((string)a[0]); }
					catch (ArgumentException) { Native = SD.FontFamily.GenericMonospace; }
					return null;
				case "Create" when a.Length == 4:
					Native = new SD.Font((SD.FontFamily)NativeOf(a[0]), (float)a[1], (SD.FontStyle)(FontStyle)a[2]);
					return null;
				// Both dialogs become a plain Windows Forms message box with text and caption that
				// always returns Ok. In Eto, MessageBox honours its Buttons and Type and returns
				// the button pressed, and AboutDialog shows its own dialog.
				case "ShowDialog":
					values.TryGetValue(Widget is AboutDialog ? "ProgramName" : "Text", out var text);
					values.TryGetValue(Widget is AboutDialog ? "Title" : "Caption", out var caption);
					var main = SWF.Application.OpenForms[0];
					var focused = main.ActiveControl;
					SWF.MessageBox.Show(text + "", caption + "");
					// Mono leaves the control that had the focus marked as focused but without the keyboard: focus it anew.
					main.ActiveControl = null;
					focused?.Focus();
					return DialogResult.Ok;
				// The keyboard goes to the first child that can take it, and to the control itself
				// only when there is none. Eto's Focus focuses the control itself.
				case "Focus": if (!c.SelectNextControl(null, true, true, true, false)) c.Focus(); return null;
				case "Append": t.AppendText((string)a[0]); return null;
				case "get_CaretIndex": return t.SelectionStart;
				case "set_CaretIndex": a[0] = new Range<int>((int)a[0], (int)a[0] - 1); goto case "set_Selection";
				case "get_Selection": return new Range<int>(t.SelectionStart, t.SelectionStart + t.SelectionLength - 1);
				case "set_Selection":
					var r = (Range<int>)a[0];
					t.Select(r.Start, r.End - r.Start + 1);
					t.ScrollToCaret();
					return null;
				case "set_ToolTip" when c != null: tips.SetToolTip(c, (string)a[0]); break;
				case "set_DataStore":
					var box = (SWF.ComboBox)Native;
					box.Items.Clear();
					foreach (var o in (IEnumerable<object>)a[0])
						box.Items.Add(((ListControl)Widget).ItemTextBinding?.GetValue(o) ?? o + "");
					break;
				case "CreateControl":
					layout.ColumnCount = (int)a[0];
					layout.RowCount = (int)a[1];
					for (int i = 0; i < layout.ColumnCount; i++) layout.ColumnStyles.Add(new SWF.ColumnStyle());
					for (int i = 0; i < layout.RowCount; i++) layout.RowStyles.Add(new SWF.RowStyle());
					return null;
				case "Add" when NativeOf(a[0]) is SWF.Control child:
					(child.Dock, child.Margin) = (SWF.DockStyle.Fill, SWF.Padding.Empty);
					layout.Controls.Add(child, (int)a[1], (int)a[2]);
					return null;
				case "SetColumnScale": layout.ColumnStyles[(int)a[0]] = new SWF.ColumnStyle((bool)a[1] ? SWF.SizeType.Percent : 0, 100); return null;
				case "SetRowScale": layout.RowStyles[(int)a[0]] = new SWF.RowStyle((bool)a[1] ? SWF.SizeType.Percent : 0, 100); return null;
				case "InsertTab": ((SWF.TabControl)Native).TabPages.Insert((int)a[0], (SWF.TabPage)NativeOf(a[1])); return null;
				// Mono draws a multiline TextBox one line high after its font changes, until Multiline is set anew.
				case "set_Font" when Native is SWF.TextBox multiline && multiline.Multiline:
					multiline.Font = (SD.Font)NativeOf(a[0]);
					(multiline.Multiline, multiline.Multiline) = (false, true);
					return null;
				case "set_Content": Place(c, a[0]); break;
				case "set_Panel1": Place(((SWF.SplitContainer)Native).Panel1, a[0]); break;
				case "set_Panel2": Place(((SWF.SplitContainer)Native).Panel2, a[0]); break;
				case "set_Menu":
					var strip = (SWF.MenuStrip)NativeOf(a[0]);
					((SWF.Form)Native).MainMenuStrip = strip;
					c.Controls.Add(strip);
					strip.SendToBack();
					break;
				case "AddMenu": Items(Native).Insert((int)a[0], (SWF.ToolStripItem)NativeOf(a[1])); return null;
				case "RemoveMenu": Items(Native).Remove((SWF.ToolStripItem)NativeOf(a[0])); return null;
				case "get_ApplicationMenu": return ((SWF.ToolStrip)Native).Items[0].Tag;
				case "SetQuitItem": Items(((SWF.ToolStrip)Native).Items[0]).Add((SWF.ToolStripItem)NativeOf(a[0])); return null;
				case "SetAboutItem": ((SWF.ToolStrip)Native).Items.Add(new SWF.ToolStripMenuItem("&Help", null, (SWF.ToolStripItem)NativeOf(a[0]))); return null;
				case "Show" when a.Length == 2:
					var p = (PointF?)a[1] ?? PointF.Empty;
					((SWF.ContextMenuStrip)Native).Show((SWF.Control)NativeOf(a[0]), (int)p.X, (int)p.Y);
					return null;
			}
			var name = m.Name.Length > 4 && m.Name[3] == '_' ? m.Name.Substring(4) : null;
			name = name != null && renames.TryGetValue(name, out var renamed) ? renamed : name;
			var np = name == null ? null : Native?.GetType().GetProperties().FirstOrDefault(x => x.Name == name);
			if (m.Name.StartsWith("set_"))
			{
				values[name] = a[0];
				try { np?.SetValue(Native, Conv(a[0], np.PropertyType)); }
				catch (Exception) { }
				return null;
			}
			if (name != null)
			{
				try { if (np?.GetValue(Native) is object native) return Conv(native, m.ReturnType); }
				catch (Exception) { }
				// A property with no native counterpart keeps only the last value set, and one
				// never set reads as the default of its type. In Eto such properties take effect
				// and have their own defaults.
				return values.TryGetValue(name, out var v) ? v : Conv(null, m.ReturnType);
			}
			if (a.Length == 0 && Native?.GetType().GetMethod(m.Name, Type.EmptyTypes) is MethodInfo nm)
				return Conv(nm.Invoke(Native, null), m.ReturnType);
			// Any other method that takes arguments does nothing here and returns the default of
			// its type, whereas in Eto it does its work.
			return Conv(null, m.ReturnType);
		}

		static void Place(SWF.Control parent, object content)
		{
			if (!(NativeOf(content) is SWF.Control child)) return;
			child.Dock = SWF.DockStyle.Fill;
			parent.Controls.Add(child);
			child.BringToFront();
		}

		static object Conv(object v, Type to)
		{
			to = Nullable.GetUnderlyingType(to) ?? to;
			object r;
			switch (v)
			{
				case null: return to.IsValueType && to != typeof(void) ? Activator.CreateInstance(to) : null;
				case var _ when to.IsInstanceOfType(v): return v;
				case Widget w: r = NativeOf(w); break;
				case Size s: r = new SD.Size(s.Width, s.Height); break;
				case SD.Size s: r = new Size(s.Width, s.Height); break;
				case Color col: r = SD.Color.FromArgb(col.ToArgb()); break;
				case SD.Color col: r = Color.FromArgb(col.ToArgb()); break;
				case Padding p: r = new SWF.Padding(p.Left, p.Top, p.Right, p.Bottom); break;
				case SD.Font f: r = new Font(Create<Font.IHandler>(f)); break;
				case SD.FontFamily f: r = new FontFamily(Create<FontFamily.IHandler>(f)); break;
				case SWF.MouseEventArgs e:
					r = new MouseEventArgs(e.Button == SWF.MouseButtons.Right ? MouseButtons.Alternate : MouseButtons.Primary, Keys.None, new PointF(e.X, e.Y));
					break;
				case Keys k:
					r = (k.HasFlag(Keys.Control) ? SWF.Keys.Control : 0) | (k.HasFlag(Keys.Shift) ? SWF.Keys.Shift : 0)
						| (k.HasFlag(Keys.Alt) ? SWF.Keys.Alt : 0) | (SWF.Keys)Enum.Parse(typeof(SWF.Keys), (k & Keys.KeyMask).ToString());
					break;
				case IConvertible _ when !to.IsEnum && typeof(IConvertible).IsAssignableFrom(to): r = Convert.ChangeType(v, to); break;
				default: r = null; break;
			}
			return to.IsInstanceOfType(r) ? r : throw new InvalidCastException();
		}

		void Wire()
		{
			if (Native is SWF.Control c)
				(c.Tag, _) = (Widget, Widget is Application || c is SWF.RichTextBox ? c.Handle : default);
			if (Native is SWF.ToolStripItem item)
				item.Tag = Widget;
			if (Native is SWF.Form form)
				form.Load += (s, e) => Fit(form, form);
			var callback = (Widget as ICallbackSource)?.Callback;
			foreach (var ev in Native?.GetType().GetEvents() ?? new EventInfo[0])
				if (callback != null && events.TryGetValue(ev.Name, out var on)
					&& callback.GetType().GetInterfaces().Select(i => i.GetMethod(on)).FirstOrDefault(x => x != null) is MethodInfo cm)
					ev.AddEventHandler(Native, Delegate.CreateDelegate(ev.EventHandlerType,
						new Relay { Widget = Widget, Method = cm, Callback = callback }, typeof(Relay).GetMethod(nameof(Relay.Fire))));
		}

		// Mono opens the form at its minimum size and leaves each splitter where it was: each splitter
		// goes to its first panel's preferred width, and the form grows to that panel's preferred height.
		static void Fit(SWF.Control c, SWF.Form form)
		{
			foreach (SWF.Control child in c.Controls)
				Fit(child, form);
			if (!(c is SWF.SplitContainer s) || s.Panel1.Controls.Count == 0)
				return;
			var first = s.Panel1.Controls[0];
			var size = first is SWF.TabControl tabs
				? tabs.TabPages.Cast<SWF.Control>().Select(p => p.Controls[0].PreferredSize + tabs.Size - tabs.DisplayRectangle.Size)
					.Aggregate((a, b) => new SD.Size(Math.Max(a.Width, b.Width), Math.Max(a.Height, b.Height)))
				: first.PreferredSize;
			s.SplitterDistance = size.Width;
			form.Height += Math.Max(0, size.Height - s.Panel1.Height);
		}

		public class Relay
		{
			public Widget Widget;
			public MethodInfo Method;
			public object Callback;

			public void Fire(object sender, EventArgs e) => Method.Invoke(Callback, new[] { Widget, Conv(e, Method.GetParameters()[1].ParameterType) });
		}
	}

	// Mono's NumericUpDown stays "changing text" when its own update leaves the text as it was, and then takes
	// the user's next typing for its own: the value typed is never read. The update's flag is cleared here.
	class Stepper : SWF.NumericUpDown
	{
		protected override void UpdateEditText()
		{
			base.UpdateEditText();
			ChangingText = false;
		}
	}
}
