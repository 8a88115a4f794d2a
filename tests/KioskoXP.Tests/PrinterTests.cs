/*
 * Prints through Form.melsalio_print to the "receipt" queue and reads back only the bytes appended
 * to the Receipt file after its length was noted before the job.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace KioskoXP.Tests
{
	// The stand-in receipt printer: the CUPS raw queue "receipt", whose listener appends every job to
	// this file (.ci/run and the README set it up).
	public class PrinterTests
	{
		const string Receipt = "/tmp/kioskoxp-receipt.prn";

		/// <summary>
		/// Polls every 100 ms for up to 15 s, decoding the bytes after the offset from as UTF-8,
		/// until expected appears. On timeout it returns what it has, and the caller's assert
		/// fails.
		/// </summary>
		static string Printed(long from, string expected)
		{
			string text = "";
			for (Stopwatch w = Stopwatch.StartNew(); !text.Contains(expected) && w.ElapsedMilliseconds < 15000; Thread.Sleep(100))
			{
				byte[] bytes = File.ReadAllBytes(Receipt);
				text = Encoding.UTF8.GetString(bytes, (int)from, bytes.Length - (int)from);
			}
			return text;
		}

		[Fact]
		public void ListsTheReceiptPrinter()
		{
			Assert.Contains("receipt", BridgeTests.Form.melsalio_print_list().Split('|'));
		}

		[Fact]
		public void RawTextReachesThePrinter()
		{
			string text = "RAW Año " + Guid.NewGuid() + "\n";
			long from = new FileInfo(Receipt).Length;
			Assert.True(BridgeTests.Form.melsalio_print("receipt", "raw", text));
			// The raw text, including "Año", must arrive byte for byte as UTF-8.
			Assert.Equal(text, Printed(from, text));
		}

		[Fact]
		public void DocumentReachesThePrinter()
		{
			long from = new FileInfo(Receipt).Length;
			Assert.True(BridgeTests.Form.melsalio_print("receipt", "reg", "Gracias"));
			// A "reg" job is expected to arrive as PostScript, so the test waits for its %%EOF
			// marker rather than for the text.
			Assert.StartsWith("%!PS", Printed(from, "%%EOF"));
		}

		[Fact]
		public void UnknownPrinterIsRefused()
		{
			Assert.False(BridgeTests.Form.melsalio_print("nowhere", "raw", "x"));
			Assert.False(BridgeTests.Form.melsalio_print("nowhere", "reg", "x"));
		}
	}
}
