/*
 * Forwards operations to a payment terminal through the POSLink library and answers each with a
 * JSON string, or "" when anything fails. A first INIT call builds the connection and log settings
 * and stores them in static fields. Every later call builds a fresh PosLink from those fields,
 * fills one request type chosen by the op name, runs ProcessTrans and copies chosen response
 * fields into the JSON. ASYNC.BATCHCLOSE runs the batch close on a new thread that writes a shared
 * result string, which ASYNC.RESULT reads back.
 */
#region Using Directives

using System;
using System.IO;
using System.Threading;
using POSLink;
using Newtonsoft.Json.Linq;

#endregion

namespace Gateway
{
	/// <summary>
	/// The static fields below carry state from INIT to every later Send, and root must be set
	/// before INIT or a credit SALE, since the log and signature folders are built under it.
	/// </summary>
	public static class Pax
	{
		// * parameter may be non-existent, null or empty string ""
		// Return: object
		// Invalid: returns ""
		public static string Send (string op, string args)
		{
			// Any exception, such as args that are not a JSON object or a null op, is printed and
			// turns into "" at the end of the method.
			try
			{
				JObject jargs = JObject.Parse(args);
				JObject result = new JObject();

				if (op.Equals("INIT"))
				{
					// INIT replaces the shared settings, and only the keys present in args are
					// copied onto the new CommSetting.
					comm = new CommSetting();
					if (jargs["TimeOut"] != null) comm.TimeOut = (string)jargs["TimeOut"];
					if (jargs["CommType"] != null) comm.CommType = (string)jargs["CommType"];
					if (jargs["DestIP"] != null) comm.DestIP = (string)jargs["DestIP"];
					if (jargs["DestPort"] != null) comm.DestPort = (string)jargs["DestPort"];
					if (jargs["SerialPort"] != null) comm.SerialPort = (string)jargs["SerialPort"];
					log = new LogManagement();
					log.LogFilePath = root+"/logs";
					if (!Directory.Exists(log.LogFilePath)) Directory.CreateDirectory(log.LogFilePath);
				}

				// A new PosLink per call keeps the request and response objects of one call from
				// reaching the next, while the connection and log settings are shared.
				PosLink p = new PosLink();
				p.CommSetting = comm;
				p.LogManageMent = log;

				if (op.Equals("INIT"))
				{
					ManageRequest mr = new ManageRequest();
					mr.TransType = mr.ParseTransType("INIT");
					p.ManageRequest = mr;
					// The INIT answer holds the result code as enum text, for example
					// {"Code":"OK"}, plus SN when the manage response carries one.
					ProcessTransResult r = p.ProcessTrans();

					result.Add("Code", r.Code.ToString());
					if (p.ManageResponse != null && p.ManageResponse.SN != null) result.Add("SN", p.ManageResponse.SN);
					return result.ToString();
				}

				// The batch close runs on a background thread; until it finishes, ASYNC.RESULT
				// returns the {"async": op} placeholder, then the full result, or "" on failure.
				if (op.Equals("ASYNC.BATCHCLOSE"))
				{
					// The placeholder is stored before the thread starts, so an ASYNC.RESULT right
					// after sees it rather than the previous batch result.
					result.Add("async", op);
					async_Result = result.ToString();
					Thread thread = new Thread(async_BatchClose);
					thread.Start();
					return async_Result;
				}

				// Before any asynchronous batch close this answers the field's initial "".
				if (op.Equals("ASYNC.RESULT")) return async_Result;

				if (op.Equals("LOCALTOTALREPORT"))
				{
					ReportRequest r = new ReportRequest();
					r.TransType = r.ParseTransType(op);
					// A missing EDCType key passes null to ParseEDCType.
					r.EDCType = r.ParseEDCType(jargs.Value<string>("EDCType"));
					p.ReportRequest = r;
					ProcessTransResult ptr = p.ProcessTrans();
					// A failed transport and a response without ResultCode both answer "", the
					// same as an exception.
					if (ptr.Code != ProcessTransResultCode.OK) return "";
					ReportResponse rsp = p.ReportResponse;
					if (rsp == null || rsp.ResultCode == null) return "";

					result.Add("ResultCode", rsp.ResultCode);
					result.Add("ResultTxt", rsp.ResultTxt);
					result.Add("BatchNum", rsp.BatchNum);
					result.Add("CreditCount", rsp.CreditCount);
					result.Add("CreditAmount", rsp.CreditAmount);
					result.Add("DebitCount", rsp.DebitCount);
					result.Add("DebitAmount", rsp.DebitAmount);
					result.Add("EBTCount", rsp.EBTCount);
					result.Add("EBTAmount", rsp.EBTAmount);
					result.Add("GiftCount", rsp.GiftCount);
					result.Add("GiftAmount", rsp.GiftAmount);
					return result.ToString();
				}

				if (op.Equals("LOCALDETAILREPORT"))
				{
					ReportRequest r = new ReportRequest();
					r.TransType = r.ParseTransType(op);
					r.EDCType = r.ParseEDCType(jargs.Value<string>("EDCType"));
					if (jargs["LastTransaction"] != null) r.LastTransaction = (string)jargs["LastTransaction"];
					if (jargs["RefNum"] != null)
					{
						string RefNum = (string)jargs["RefNum"];
						r.RefNum = RefNum;
						// The requested reference number is echoed as ReqRefNum, apart from the
						// RefNum that the terminal returns.
						result.Add("ReqRefNum", RefNum);
					}
					if (jargs["ECRRefNum"] != null) r.ECRRefNum = (string)jargs["ECRRefNum"];

					p.ReportRequest = r;
					ProcessTransResult ptr = p.ProcessTrans();
					if (ptr.Code != ProcessTransResultCode.OK) return "";
					ReportResponse rsp = p.ReportResponse;
					if (rsp == null || rsp.ResultCode == null) return "";

					result.Add("ResultCode", rsp.ResultCode);
					result.Add("ResultTxt", rsp.ResultTxt);
					result.Add("PaymentType", rsp.PaymentType);
					result.Add("EDCType", rsp.EDCType);
					result.Add("Timestamp", rsp.Timestamp);
					result.Add("RefNum", rsp.RefNum);
					result.Add("ECRRefNum", rsp.ECRRefNum);
					result.Add("ApprovedAmount", rsp.ApprovedAmount);
					result.Add("BogusAccountNum", rsp.BogusAccountNum);
					result.Add("CardType", rsp.CardType);
					result.Add("AuthCode", rsp.AuthCode);
					result.Add("ExtData", rsp.ExtData);
					return result.ToString();
				}

				// The synchronous batch close runs on the calling thread and blocks until the
				// terminal answers.
				if (op.Equals("BATCHCLOSE")) return BatchClose();

				// Every op not handled above is treated as a payment transaction type and is
				// passed to ParseTransType as it stands.
				PaymentRequest req = new PaymentRequest();
				req.TransType = req.ParseTransType(op);
				req.TenderType = req.ParseTenderType(jargs.Value<string>("TenderType"));
				if (jargs["ECRRefNum"] != null) req.ECRRefNum = (string)jargs["ECRRefNum"];
				if (op.Equals("SALE"))
				{
					req.Amount = jargs.Value<string>("Amount");
					if (jargs["TipAmt"] != null) req.TipAmt = (string)jargs["TipAmt"];
					if (jargs["TaxAmt"] != null) req.TaxAmt = (string)jargs["TaxAmt"];
					if (jargs["CashBackAmt"] != null) req.CashBackAmt = (string)jargs["CashBackAmt"];
					if (jargs["SurchargeAmt"] != null) req.SurchargeAmt = (string)jargs["SurchargeAmt"];
					string extData = "";
					// Only a SALE whose TenderType is exactly "CREDIT" gets a signature folder and
					// the three signature tags.
					if ("CREDIT".Equals(jargs.Value<string>("TenderType")))
					{
						req.SigSavePath = root+"/data/sigs";
						if (!Directory.Exists(req.SigSavePath)) Directory.CreateDirectory(req.SigSavePath);
						extData += "<SignatureCapture>1</SignatureCapture><SignUploadFlag>1</SignUploadFlag><GetSign>1</GetSign>";
					}
					// TipRequest is cast to int, so a non-integer value throws and Send answers
					// "". For example, credit with TipRequest 1 gives the signature tags followed
					// by <TipRequest>1</TipRequest>.
					if (jargs["TipRequest"] != null) extData += "<TipRequest>"+((int)jargs["TipRequest"])+"</TipRequest>";
					req.ExtData = extData;
				}
				// VOID names the original transaction only, while ADJUST also sends the new
				// amount.
				if (op.Equals("VOID")) req.OrigRefNum = jargs.Value<string>("OrigRefNum");
				if (op.Equals("ADJUST"))
				{
					req.Amount = jargs.Value<string>("Amount");
					req.OrigRefNum = jargs.Value<string>("OrigRefNum");
				}
				if (op.Equals("RETURN")) req.Amount = jargs.Value<string>("Amount");
				if (op.Equals("ISSUE")) req.Amount = jargs.Value<string>("Amount");

				p.PaymentRequest = req;
				ProcessTransResult res = p.ProcessTrans();
				if (res.Code != ProcessTransResultCode.OK) return "";
				PaymentResponse rsp1 = p.PaymentResponse;
				if (rsp1 == null || rsp1.ResultCode == null) return "";

				result.Add("ResultCode", rsp1.ResultCode);
				result.Add("ResultTxt", rsp1.ResultTxt);
				result.Add("Timestamp", rsp1.Timestamp);
				result.Add("RefNum", rsp1.RefNum);
				result.Add("ApprovedAmount", rsp1.ApprovedAmount);
				result.Add("BogusAccountNum", rsp1.BogusAccountNum);
				result.Add("CardType", rsp1.CardType);
				result.Add("AuthCode", rsp1.AuthCode);
				result.Add("SigFileName", rsp1.SigFileName);
				result.Add("SignData", rsp1.SignData);
				result.Add("RemainingBalance", rsp1.RemainingBalance);
				result.Add("ExtraBalance", rsp1.ExtraBalance);
				result.Add("ExtData", rsp1.ExtData);
				return result.ToString();
			}
			catch (Exception e) { Console.WriteLine(e.StackTrace); }
			return "";
		}

