// Stand-in for PAX's POSLink SDK and the payment terminal behind it (a device that can't be had
// here): only the types and members that src/Gateway/Pax.cs uses, written from those calls. One
// terminal, held in memory for the process, answers every PosLink; amounts are strings of cents.

#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;

#endregion

namespace POSLink
{
	/// <summary>
	/// ProcessTrans takes the first non-null request among ManageRequest, PaymentRequest,
	/// ReportRequest and BatchRequest. It gives ERROR when CommSetting or every request is null, or
	/// when the TransType is unknown. Otherwise it answers under one static lock. Payments add,
	/// void or adjust records in a static batch, reports read that batch, and a batch close totals
	/// it, clears it and advances the batch number.
	/// </summary>
	public enum ProcessTransResultCode { OK, ERROR }

	public class ProcessTransResult { public ProcessTransResultCode Code; }

	public class CommSetting { public string TimeOut, CommType, DestIP, DestPort, SerialPort; }

	public class LogManagement { public string LogFilePath; }

	// A TransType that its Parse method does not know is -1, and the terminal refuses it.
	public abstract class Request
	{
		public int TransType;
		internal abstract string[] Types { get; }
		public int ParseTransType (string type) { return Array.IndexOf(Types, type); }
	}

	public class ManageRequest : Request
	{
		internal override string[] Types { get { return new[] { "INIT" }; } }
	}

	public class BatchRequest : Request
	{
		internal override string[] Types { get { return new[] { "BATCHCLOSE" }; } }
	}

	public class PaymentRequest : Request
	{
		public int TenderType;
		public string ECRRefNum, Amount, TipAmt, TaxAmt, CashBackAmt, SurchargeAmt, SigSavePath, ExtData, OrigRefNum;
		internal override string[] Types { get { return new[] { "SALE", "RETURN", "VOID", "ADJUST", "ISSUE" }; } }
		public int ParseTenderType (string type) { return Array.IndexOf(PosLink.Tenders, type); }
	}

	public class ReportRequest : Request
	{
		// An EDCType of -1 (none given) reports every tender.
		public int EDCType;
		public string LastTransaction, RefNum, ECRRefNum;
		internal override string[] Types { get { return new[] { "LOCALTOTALREPORT", "LOCALDETAILREPORT" }; } }
		public int ParseEDCType (string type) { return Array.IndexOf(PosLink.Tenders, type); }
	}

	public class Response { public string ResultCode, ResultTxt; }

	public class ManageResponse : Response { public string SN; }

	public class BatchResponse : Response
	{
		public string BatchNum, CreditCount, CreditAmount, DebitCount, DebitAmount, EBTCount, EBTAmount, GiftCount, GiftAmount;
	}

	public class ReportResponse : BatchResponse
	{
		public string PaymentType, EDCType, Timestamp, RefNum, ECRRefNum, ApprovedAmount, BogusAccountNum, CardType, AuthCode, ExtData;
	}

	public class PaymentResponse : Response
	{
		public string Timestamp, RefNum, ApprovedAmount, BogusAccountNum, CardType, AuthCode, SigFileName, SignData, RemainingBalance, ExtraBalance, ExtData;
	}

	public class PosLink
	{
		public CommSetting CommSetting;
		public LogManagement LogManageMent;
		public ManageRequest ManageRequest;
		public ManageResponse ManageResponse;
		public PaymentRequest PaymentRequest;
		public PaymentResponse PaymentResponse;
		public ReportRequest ReportRequest;
		public ReportResponse ReportResponse;
		public BatchRequest BatchRequest;
		public BatchResponse BatchResponse;

		internal static readonly string[] Tenders = { "CREDIT", "DEBIT", "EBT", "GIFT" };

		private class Record { public string Type, RefNum, ECRRefNum, Timestamp; public int Tender; public long Amount; }

		// The terminal: its open batch, shared by every PosLink and guarded by the lock.
		private static readonly object terminal = new object();
		private static readonly List<Record> batch = new List<Record>();
		private static int batchNum = 1, refNum = 0;

