/*
 * Closes a fiscal receipt on an RT printer by sending text frames over MyConnection.
 * CloseFiscalBill orders the payment list, adding a zero payment when it is empty, and maps each
 * payment to a printer type and index. It then sends one total or item-adjustment frame per
 * payment, adds an optional lottery code, and calls PerformClosingBillFinalOperations, which sends
 * the close frame and yields the bill number. Closing makes at most three attempts and checks the
 * printer status after each error reply; when the attempts run out, forceClosing voids the ticket
 * if it can read the subtotal and tries to close again. SetDateTime keeps the RT clock within five
 * minutes of the system clock, and OpenFiscalDay records the closing number before unlocking the
 * printer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using TCPOS.Debug;
using TCPOS.DbHelper;
using TCPOS.FrontEnd.BusinessLogic;
using TCPOS.FrontEnd.DataClasses;
using TCPOS.FrontEnd.Devices;
using TCPOS.FrontEnd.Devices.FiscalPrinters;
using TCPOS.FrontEnd.Devices.Interfaces;
using TCPOS.FrontEnd.Devices.SharedInterfaces;
using TCPOS.FrontEnd.Drivers;
using TCPOS.FrontEnd.UserInterface.Panel;
using TCPOS.FrontEnd.Images;
using TCPOS.FrontEnd.SharedClasses;
using TCPOS.Translation;
using TCPOS.FrontEnd.UserInterface.Panel.GroupManagement;
using FiscalPrinterEpsonFP90III.Enums;

namespace FiscalPrinterEpsonFP90III
{
	public partial class FiscalDevice : FiscalPrinterBase, IDrawer, IDisplay, ISlipPrinter
	{
		/// <summary>
		/// This method must close the FiscalDayTransactions and print the Fiscal bill. It always print the TransNumber or 0 if no TransNumber is printed.
		/// </summary>
		/// <returns>the ticket printed fiscalticketnumber or 0 if no fiscal ticket is printed</returns>
		protected override int CloseFiscalBill()
		{
			// If the transaction does not have payment methods, add a cash payment method with zero value.
			// The RT closes the fiscal ticket and releases the document without printing the ticket if there is a net value or payment methods.
			// Therefore, even if the transaction does not have liquidity, I enter a payment in cash with zero value so that the RT else it stays in a state of error.
			if (this.payments.Count == 0)
			{
				// With an empty list, the zero payment's kind follows the flags set earlier:
				// foundScontoAPagareBuoniMultiuso wins over foundNonRiscosso, and cash is used
				// when neither is set.
				if (foundScontoAPagareBuoniMultiuso)
				{
					this.payments.Add(new TmpPayment("voucher", "Buono Reso", 0m, (int)RTPaymentsTypeEnum.ScontoAPagareBuoniMultiuso));
				}
				else if (foundNonRiscosso)
				{
					this.payments.Add(new TmpPayment("debitor", "debitor", 0m, (int)RTPaymentsTypeEnum.NonRiscosso));
				}
				else
				{
					this.payments.Add(new TmpPayment("cash", "Contanti", 0m));
				}
				// A negative subtotal with no payments calls SwitchToCreditNote, which does
				// nothing in this class unless a subclass overrides it.
				if (_subtotal < 0)
					SwitchToCreditNote();
			}

			// Payments with a higher PaymentType value are sent first; OrderByDescending is
			// stable, so payments with equal values keep their original order.
			payments = payments.OrderByDescending(x => x.PaymentType).ToList();

			SendBarcodesESCCommand();

			// cnt is the 1-based position of the current payment. It detects the last payment (cnt
			// == payments.Count) and the case where exactly one payment follows.
			int cnt = 0;
			foreach (TmpPayment pay in payments)
			{
				int iType = 0;
				cnt++;

				// Although there are payments in the liquidity transaction, some suppliers will need the payment 00.
				if (pay.Amount <= 0 && !foundScontoAPagareBuoniMultiuso && !foundNonRiscosso)
				{
					iType = 0;
				}
				else
				{
					// Enum kinds take priority and yield the intermediate codes 500, 503, 600 and
					// 601, which the version-gated block turns into a type and index. Other
					// payments map by their string Type, and an unknown string leaves iType at 0.
					switch ((RTPaymentsTypeEnum)pay.PaymentType)
					{
						case RTPaymentsTypeEnum.NonRiscosso:
							iType = 500;
							break;
						case RTPaymentsTypeEnum.NonRiscossoSegueFattura:
							iType = 503;
							break;
						case RTPaymentsTypeEnum.ScontoAPagare:
							iType = 600;
							break;
						case RTPaymentsTypeEnum.ScontoAPagareBuoniMultiuso:
							iType = 601;
							break;
						case RTPaymentsTypeEnum.Ticket:
							iType = 3;
							break;
						default:
						{
							switch (pay.Type)
							{
								case "cash":
									iType = 0;
									break;
								case "currency":
									iType = 0;
									break;
								case "creditcard":
									iType = 2;
									break;
								case "cheque":
									iType = 1;
									break;
								case "voucher":
								case "debitor":
								case "subsidy":
								case "customercard":
									iType = 3;
									break;
							}

							break;
						}
					}
				}

				// Frame defaults are index 1 and justification 1. tipoApplicr becomes 1 once the
				// payment has gone out as an item adjustment, which stops the generic total frame
				// from being sent for it.
				int nInd = 1;
				int nJust = 1;
				int tipoApplicr = 0;
				string commentPay = string.Empty;

				if (!string.IsNullOrEmpty(MyInstance.TRType))
				{
					if ((MyInstance.TRType == "M" && decimal.Parse(MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= 10.04m) ||
						(MyInstance.TRType == "I" && decimal.Parse(MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= 6.04m))
					{
						// Only the intermediate codes get here; types 0 to 3 go straight to the
						// generic send.
						if (iType != 0 && iType != 1 && iType != 2 && iType != 3)
						{
							// A pending rounding difference is sent as its own cash line with type
							// 6 and index 0, and then cleared. The continue means the current
							// small payment is not sent at all. Example: FlagPaymentDifference
							// 0.02 with a second payment of 0.03 sends one 0.02 line and drops the
							// 0.03.
							if (FlagPaymentDifference > 0 && pay.Amount <= 0.05m && iType != 503 && payments.Count > 1)
							{
								TmpPayment pay1 = new TmpPayment("cash", "Arro. DL N. 50/2017", FlagPaymentDifference);
								int iType1 = 6;
								int nInd1 = 0;
								string commentPay1 = string.Format("Payment {0}: {1}", pay1.Type, pay1.Amount);

								SendPrintRecTotalCommand(pay1, iType1, nInd1, nJust, commentPay1);
								FlagPaymentDifference = 0;
								// Vado avanti
								continue;
							}

							// transPayments stays null unless the customer is a DEBITOR in
							// PrepaidRecharging mode. In that case it holds the transaction
							// payments whose Way is marked IgnoreToRT.
							IEnumerable<TransPayment> transPayments = null;
							if (BL.CurrentTransaction.Customer != null && BL.CurrentTransaction.Customer.CardType == DbCustomer.Types.DEBITOR
															&& BL.CurrentTransaction.Customer.PrepayMode == PrepayMode.PrepaidRecharging)
							{
								transPayments = BL.CurrentTransaction.GetPayments().Where(x => x.Way != null && x.Way.IgnoreToRT);
							}


							// When such payments exist, the current payment is sent as an item
							// adjustment (type 2, department flgVat) instead of a total frame. A
							// 503 payment never takes this path.
							if (BL.CurrentTransaction.Customer != null && transPayments != null && transPayments.Count() > 0 && BL.CurrentTransaction.Customer.CardType == DbCustomer.Types.DEBITOR
								&& BL.CurrentTransaction.Customer.PrepayMode == PrepayMode.PrepaidRecharging && iType != 503)
							{
								// flgVat starts at 90 and changes only when CheckVatDep returns
								// true. The shop's PrepayRechargeVatID is then looked up for the
								// bookkeeping date and its rt_vat_id is translated through
								// VatConverter.vatsRTIDDep. The value is 99 when the VAT, the
								// field or the map entry is missing.
								int flgVat = 90;
								bool reduced = CheckVatDep();
								if (reduced)
								{
									DbVat myvat = null;
									myvat = BL.DB.GetVatByID(BL.DB.Shop.PrepayRechargeVatID, BL.CurrentTransaction.BookkeepingDate);
									if (myvat == null)
										flgVat = 99;
									else
									{
										var rt_vat_id = myvat.GetOtherFieldByname("rt_vat_id");

										if (rt_vat_id != null)
										{
											int parsedVatCodeForTheCountryAndShop = SafeConvert.ToInt32(rt_vat_id.Value);
											flgVat = VatConverter.vatsRTIDDep.ContainsKey(parsedVatCodeForTheCountryAndShop) ? VatConverter.vatsRTIDDep[parsedVatCodeForTheCountryAndShop]
												: 99;
										}
										else
										{
											flgVat = 99;
										}
									}
								}
								commentPay = string.Format("Payment {0}: {1}", pay.Type, pay.Amount);
								iType = 2;

								SendPrintRecItemAdjustment(pay, iType, flgVat, nJust, commentPay);


								// If this payment equals the whole transaction total and is the
								// last one, a zero cash total frame follows the adjustment to end
								// the payment phase.
								if (BL.CurrentTransaction.Total == pay.Amount && cnt == payments.Count())
								{
									nInd = 1;
									iType = 0;
									var pay1 = new TmpPayment("cash", "Contanti", 0m);
									commentPay = string.Format("Payment {0}: {1}", pay1.Type, pay1.Amount);
									SendPrintRecTotalCommand(pay1, iType, nInd, nJust, commentPay);
								}
								else if (pay.PaymentType == (int)RTPaymentsTypeEnum.ScontoAPagareBuoniMultiuso && cnt < payments.Count())
								{
									var pay1 = payments.ElementAt(cnt);

									// For a ScontoAPagareBuoniMultiuso payment that is not last,
									// the list is scanned for a NonRiscossoSegueFattura payment
									// while the transaction has a Subsidy. If one is found and
									// exactly one payment remains, a zero cash total is sent and
									// the loop ends, so that remaining payment is never sent.
									var containsItemPagedALSTD = false;
									foreach (var paym in payments)
									{
										if (paym.PaymentType == (int)RTPaymentsTypeEnum.NonRiscossoSegueFattura && BL.CurrentTransaction.Subsidy != null)
										{
											containsItemPagedALSTD = true;
										}
									}

									if (containsItemPagedALSTD && cnt == payments.Count() - 1)
									{
										nInd = 1;
										iType = 0;
										var pay2 = new TmpPayment("cash", "Contanti", 0m);
										commentPay = string.Format("Payment {0}: {1}", pay2.Type, pay2.Amount);
										SendPrintRecTotalCommand(pay2, iType, nInd, nJust, commentPay);
										break;
									}

								}
								tipoApplicr = 1;
							}
							else
								switch (iType)
								{
									case 500:
										iType = 5;
										nInd = 0;
										break;
									case 503:
										if (payments.Count > 1)
										{
											continue;
										}

										iType = 5;
										nInd = 3;
										break;
									case 600:
										iType = 6;
										nInd = 0;
										break;
									case 601:
										iType = 6;
										nInd = 1;
										break;
								}
						}
					}
				}
				if (tipoApplicr == 0)
				{
					commentPay = string.Format("Payment {0}: {1}", pay.Type, pay.Amount);

					SendPrintRecTotalCommand(pay, iType, nInd, nJust, commentPay);
				}
			}

			string lotteryCode = string.Empty;
			// The lottery code comes from the RT_LOTTERY_CODE custom field and is sent after all
			// payment frames and before the close. An empty or missing field sends nothing.
			if (BL != null && BL.CurrentTransaction != null && !String.IsNullOrEmpty(SafeConvert.ToString(BL.CurrentTransaction.GetCustomField("RT_LOTTERY_CODE"))))
			{
				lotteryCode = SafeConvert.ToString(BL.CurrentTransaction.GetCustomField("RT_LOTTERY_CODE"));
			}

			if (!String.IsNullOrEmpty(lotteryCode))
			{
				SendLotteryCodeCommand(lotteryCode, $"Send Lottery Code {lotteryCode}");
			}

			// -1 means not set. A non-positive number from the close falls back to
			// calculateTransNum, and -1 there becomes 0. Example: 0 with calculateTransNum 57
			// returns 57; 0 with calculateTransNum -1 returns 0.
			int lastBillNumber = -1;
			PerformClosingBillFinalOperations($@"{this.Name}: CloseFiscalBill", out lastBillNumber);

			if (lastBillNumber <= 0)
				lastBillNumber = this.calculateTransNum;

			if (lastBillNumber == -1)
				lastBillNumber = 0;

			Utils.Trc($@"{this.Name}: LastBillNum={lastBillNumber}");

			return lastBillNumber;
		}
		public virtual void SwitchToCreditNote()
		{ }
		/// <summary>
		/// Builds the frame as prefix, operator code, description (run through ConvertString and
		/// FormatString at width 32), the amount in hundredths as nine digits, the unpadded type, a
		/// two-digit index and the justification. Example: 12.50 gives 000001250, and index 1 gives
		/// 01. The SendFrame result is ignored.
		/// </summary>
		public virtual void SendPrintRecTotalCommand(TmpPayment pay, int paymentType, int index, int justification, string commentPay)
		{
			var frame = $@"1084{PrinterOperatorCode}{FormatString(ConvertString(pay.Description, true), 32)}{pay.Amount * 100:000000000}{paymentType}{index:00}{justification}";
			string response;
			this.MyConnection.SendFrame(frame, out response, MyTimeOut, Trl.T(commentPay));
		}
		/// <summary>
		/// Same amount encoding as the total frame, but with a 38-space blank description, and with
		/// the type and department as two digits each. Example: type 2 and department 90 give 0290.
		/// </summary>
		public virtual void SendPrintRecItemAdjustment(TmpPayment pay, int paymentType, int department, int justification, string commentPay)
		{
			string response = string.Empty;
			string frame = $@"1090{PrinterOperatorCode}{new string(' ', 38).PadRight(38, ' ').Substring(0, 38)}{pay.Amount * 100:000000000}{paymentType:00}{department:00}{justification}";
			this.MyConnection.SendFrame(frame, out response, MyTimeOut, Trl.T(commentPay));
		}
		/// <summary>
		/// The code is padded with spaces to 16 characters, and a longer code is not shortened.
		/// 0000 is appended after it.
		/// </summary>
		public virtual void SendLotteryCodeCommand(string LotteryCode, string comment)
		{
			var frame = $@"1135{PrinterOperatorCode}{LotteryCode.PadRight(16, ' ')}0000";
			string response;

			this.MyConnection.SendFrame(frame, out response, MyTimeOut, comment);

		}
		/// <summary>
		/// Does nothing unless a subclass overrides it.
		/// </summary>
		public virtual void SendDirectIOCommand(string cmd, string data, string comment)
		{
		}
		/// <summary>
		/// Sends the close frame with a 15-second timeout and, after an ERR reply, reads the
		/// printer status to decide whether the bill is already closed. It then applies the
		/// e-receipt delay and flushes escModeBuffer. Finally it either forces the closing or reads
		/// the number back from the printer.
		/// </summary>
		public virtual void PerformClosingBillFinalOperations(string commentClose, out int transNum) // per restituire l'ultimo fiscalbillnumber
		{
			bool success = false;
			int num_retry = 0;
			int forceClosingTransaction = 0;
			while (!success)
			{
				num_retry++;

				var frame = $@"1087{PrinterOperatorCode}";
				string response;

				success = this.MyConnection.SendFrame(frame, out response, 15000, Trl.T(commentClose));

				if (!success && response != null && response.StartsWith("ERR"))
				{
					string frameStatus = string.Empty;
					this.MyConnection.SendFrameNoCheck($@"1074{PrinterOperatorCode}", out frameStatus, MyTimeOut, string.Format(Trl.T("Printer operator") + " {0} " + Trl.T("ask printer status"), PrinterOperatorCode));

					// The status is read only when the reply echoes the status command and is
					// longer than 19 characters, because positions 16 and 19 are indexed.
					if (frameStatus != null && frameStatus.StartsWith("1074") && frameStatus.Length > 19)
					{
						// A '0' at position 16 resets MaxRetrycounter to 1 and clears
						// FlagRispostaNear.
						if (frameStatus[16] == '0')
						{
							MaxRetrycounter = 1;
							FlagRispostaNear = false;
						}

						Trace.Trc($@"Error on CloseFiscalBill, Check status : {frameStatus}");
						// Printer status : 0- Preambolo seconda parte
						// 1- Ultimo stato letto diconhistatus
						// 2- Pali: 0 standby, 1 fiscalizzazione, 2 stampa non fiscale, 3 acquisizione dati
						// 4- Sottostato pali: Acquisizione dati 0 reset sottostato, 1 inserimento articolo, 2 annullo di riga
						// 3 Errore pali: 0 no errore, <> 0 errore
						// 4 Sottostato pali se consente l'uscita dal comando: 0 reset da errore. 1 attesa pagamento, <> 0 errore


						if (frameStatus[19] == '1')
						{
							// A '1' at position 19 is taken to mean the bill is closed, so the
							// loop ends as a success and skips the retry limit.
							Trace.Trc("FiscalBill Already Closed, continue!!!");
							success = true;
							break;
						}
						else
						{
							Trace.Trc("FiscalBill Not Yet Closed, retry!!!");
						}
					}
				}

				// Three attempts at most: once num_retry reaches 3, the loop stops and forced
				// closing is flagged, unless a status check has already broken out.
				if (num_retry >= 3)
				{
					Trace.Trc("Too many retry, exit!!!");
					forceClosingTransaction = 1;
					break;
				}

			}

			if (MyInstance.TRType == "I" && decimal.Parse(MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= 8.00m)
			{
				string receiptType = SafeConvert.ToString(BL.CurrentTransaction.GetCustomField("RT_ERECEIPT"));

				if (!String.IsNullOrEmpty(receiptType))
				{
					System.Threading.Thread.Sleep(MyTimeOut); //Ritardo la scrittura solo quando richiesta la ricevuta elettronica
				}
			}

			// The buffered ESC data goes out over the serial connection only after the close
			// attempts.
			if (this.ShouldTransmitEscModeBuffer)
			{
				this.MySerialBaseConnection.SendBuffer(this.escModeBuffer);
			}

			if(forceClosingTransaction == 1)
            {
				// The locally calculated number is taken before forceClosing voids the ticket.
				transNum = calculateTransNum;
				forceClosing();
            }
            else
            {
				// here's a bug - the fiscal number is incremented here before is written on the ticket
				transNum = GetLastBillNumber(true) - 1;
			}

		}

		/// <summary>
		/// Reads the subtotal, and if the reply is usable prints four warning lines, voids the
		/// ticket, warns the operator and sets voidTrans. After a void reply with 11 at positions
		/// 5-6, it sends a 1069 frame with 01 and the subtotal amount. It then runs the close loop
		/// again.
		/// </summary>
		private void forceClosing()
        {
			string response = string.Empty;
			bool success = false;

			//Retrive Subtotal
			this.MyConnection.SendFrameNoCheck($@"1051{PrinterOperatorCode}", out response, MyTimeOut, string.Format(Trl.T("Printer operator") + " {0} " + Trl.T("ask subtotal"), PrinterOperatorCode));

			string amountTotal;
			// A null reply shows a no-response error. An ERR reply shows the paper or cover error
			// only for code 03, and code 11 shows nothing.
			if (response == null || response.Substring(0, 3) == "ERR")
			{
				if(response == null)
					{
					Owner.MsgError(Trl.T("Il registratore fiscale non risponde"));
				}
				else
				{
					// Response Checking
					if (response.Substring(5, 2) == "11"){
					}
					else if (response.Substring(5, 2) == "03")
						Owner.MsgError(Trl.T("Fine carta o coperchio aperto"));
				}
				// END - Response Checking
			}
			// if response is ok
			else
			{
				// Nine characters from position 6 are kept as text and reused unchanged in the
				// 1069 frame.
				amountTotal = response.Substring(6, 9);

				// Each additional line carries its row number 1 to 4 after the operator code,
				// followed by fixed-width text with trailing spaces.
				this.MyConnection.SendFrameNoCheck($@"1067{PrinterOperatorCode}1Attenzione!: Scontrino non valido.      ", out response, MyTimeOut, string.Format(Trl.T("Printer operator") + " {0} " + Trl.T("print additional line on fiscal ticket"), PrinterOperatorCode));
				this.MyConnection.SendFrameNoCheck($@"1067{PrinterOperatorCode}2Conservarlo ed allegarlo alla           ", out response, MyTimeOut, string.Format(Trl.T("Printer operator") + " {0} " + Trl.T("print additional line on fiscal ticket"), PrinterOperatorCode));
				this.MyConnection.SendFrameNoCheck($@"1067{PrinterOperatorCode}3chiusura fiscale.                       ", out response, MyTimeOut, string.Format(Trl.T("Printer operator") + " {0} " + Trl.T("print additional line on fiscal ticket"), PrinterOperatorCode));
				this.MyConnection.SendFrameNoCheck($@"1067{PrinterOperatorCode}4Scontrino non valido per il cliente.    ", out response, MyTimeOut, string.Format(Trl.T("Printer operator") + " {0} " + Trl.T("print additional line on fiscal ticket"), PrinterOperatorCode));
				this.MyConnection.SendFrameNoCheck($@"1028{PrinterOperatorCode}", out response, MyTimeOut, string.Format(Trl.T("Printer operator") + " {0} " + Trl.T("ticket voiding"), PrinterOperatorCode));
				Owner.MsgWarning(Trl.T("ATTENZIONE: scontrino non valido ai fini fiscali. Contattare l'assistenza per lo storno del pagamento"), 20);
				Owner.MsgWarning(Trl.T("ATTENZIONE: Ribattere lo scontrino in cassa"), 20);
				// voidTrans is set whatever the void reply contains.
				voidTrans = true;

				// if command answered positively
				if (response != null && response.Length >= 7 && response.Substring(5, 2) == "11")
				{
					this.MyConnection.SendFrameNoCheck($@"1069{PrinterOperatorCode}01{amountTotal}", out response, MyTimeOut, string.Format(Trl.T("Printer operator") + " {1} " + Trl.T("Cash") + " {0}", amountTotal, PrinterOperatorCode));
				}
			}



			// This is the same close-and-status loop, but it returns as soon as the status reports
			// the bill closed. It stops after three failed attempts with no further action.
			int retrycounter = 0;
			while (!success)
			{
				retrycounter++;
				var frame = $@"1087{PrinterOperatorCode}";

				success = this.MyConnection.SendFrame(frame, out response, 15000, string.Format(Trl.T("Printer operator") + " {0} " + Trl.T("close fiscal bill"), PrinterOperatorCode));

				if (!success && response != null && response.StartsWith("ERR"))
				{
					string frameStatus = string.Empty;
					this.MyConnection.SendFrameNoCheck($@"1074{PrinterOperatorCode}", out frameStatus, MyTimeOut, string.Format(Trl.T("Printer operator") + " {0} " + Trl.T("ask printer status"), PrinterOperatorCode));
					//risposta 
					// 1SYNC<LEN><Status><Ack><Command>[ParTicket]<Status printer><Status pali><Error pali><Status sotto pali><Status periferiche><CK>
					//<CK>
					if (frameStatus != null && frameStatus.StartsWith("1074") && frameStatus.Length > 19)
					{
						if (frameStatus[16] == '0')
						{
							MaxRetrycounter = 1;
							FlagRispostaNear = false;
						}


						Trace.Trc($@"Error on CloseFiscalBill, Check status : {frameStatus}");
						// Printer status : 0- Preambolo seconda parte
						// 1- Ultimo stato letto diconhistatus
						// 2- Pali: 0 standby, 1 fiscalizzazione, 2 stampa non fiscale, 3 acquisizione dati
						// 4- Sottostato pali: Acquisizione dati 0 reset sottostato, 1 inserimento articolo, 2 annullo di riga
						// 3 Errore pali: 0 no errore, <> 0 errore
						// 4 Sottostato pali se consente l'uscita dal comando: 0 reset da errore. 1 attesa pagamento, <> 0 errore


						if (frameStatus[19] == '1')
						{
							Trace.Trc("FiscalBill Already Closed, continue!!!");
							success = true;
							return;
						}
						else
						{
							Trace.Trc("FiscalBill Not Yet Closed, retry!!!");
						}
					}
				}

				if (!success && retrycounter >= 3)
				{
					Trace.Trc("Too many retry, exit!!!");
					break;
				}
			}


		}

		/// <summary>
		/// Reads the RT clock and compares it with the system clock. If they differ by more than
		/// five minutes, it sets the RT time, and on failure it waits 35 seconds and tries once
		/// more. After a second failure it re-reads the clock and judges the result by the RT's
		/// actual time rather than by the reply.
		/// </summary>
		protected override void SetDateTime()
		{
			Trace.Trc(Trl.T("try to read date time on rt"));

			string frameReply;
			string CommentRead = $@"{Name}: ReadDateTime";
			string request = string.Format("4201");
			this.MyConnection.SendFrame(request, out frameReply, MyTimeOut, CommentRead);
			if (frameReply == null || !frameReply.StartsWith("4201")) return;   // no date read: nothing to compare
			// The text after the four-character prefix must match ddMMyyHHmm exactly, or
			// ParseExact throws FormatException.
			var dtAnswer = DateTime.ParseExact(frameReply.Substring(4), "ddMMyyHHmm", CultureInfo.InvariantCulture);
			Trace.Trc(Trl.T("RT date:{0}", dtAnswer.ToString("ddMMyyyyHHmm")));

			var dtNow = DateTime.Now;
			Trace.Trc(Trl.T("system date:{0}", dtNow.ToString("ddMMyyyyHHmm")));

			// Example: RT 10:00 and system 10:07 differ by 7 minutes, so the time is set; a
			// 4-minute gap is left alone.
			if (Math.Abs((dtAnswer - dtNow).TotalMinutes) > 5)
			{
				Trace.Trc(Trl.T("try to set date time on rt"));

				CommentRead = $@"{Name}: SetDateTime";
				request = string.Format("4001{0:ddMMyyHHmm}", DateTime.Now);
				this.MyConnection.SendFrame(request, out frameReply, MyTimeOut, CommentRead);
				// A null reply or one starting with ERR counts as a failure. The operator sees a
				// waiting message during the 35-second pause.
				if (frameReply == null || (frameReply.Length >= 3 && frameReply.Substring(0, 3) == "ERR"))
				{
					Trace.Trc(Trl.T("SetDate ERR, sleep 35 sec and retry"));

					MyInstance.InternalOwner.WarningInformation(Trl.T("aggiornamento data/ora in corso, attendere prego..."));
					Thread.Sleep(35 * 1000);

					CommentRead = $@"{Name}: SetDateTime";
					request = string.Format("4001{0:ddMMyyHHmm}", DateTime.Now);
					this.MyConnection.SendFrame(request, out frameReply, MyTimeOut, CommentRead);
					if (frameReply == null || (frameReply.Length >= 3 && frameReply.Substring(0, 3) == "ERR"))
					{
						CommentRead = $@"{Name}: ReadDateTime";
						request = string.Format("4201");
						this.MyConnection.SendFrame(request, out frameReply, MyTimeOut, CommentRead);
						// A missing or foreign reply becomes DateTime.MinValue, which is always
						// far more than five minutes off, so the warning is shown.
						dtAnswer = frameReply != null && frameReply.StartsWith("4201") ? DateTime.ParseExact(frameReply.Substring(4), "ddMMyyHHmm", CultureInfo.InvariantCulture) : DateTime.MinValue;
						Trace.Trc(Trl.T("RT date:{0}", dtAnswer.ToString("ddMMyyyyHHmm")));

						dtNow = DateTime.Now;
						Trace.Trc(Trl.T("system date:{0}", dtNow.ToString("ddMMyyyyHHmm")));

						if (Math.Abs((dtAnswer - dtNow).TotalMinutes) > 5)
						{
							MyInstance.InternalOwner.WarningClose();
							Owner.MsgWarning(Trl.T("Impossibile impostare l'ora sul registratore fiscale"), 20);
						}
						else
						{
							Trace.Trc(Trl.T("setting date time on rt successed"));
							MyInstance.InternalOwner.WarningClose();
						}
					}
					else
					{
						Trace.Trc(Trl.T("setting date time on rt error"));
						MyInstance.InternalOwner.WarningClose();
					}
				}
				else
				{
					Trace.Trc(Trl.T("setting date time on rt successed"));
				}
			}
			else
			{
				Trace.Trc(Trl.T("no need to set date time on rt"));
			}
		}

		public override bool OpenFiscalDay(TCPOS.FrontEnd.DataClasses.DbOperator currentOperator)
		{
			// The closing number is stored before the printer is unlocked, and the method returns
			// true whatever these calls do.
			lastPeriodClosingNumber = this.QueryClosingNumber();
			this.UnlockPrinterForFiscalReset();

			return true;
		}
	}
}
