/*
 * Tests the KioskoXP form's script-facing methods by calling them directly, covering the window
 * modes, the context menu and the filer calls that keep files inside the data folder. One form
 * built with "mini" is shared by the tests here and by PaxTests and PrinterTests. Because of that,
 * and because one test swaps Console.Out, the assembly attribute makes all tests run one at a
 * time.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Melsalio;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KioskoXP.Tests
{
	/// <summary>
	/// Form is a single instance, so state one test leaves on it, such as the window mode, carries
	/// into the next test, whichever class that test is in.
	/// </summary>
	public class BridgeTests
	{
		// The form's data/ lies beside Application.ExecutablePath, the test host's file here.
		internal static readonly KioskoXP Form = new KioskoXP("mini");
		internal static readonly string Data = Path.GetDirectoryName(Application.ExecutablePath) + "/data";

		[Fact]
		public void StartsOnTheKioskPageOverHttps()
		{
			// Mono's WebBrowser has no engine to report its Url; the form writes the one it opens.
			TextWriter stdout = Console.Out;
			// Console output is captured only while the form is built, so the trimmed text holds
			// just the address it writes when opening; the finally restores Console.Out even if
			// construction throws.
			StringWriter output = new StringWriter();
			Console.SetOut(output);
			try
			{
				using (KioskoXP form = new KioskoXP("mini"))
					Assert.Same(form, ((WebBrowser)form.Controls[0]).ObjectForScripting);
			}
			finally { Console.SetOut(stdout); }
			Assert.Equal("https://kiosk.example/1.8/mini.html", output.ToString().Trim());
		}

		[Fact]
		public void ScreenModes()
		{
			// Each mode is asserted right after it is set. When maximized is reached from
			// minimized, the border must be FixedDialog again, not the None that fullscreen set
			// earlier.
			Form.melsalio_shell_screen("fullscreen");
			Assert.True(Form.TopMost);
			Assert.Equal(FormBorderStyle.None, Form.FormBorderStyle);
			Assert.Equal(FormWindowState.Maximized, Form.WindowState);
			Form.melsalio_shell_screen("normal");
			Assert.False(Form.TopMost);
			Assert.Equal(FormWindowState.Normal, Form.WindowState);
			Form.melsalio_shell_screen("minimized");
			Assert.Equal(FormWindowState.Minimized, Form.WindowState);
			Form.melsalio_shell_screen("maximized");
			Assert.Equal(FormWindowState.Maximized, Form.WindowState);
			Assert.Equal(FormBorderStyle.FixedDialog, Form.FormBorderStyle);
			Assert.Equal("NOTUSED", Form.kiosko_muid());
		}

		[Fact]
		public void ContextMenuTogglesFullscreenAndMinimizes()
		{
			// Starting from normal makes the first fullscreen click turn fullscreen on and the
			// second turn it off, back to the FixedDialog border.
			Form.melsalio_shell_screen("normal");
			// The menu is shown at the form's origin so its items can be clicked, and it is closed
			// at the end so the shared form is left without an open menu.
			Form.ContextMenuStrip.Show(Form, Point.Empty);
			Assert.Equal(new[] { "fullscreen", "minimize", "reload", "exit" }, new[] { 0, 1, 2, 3 }.Select(i => Form.ContextMenuStrip.Items[i].Name));
			Form.ContextMenuStrip.Items["fullscreen"].PerformClick();
			Assert.Equal(FormBorderStyle.None, Form.FormBorderStyle);
			Form.ContextMenuStrip.Items["fullscreen"].PerformClick();
			Assert.Equal(FormBorderStyle.FixedDialog, Form.FormBorderStyle);
			Form.ContextMenuStrip.Items["minimize"].PerformClick();
			Assert.Equal(FormWindowState.Minimized, Form.WindowState);
			Form.ContextMenuStrip.Close();
		}

		[Fact]
		public void FilerWritesAndReadsUnderData()
		{
			Assert.True(Form.melsalio_filer_write("note.txt", "hola"));
			Assert.Equal("hola", File.ReadAllText(Data + "/note.txt"));
			Assert.Equal("hola", Form.melsalio_filer_read("note.txt"));
			// A missing file inside data reads as "", while a path leaving data reads as null
			// (next test), so callers can tell the two apart.
			Assert.Equal("", Form.melsalio_filer_read("missing.txt"));
		}

		[Fact]
		public void FilerRefusesPathsOutOfData()
		{
			// A "../" name is refused: the write returns false, creates nothing beside data, and
			// the read gives null.
			Assert.False(Form.melsalio_filer_write("../escaped.txt", "x"));
			Assert.False(File.Exists(Data + "/../escaped.txt"));
			Assert.Null(Form.melsalio_filer_read("../escaped.txt"));
		}

		[Fact]
		public void FilerCopiesAndDeletes()
		{
			string from = Data + "/from.txt", to = Data + "/to.txt";
			Form.melsalio_filer_write("from.txt", "copy me");
			// The target is filled first so Copy must overwrite an existing file; copying a source
			// that does not exist returns false.
			File.WriteAllText(to, "old");
			Assert.True(Filer.Copy(from, to));
			Assert.Equal("copy me", File.ReadAllText(to));
			Assert.False(Filer.Copy(Data + "/none.txt", to));
			Filer.Delete(to);
			Assert.False(File.Exists(to));
		}
	}
}
