/*
 * Runs a MainForm in an Eto application on the WinForms platform.
 */
using System;
using Eto.Forms;

namespace Ed.Eto.TestUI
{
	public static class Program
	{
		[STAThread]
		public static void Main()
		{
			new Application(global::Eto.Platforms.WinForms).Run(new MainForm());
		}
	}
}
