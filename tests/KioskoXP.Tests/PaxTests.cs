/*
 * Drives the PAX gateway through Form.gw_pax, which takes an operation name and a JSON argument
 * string and answers with JSON, or "" on failure. The terminal's batch and reference numbers last
 * for the whole process, so expected batch numbers are read from a close done first.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace KioskoXP.Tests
{
	public class PaxTests
	{
		/// <summary>
		/// Anonymous objects are serialized with Json.NET into the argument string. JObject.Parse
		/// throws on a "" reply, so FailuresAnswerEmpty calls gw_pax directly.
		/// </summary>
		static JObject Pax(string op, object args)
		{
			return JObject.Parse(BridgeTests.Form.gw_pax(op, JsonConvert.SerializeObject(args)));
		}

		static void Approved(JObject rsp)
		{
			Assert.Equal("000000", (string)rsp["ResultCode"]);
		}

		[Fact]
		public void PaymentsReportsAndBatchClose()
		{
			JObject init = Pax("INIT", new { CommType = "TCP", DestIP = "127.0.0.1", DestPort = "10009", TimeOut = "60000" });
			Assert.Equal("OK", (string)init["Code"]);
			Assert.NotNull(init["SN"]);
			Assert.True(Directory.Exists(Path.GetDirectoryName(BridgeTests.Data) + "/logs"));
			// The close empties the open batch and reports its number N; later totals belong to
			// batch N + 1.
			int batch = (int)Pax("BATCHCLOSE", new { })["BatchNum"] + 1;

			JObject sale = Pax("SALE", new { TenderType = "CREDIT", Amount = "1000", ECRRefNum = "E1", TipRequest = 1 });
			Approved(sale);
			Assert.Equal("1000", (string)sale["ApprovedAmount"]);
			Assert.True(Directory.Exists(BridgeTests.Data + "/sigs"));
			JObject debit = Pax("SALE", new { TenderType = "DEBIT", Amount = "500" });
			Approved(Pax("VOID", new { TenderType = "DEBIT", OrigRefNum = (string)debit["RefNum"] }));
			Approved(Pax("ADJUST", new { TenderType = "CREDIT", Amount = "1200", OrigRefNum = (string)sale["RefNum"] }));
			Approved(Pax("RETURN", new { TenderType = "CREDIT", Amount = "200" }));
			Approved(Pax("ISSUE", new { TenderType = "GIFT", Amount = "300" }));

			JObject total = Pax("LOCALTOTALREPORT", new { });
			// Credit: the sale of 1000 is adjusted to 1200, and the return of 200 counts negative,
			// so two records sum to 1200 − 200 = 1000. Debit: the 500 sale was voided, giving 0
			// records and 0. Gift: one issue of 300.
			Assert.Equal(new[] { batch.ToString(), "2", "1000", "0", "0", "1", "300" },
				new[] { "BatchNum", "CreditCount", "CreditAmount", "DebitCount", "DebitAmount", "GiftCount", "GiftAmount" }.Select(k => (string)total[k]));
			JObject gift = Pax("LOCALTOTALREPORT", new { EDCType = "GIFT" });
			// EDCType GIFT limits the totals to that tender, so the credit fields stay null.
			Assert.Null((string)gift["CreditCount"]);
			Assert.Equal("300", (string)gift["GiftAmount"]);

			JObject detail = Pax("LOCALDETAILREPORT", new { RefNum = (string)sale["RefNum"] });
			// The detail shows the adjusted 1200, not the 1000 sold, and the ECRRefNum E1 given
			// with the sale.
			Assert.Equal(new[] { (string)sale["RefNum"], "SALE", "CREDIT", "1200", "E1" },
				new[] { "ReqRefNum", "PaymentType", "EDCType", "ApprovedAmount", "ECRRefNum" }.Select(k => (string)detail[k]));
			// LastTransaction "1" picks the newest record, the gift ISSUE.
			Assert.Equal("ISSUE", (string)Pax("LOCALDETAILREPORT", new { LastTransaction = "1" })["PaymentType"]);

			JObject close = Pax("BATCHCLOSE", new { });
			Assert.Equal(batch.ToString(), (string)close["BatchNum"]);
			Assert.Equal("1000", (string)close["CreditAmount"]);
			// After the close, the new batch is empty, so its credit count is "0".
			Assert.Equal("0", (string)Pax("LOCALTOTALREPORT", new { })["CreditCount"]);

			Pax("SALE", new { TenderType = "DEBIT", Amount = "700" });
			// ASYNC.BATCHCLOSE answers at once with {"async": op}. ASYNC.RESULT is then polled
			// every 50 ms for up to 10 s until the reply has no "async" key, and that reply holds
			// the close of batch N + 1 with its 700 debit.
			Assert.Equal("ASYNC.BATCHCLOSE", (string)Pax("ASYNC.BATCHCLOSE", new { })["async"]);
			JObject result = Pax("ASYNC.RESULT", new { });
			for (Stopwatch w = Stopwatch.StartNew(); result["async"] != null && w.ElapsedMilliseconds < 10000; result = Pax("ASYNC.RESULT", new { }))
				System.Threading.Thread.Sleep(50);
			Assert.Equal((batch + 1).ToString(), (string)result["BatchNum"]);
			Assert.Equal("700", (string)result["DebitAmount"]);
		}

		[Fact]
		public void FailuresAnswerEmpty()
		{
			// Clearing the static comm field by reflection makes SALE fail with "". The INIT that
			// follows restores it, so the remaining "" replies come from bad JSON, an unknown
			// operation, or a non-numeric TipRequest.
			FieldInfo comm = typeof(Gateway.Pax).GetField("comm", BindingFlags.NonPublic | BindingFlags.Static);
			comm.SetValue(null, null);
			Assert.Equal("", BridgeTests.Form.gw_pax("SALE", "{\"TenderType\":\"CREDIT\",\"Amount\":\"100\"}"));
			Pax("INIT", new { CommType = "TCP" });
			Assert.Equal("", BridgeTests.Form.gw_pax("SALE", "not json"));
			Assert.Equal("", BridgeTests.Form.gw_pax("REFUND", "{\"TenderType\":\"CREDIT\",\"Amount\":\"100\"}"));
			Assert.Equal("", BridgeTests.Form.gw_pax("SALE", "{\"TenderType\":\"CREDIT\",\"Amount\":\"100\",\"TipRequest\":\"yes\"}"));
		}

		[Fact]
		public void TerminalDeclines()
		{
			Pax("INIT", new { CommType = "TCP" });
			// These reach the terminal and come back as declines with a result code other than
			// "000000" and "DECLINED" text, unlike the failures above, which answer "".
			foreach (JObject rsp in new[] {
				Pax("VOID", new { TenderType = "CREDIT", OrigRefNum = "nope" }),
				Pax("SALE", new { Amount = "100" }),
				Pax("LOCALDETAILREPORT", new { RefNum = "nope" }) })
			{
				Assert.NotEqual("000000", (string)rsp["ResultCode"]);
				Assert.StartsWith("DECLINED", (string)rsp["ResultTxt"]);
			}
		}
	}
}