		/// <summary>
		/// The synchronous and asynchronous paths share this method. When ProcessTrans is not OK it
		/// answers "{}", an empty JSON object, not "".
		/// </summary>
		private static string BatchClose()
		{
			PosLink p = new PosLink();
			p.CommSetting = comm;
			p.LogManageMent = log;
			BatchRequest req = new BatchRequest();
			req.TransType = req.ParseTransType("BATCHCLOSE");

			p.BatchRequest = req;

			JObject result = new JObject();
			ProcessTransResult res = p.ProcessTrans();

			if (res.Code == ProcessTransResultCode.OK)
			{
				BatchResponse rsp = p.BatchResponse;
				result.Add("ResultCode", rsp.ResultCode);
				result.Add("ResultTxt", rsp.ResultTxt);
				result.Add("BatchNum", rsp.BatchNum);
				result.Add("CreditCount", rsp.CreditCount);
				result.Add("CreditAmount", rsp.CreditAmount);
				result.Add("DebitCount", rsp.DebitCount);
				result.Add("DebitAmount", rsp.DebitAmount);
				result.Add("GiftCount", rsp.GiftCount);
				result.Add("GiftAmount", rsp.GiftAmount);
			}
			return result.ToString();
		}

		// A failure on the background thread answers "", as Send does.
		private static void async_BatchClose()
		{
			// The finished result replaces the placeholder, and ASYNC.RESULT then returns it.
			try { async_Result = BatchClose(); }
			catch (Exception e) { Console.WriteLine(e.StackTrace); async_Result = ""; }
		}

		/// <summary>
		/// Base directory for the logs and data/sigs folders, set by the host.
		/// </summary>
		public static string root = null;
		private static CommSetting comm = null;
		private static LogManagement log = null;
		/// <summary>
		/// Shared by the worker thread and ASYNC.RESULT callers.
		/// </summary>
		private static string async_Result = "";
	}
}
