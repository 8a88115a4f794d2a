#region Using Directives

using System;
using System.Drawing;
using System.Runtime.InteropServices;

#endregion

namespace Melsalio
{
	public static class Printer
	{
		// Structure and API declarations:
		[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi)] public class DOCINFOA
		{
			[MarshalAs(UnmanagedType.LPStr)] public string pDocName;
			[MarshalAs(UnmanagedType.LPStr)] public string pOutputFile;
			[MarshalAs(UnmanagedType.LPStr)] public string pDataType;
		}

		[DllImport("winspool.drv", EntryPoint="OpenPrinterA", SetLastError=true, CharSet=CharSet.Ansi, ExactSpelling=true, CallingConvention=CallingConvention.StdCall)]
		public static extern bool OpenPrinter([MarshalAs(UnmanagedType.LPStr)] string szPrinter, out IntPtr hPrinter, IntPtr pd);

		[DllImport("winspool.drv", EntryPoint="ClosePrinter", SetLastError=true, ExactSpelling=true, CallingConvention=CallingConvention.StdCall)]
		public static extern bool ClosePrinter(IntPtr hPrinter);

		[DllImport("winspool.drv", EntryPoint="StartDocPrinterA", SetLastError=true, CharSet=CharSet.Ansi, ExactSpelling=true, CallingConvention=CallingConvention.StdCall)]
		public static extern bool StartDocPrinter(IntPtr hPrinter, Int32 level, [In, MarshalAs(UnmanagedType.LPStruct)] DOCINFOA di);

		[DllImport("winspool.drv", EntryPoint="EndDocPrinter", SetLastError=true, ExactSpelling=true, CallingConvention=CallingConvention.StdCall)]
		public static extern bool EndDocPrinter(IntPtr hPrinter);

		[DllImport("winspool.drv", EntryPoint="StartPagePrinter", SetLastError=true, ExactSpelling=true, CallingConvention=CallingConvention.StdCall)]
		public static extern bool StartPagePrinter(IntPtr hPrinter);

		[DllImport("winspool.drv", EntryPoint="EndPagePrinter", SetLastError=true, ExactSpelling=true, CallingConvention=CallingConvention.StdCall)]
		public static extern bool EndPagePrinter(IntPtr hPrinter);

		[DllImport("winspool.drv", EntryPoint="WritePrinter", SetLastError=true, ExactSpelling=true, CallingConvention=CallingConvention.StdCall)]
		public static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, Int32 dwCount, out Int32 dwWritten);

		public static string List()
		{
			// Printer names are joined with "|"; an empty string means no printers are installed.
			string names = "";
			foreach (string name in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
			{
				if (names.Length > 0) names+="|";
				names+=name;
			}
			return names;
		}

		public static bool PrintRaw (string name, string printer, string text)
		{
			bool bSuccess=false; // Assume failure unless you specifically succeed.
			IntPtr hPrinter=new IntPtr(0);
			// Each step runs only if the one before succeeded, and every started stage is ended in
			// reverse order: page, document, then the handle.
			if (OpenPrinter(printer, out hPrinter, IntPtr.Zero))
			{
				DOCINFOA di=new DOCINFOA();
				di.pDocName=name;
				// RAW hands the bytes to the spooler unchanged, so the text must already be in the
				// printer's own command language.
				di.pDataType="RAW";
				// Start a document.
				if (StartDocPrinter(hPrinter, 1, di))
				{
					// Start a page.
					if (StartPagePrinter(hPrinter))
					{
						// Write your bytes.
						IntPtr pBytes = Marshal.StringToCoTaskMemAnsi(text);
						Int32 dwBytesWritten=0;
						// The count is the ANSI buffer's length in bytes, in the encoding that
						// StringToCoTaskMemAnsi uses, so no byte of a multibyte character is cut off.
						bSuccess=WritePrinter(hPrinter, pBytes, System.Text.Encoding.Default.GetByteCount(text), out dwBytesWritten);
						Marshal.FreeCoTaskMem(pBytes);
						EndPagePrinter(hPrinter);
					}
					EndDocPrinter(hPrinter);
				}
				ClosePrinter(hPrinter);
			}
			// The error code is read after the End and Close calls, so it may reflect a later call
			// rather than the one that failed.
			if (bSuccess == false) Console.WriteLine("Print, Error "+Marshal.GetLastWin32Error());
			return bSuccess;
		}

		/// <summary>
		/// Prints the text on the printer as a document with that name; false when the printer isn't
		/// installed.
		/// </summary>
		public static bool PrintDocument (string name, string printer, string text)
		{
			// Mono throws on a PrinterName that isn't installed, so it is looked up first.
			if (Array.IndexOf(List().Split('|'), printer) < 0) return false;
			System.Drawing.Printing.PrintDocument doc = new System.Drawing.Printing.PrintDocument();
			doc.DocumentName = name;
			doc.PrinterSettings.PrinterName = printer;
			doc.PrintPage += (sender, e) =>
			{
				using (Font font = new Font(FontFamily.GenericMonospace, 10))
					e.Graphics.DrawString(text, font, Brushes.Black, e.MarginBounds);
			};
			doc.Print();
			return true;
		}
	}
}