		public ProcessTransResult ProcessTrans ()
		{
			ProcessTransResult result = new ProcessTransResult();
			result.Code = ProcessTransResultCode.ERROR;
			Request req = (Request)ManageRequest ?? (Request)PaymentRequest ?? (Request)ReportRequest ?? BatchRequest;
			// CommSetting is only checked for null here and no connection is opened, unlike the
			// SDK, which sends the request to the terminal that CommSetting names.
			if (CommSetting == null || req == null || req.TransType < 0) return result;
			lock (terminal)
			{
				if (req == ManageRequest) ManageResponse = new ManageResponse { SN = "STANDIN00001" };
				if (req == PaymentRequest) PaymentResponse = Pay(PaymentRequest);
				if (req == ReportRequest) ReportResponse = Report(ReportRequest);
				if (req == BatchRequest)
				{
					BatchResponse = Totals(new BatchResponse(), -1);
					batch.Clear();
					batchNum++;
				}
			}
			result.Code = ProcessTransResultCode.OK;
			return result;
		}

		private static T Approve<T> (T rsp) where T : Response
		{
			rsp.ResultCode = "000000";
			rsp.ResultTxt = "OK";
			return rsp;
		}

		private static T Decline<T> (T rsp, string why) where T : Response
		{
			rsp.ResultCode = "100001";
			rsp.ResultTxt = "DECLINED: " + why;
			return rsp;
		}

		private static PaymentResponse Pay (PaymentRequest req)
		{
			PaymentResponse rsp = new PaymentResponse();
			string type = req.Types[req.TransType];
			long amount = 0;
			if (req.TenderType < 0) return Decline(rsp, "UNKNOWN TENDER TYPE");
			if (type != "VOID" && !long.TryParse(req.Amount, out amount)) return Decline(rsp, "INVALID AMOUNT");
			Record rec;
			if (type == "VOID" || type == "ADJUST")
			{
				rec = batch.Find(r => r.RefNum == req.OrigRefNum);
				if (rec == null) return Decline(rsp, "ORIGINAL TRANSACTION NOT FOUND");
				if (type == "VOID") batch.Remove(rec);
				else rec.Amount = amount;
			}
			else
			{
				rec = new Record { Type = type, RefNum = (++refNum).ToString(), ECRRefNum = req.ECRRefNum, Tender = req.TenderType, Amount = amount, Timestamp = DateTime.Now.ToString("yyyyMMddHHmmss") };
				batch.Add(rec);
			}
			rsp.Timestamp = DateTime.Now.ToString("yyyyMMddHHmmss");
			rsp.RefNum = rec.RefNum;
			rsp.ApprovedAmount = req.Amount;
			return Approve(rsp);
		}

		private static ReportResponse Report (ReportRequest req)
		{
			ReportResponse rsp = new ReportResponse();
			if (req.TransType == 0) return Totals(rsp, req.EDCType);
			Record rec = "1".Equals(req.LastTransaction) ? batch.LastOrDefault()
				: batch.Find(r => (req.RefNum != null && r.RefNum == req.RefNum) || (req.ECRRefNum != null && r.ECRRefNum == req.ECRRefNum));
			if (rec == null) return Decline(rsp, "TRANSACTION NOT FOUND");
			rsp.PaymentType = rec.Type;
			rsp.EDCType = Tenders[rec.Tender];
			rsp.Timestamp = rec.Timestamp;
			rsp.RefNum = rec.RefNum;
			rsp.ECRRefNum = rec.ECRRefNum;
			rsp.ApprovedAmount = rec.Amount.ToString();
			return Approve(rsp);
		}

		// The count and sum of each tender in the open batch, or of edcType's alone; a RETURN counts
		// against its tender's sum.
		private static T Totals<T> (T rsp, int edcType) where T : BatchResponse
		{
			string[] count = new string[Tenders.Length], sum = new string[Tenders.Length];
			for (int i = 0; i < Tenders.Length; i++)
			{
				if (edcType >= 0 && edcType != i) continue;
				List<Record> recs = batch.FindAll(r => r.Tender == i);
				count[i] = recs.Count.ToString();
				sum[i] = recs.Sum(r => r.Type == "RETURN" ? -r.Amount : r.Amount).ToString();
			}
			rsp.BatchNum = batchNum.ToString();
			rsp.CreditCount = count[0]; rsp.CreditAmount = sum[0];
			rsp.DebitCount = count[1]; rsp.DebitAmount = sum[1];
			rsp.EBTCount = count[2]; rsp.EBTAmount = sum[2];
			rsp.GiftCount = count[3]; rsp.GiftAmount = sum[3];
			return Approve(rsp);
		}
	}
}
