/*
 * Handles barcode output and some receipt-side work for the fiscal printer. There are two barcode
 * paths. When multiple barcodes are enabled, PrintFiscalBarcode appends raw printer bytes to
 * escModeBuffer. Otherwise it sends one text command frame per barcode through MyConnection. Both
 * paths share ParseBarcodeType, ConvertToEvBarcodeType and GuessBarcodeSize. ClearBarcodes resets
 * the buffer, ShouldTransmitEscModeBuffer reports whether it holds bytes, and
 * SendBarcodesESCCommand then announces the buffer length over the serial connection. The file
 * also reorders and prunes fiscal receipt XML, queues payments, and reads the last bill number.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Xml;
using TCPOS.DbHelper;
using TCPOS.Debug;
using TCPOS.FrontEnd.BusinessLogic;
using TCPOS.FrontEnd.DataClasses;
using TCPOS.FrontEnd.Devices;
using TCPOS.FrontEnd.Devices.FiscalPrinters;
using TCPOS.FrontEnd.Devices.Interfaces;
using TCPOS.FrontEnd.Devices.SharedInterfaces;
using TCPOS.FrontEnd.SharedClasses;
using TCPOS.Translation;
namespace FiscalPrinterEpsonFP90III
{
	public partial class FiscalDevice : FiscalPrinterBase, IDrawer, IDisplay, ISlipPrinter, IDisposable
	{
        /// <summary>
        /// Runs after the base preprocessing. It moves the fiscal-vat-code child ahead of the first
        /// payment child, or to the end if there is no payment. Then, only if at least one payment
        /// has a positive effective amount, it drops payments whose effective amount is zero. The
        /// effective amount is cash-given when that is positive, otherwise amount. Example: cash 10
        /// plus card 0 removes the card node, while all-zero payments are all kept. Negative
        /// amounts are never removed.
        /// </summary>
        protected override void PreprocessFiscalNode(XmlNode node)
        {
            base.PreprocessFiscalNode(node);

            // move fiscal-vat-code node before payment nodes
            XmlNode fiscalVatCodeNode = node.SelectSingleNode("fiscal-vat-code");
            if (fiscalVatCodeNode != null)
            {
                // The node is detached first so that InsertBefore or AppendChild re-adds it at the
                // new position rather than leaving a second copy.
                node.RemoveChild(fiscalVatCodeNode);
                XmlNodeList paymentsList = node.SelectNodes("payment");
                if (paymentsList != null && paymentsList.Count > 0)
                {
                    node.InsertBefore(fiscalVatCodeNode, paymentsList[0]);
                }
                else
                {
                    node.AppendChild(fiscalVatCodeNode);
                }
            }

            // This first pass only decides whether pruning should happen. It stops at the first
            // payment whose effective amount is above zero.
            bool hasActualPayments = false;
            foreach (XmlNode childNode in node.SelectNodes("*"))
            {
                if (childNode.Name.ToLower() == "payment")
                {
                    var amount = GetDecimalNodeValue(childNode, "amount");
                    var cashGiven = GetDecimalNodeValue(childNode, "cash-given");
                    if (cashGiven > 0)
                        amount = cashGiven;
                    if (amount > 0)
                    {
                        hasActualPayments = true;
                        break;
                    }
                }
            }

            if (hasActualPayments)
            {
                foreach (XmlNode childNode in node.SelectNodes("*"))
                {
                    if (childNode.Name.ToLower() == "payment")
                    {
                        var amount = GetDecimalNodeValue(childNode, "amount");
                        var cashGiven = GetDecimalNodeValue(childNode, "cash-given");
                        if (cashGiven > 0)
                            amount = cashGiven;
                        // Only an exact zero is removed. Negative effective amounts stay on the
                        // receipt.
                        if (amount == 0)
                        {
                            node.RemoveChild(childNode);
                        }
                    }
                }
            }
        }

		/// <summary>
		/// True only when buffering is enabled and the stream has allocated storage. A fresh
		/// MemoryStream from ClearBarcodes has capacity 0 until the first byte is written, so an
		/// untouched buffer reports false.
		/// </summary>
		internal bool ShouldTransmitEscModeBuffer
		{
			get
			{
                return IsMultipleBarcodeEnabled && escModeBuffer != null && escModeBuffer.Capacity > 0;
			}
		}

		/// <summary>
		/// Chooses between accumulating bytes for a later bulk send and sending an immediate
		/// command frame, depending on IsMultipleBarcodeEnabled.
		/// </summary>
		protected override void PrintFiscalBarcode(NameValueCollection attributes, string barcode)
		{
			if (IsMultipleBarcodeEnabled)
			{
				this.WriteBarcodeToEscBuffer(attributes, barcode);
			}
			else
			{
				this.WriteBarcodeToPrinter(attributes, barcode);
			}
		}

		/// <summary>
		/// Requires the type attribute to be present, because ToLower is called on it directly. A
		/// blank or whitespace-only barcode writes nothing, not even the leading line break.
		/// </summary>
		protected void WriteBarcodeToEscBuffer(NameValueCollection attributes, string barcode)
		{
			Utils.Trc("FiscalPrinterEpsonFP90III.PrinterFP90III.WriteBarcodeToEscBuffer - enter");
			if (barcode.Trim().Length != 0 && IsMultipleBarcodeEnabled)
			{
				byte qrModel;
				var barcodeTypeParsed = ParseBarcodeType(attributes[FiscalDevice.attrNameType].ToLower(), barcode, out qrModel);
				// The buffered path always works with the EV variant of linear types, so width
				// guessing and the type byte both use the EV values.
				var barcodeType = ConvertToEvBarcodeType(barcodeTypeParsed);
				TraceUnsupportedAttributes(attributes, barcodeType);
				Utils.Trc("Printer operator {0} printing fiscal barcode {1} of type {2} to EscBuffer", PrinterOperatorCode, barcode, barcodeType);
				// may happen that previous barcode was not closed with 0A, so we add it now, just in case
				this.escModeBuffer.WriteByte(bCR);
				this.escModeBuffer.WriteByte(bLF);
				// Each writer re-parses the type and writes nothing if it does not match its own
				// kind. So the switch here and the check inside each writer must agree.
				switch (barcodeType)
				{
					case BarcodeType.QR:
						this.WriteQRBarcodeToEscBuffer(attributes, barcode);
						break;
					default:
						this.WriteGenericBarcodeToEscBuffer(attributes, barcode);
						break;
				}
			}
			Utils.Trc("FiscalPrinterEpsonFP90III.PrinterFP90III.WriteBarcodeToEscBuffer - exit");
		
		}

		/// <summary>
		/// Emits a sequence of 2D-symbol commands. These set the model, module size and error
		/// correction level, then store the data, set alignment, and print the stored data. Each
		/// command's two length bytes count the bytes after them, so the model command declares 4
		/// and the size and level commands declare 3.
		/// </summary>
		protected void WriteQRBarcodeToEscBuffer(NameValueCollection attributes, string barcode)
		{
			byte qrModel;
			var barcodeTypeParsed = ParseBarcodeType(attributes[FiscalDevice.attrNameType].ToLower(), barcode, out qrModel);
			if (barcodeTypeParsed == BarcodeType.QR)
			{
				// GS ( k pL pH cn fn n
				this.escModeBuffer.WriteByte(bEsc);
				this.escModeBuffer.WriteByte(bSnail);
				// set model
				this.escModeBuffer.WriteByte(bGS);
				this.escModeBuffer.WriteByte(bParenthesis);
				this.escModeBuffer.WriteByte(bk);
				this.escModeBuffer.WriteByte(0x04);
				this.escModeBuffer.WriteByte(0x00);
				this.escModeBuffer.WriteByte(b2DTypeQRCode);
				this.escModeBuffer.WriteByte(b2DFuncSetModel);
				this.escModeBuffer.WriteByte(qrModel);
				this.escModeBuffer.WriteByte(0x00);
				// set dim
				const int qrDefaultDim = 8;
				int qrSelectedDim;
				// A missing or non-numeric dim falls back to 8. Otherwise the parsed value is
				// narrowed to a single byte when written.
				if (string.IsNullOrEmpty(attributes[FiscalDevice.attrNameDim]) || !int.TryParse(attributes[FiscalDevice.attrNameDim],out qrSelectedDim))
				{
					qrSelectedDim = qrDefaultDim;
				}
				this.escModeBuffer.WriteByte(bGS);
				this.escModeBuffer.WriteByte(bParenthesis);
				this.escModeBuffer.WriteByte(bk);
				this.escModeBuffer.WriteByte(0x03);
				this.escModeBuffer.WriteByte(0x00);
				this.escModeBuffer.WriteByte(b2DTypeQRCode);
				this.escModeBuffer.WriteByte(b2DFuncModuleWidth);
				this.escModeBuffer.WriteByte((byte)qrSelectedDim);
				// set ecor
				const byte qrDefaultEcor = b2DErrorCorrectionLow;
				byte bqrSelectedEcor;
				int iqrSelectedEcor;
				// Level mapping: missing or non-numeric gives low, 1 to 3 give the three higher
				// levels, values above 3 clamp to high, and 0 or negatives give low.
				if (string.IsNullOrEmpty(attributes[FiscalDevice.attrNameECor]) || !int.TryParse(attributes[FiscalDevice.attrNameECor], out iqrSelectedEcor))
				{
					bqrSelectedEcor = qrDefaultEcor;
				}
				else
				{
					switch (iqrSelectedEcor)
					{
						case 1: { bqrSelectedEcor  = b2DErrorCorrectionMiddleLow; break; }
						case 2: { bqrSelectedEcor = b2DErrorCorrectionMiddleHigh; break; }
						case 3: { bqrSelectedEcor = b2DErrorCorrectionHigh; break; }
						default: { bqrSelectedEcor = iqrSelectedEcor > 3 ? b2DErrorCorrectionHigh : qrDefaultEcor; break; }
					}
				}
				this.escModeBuffer.WriteByte(bGS);
				this.escModeBuffer.WriteByte(bParenthesis);
				this.escModeBuffer.WriteByte(bk);
				this.escModeBuffer.WriteByte(0x03);
				this.escModeBuffer.WriteByte(0x00);
				this.escModeBuffer.WriteByte(b2DTypeQRCode);
				this.escModeBuffer.WriteByte(b2DFuncSetErrorCorrectionLevel);
				this.escModeBuffer.WriteByte(bqrSelectedEcor);
				// store data
				short iStorePl = (short)(barcode.Length + 3);
				this.escModeBuffer.WriteByte(bGS);
				this.escModeBuffer.WriteByte(bParenthesis);
				this.escModeBuffer.WriteByte(bk);
				this.escModeBuffer.WriteByte((byte)(iStorePl & 0xFF));
				this.escModeBuffer.WriteByte((byte)((iStorePl & 0xFF00) / 256));
				this.escModeBuffer.WriteByte(b2DTypeQRCode);
				this.escModeBuffer.WriteByte(b2DFuncStoreData);
				this.escModeBuffer.WriteByte(0x30);
				foreach (var item in barcode)
				{
					// Each char is truncated to its low byte, so only single-byte characters
					// survive unchanged.
					this.escModeBuffer.WriteByte((byte)item);
				}
				// Alignment is written between storing and printing so that it takes effect for
				// the printed symbol.
				WriteAlignmentToEscBuffer(attributes);
				// print QRCode
				this.escModeBuffer.WriteByte(bGS);
				this.escModeBuffer.WriteByte(bParenthesis);
				this.escModeBuffer.WriteByte(bk);
				this.escModeBuffer.WriteByte(0x03);
				this.escModeBuffer.WriteByte(0x00);
				this.escModeBuffer.WriteByte(b2DTypeQRCode);
				this.escModeBuffer.WriteByte(b2DFuncPrintStoredData);
				this.escModeBuffer.WriteByte(0x30);
				// generic option
				this.escModeBuffer.WriteByte(bEsc);
				this.escModeBuffer.WriteByte(bSnail);
			}
		}

		/// <summary>
		/// Writes a linear barcode as height, module width, digits position, digits font,
		/// horizontal position, alignment, and then the type byte, length byte and data. It ends
		/// with CR LF. QR types are ignored here.
		/// </summary>
		protected void WriteGenericBarcodeToEscBuffer(NameValueCollection attributes, string barcode)
		{
			byte qrModel;
			var barcodeTypeParsed = ParseBarcodeType(attributes[FiscalDevice.attrNameType].ToLower(), barcode, out qrModel);
			if (barcodeTypeParsed != BarcodeType.QR)
			{
				var barcodeType = ConvertToEvBarcodeType(barcodeTypeParsed);
				BarcodeWidth barcodeSize = BarcodeWidth.S;
				int baseMax;
				// GuessBarcodeSize always returns width S, so the width byte written below is
				// fixed. baseMax is not used in this path.
				this.GuessBarcodeSize(barcodeType, barcode, out barcodeSize, out baseMax);
				// {height}
				const int barcodeDefaultHeight = 150;
				int barcodeHeight = barcodeDefaultHeight;
				if (!string.IsNullOrEmpty(attributes[FiscalDevice.attrNameHeight]))
				{
					// Heights above 255 are clamped because only one byte is sent. The default is
					// 150 when the attribute is absent.
					barcodeHeight = SafeConvert.ToInt32(attributes[FiscalDevice.attrNameHeight]);
					if (barcodeHeight > 255)
						barcodeHeight = 255;
				}
				// set barcode height and barcode width
				this.escModeBuffer.WriteByte(bGS);
				this.escModeBuffer.WriteByte(bh);
				this.escModeBuffer.WriteByte((byte)barcodeHeight);
				this.escModeBuffer.WriteByte(bGS);
				this.escModeBuffer.WriteByte(bw);
				this.escModeBuffer.WriteByte((byte)barcodeSize);
				// {hri}
				BarcodeDigitsPosition digitsPosition = BarcodeDigitsPosition.Below;
				this.escModeBuffer.WriteByte(bGS);
				this.escModeBuffer.WriteByte(bH);
				if (!string.IsNullOrEmpty(attributes[FiscalDevice.attrNameHRI]))
				{
					// int.Parse throws on a non-numeric hri value. Numbers outside 0 to 3 leave
					// the Below default in place.
					switch (int.Parse(attributes[FiscalDevice.attrNameHRI]))
					{
						case 0:
							digitsPosition = BarcodeDigitsPosition.DontPrint;
							break;
						case 1:
							digitsPosition = BarcodeDigitsPosition.Above;
							break;
						case 2:
							digitsPosition = BarcodeDigitsPosition.Below;
							break;
						case 3:
							digitsPosition = BarcodeDigitsPosition.Both;
							break;
					}
				}
				this.escModeBuffer.WriteByte((byte)digitsPosition);
				// {hrifont}
				BarcodeFont barcodeFont = BarcodeFont.A;
				if (!string.IsNullOrEmpty(attributes[FiscalDevice.attrNameHriFont]))
				{
					try
					{
						// Enum.Parse accepts either a member name or a number. An invalid value is
						// logged and font A is kept.
						barcodeFont = (BarcodeFont)Enum.Parse(typeof(BarcodeFont), SafeConvert.ToString(attributes[FiscalDevice.attrNameHriFont]));
					}
					catch (Exception)
					{
						Utils.Log("Invalid value for hriFont attribute: {0}", attributes[FiscalDevice.attrNameHriFont]);
					}
				}
				this.escModeBuffer.WriteByte(bGS);
				this.escModeBuffer.WriteByte(bf);
				this.escModeBuffer.WriteByte((byte)barcodeFont);
				// {pos}
				short pos = 0;
				if (!string.IsNullOrEmpty(attributes[FiscalDevice.attrNamePOS]))
				{
					try
					{
						pos = (short)SafeConvert.ToInt32(attributes[FiscalDevice.attrNamePOS]);
					}
					catch (Exception)
					{
						Utils.Log("Invalid value for pos attribute: {0}", attributes[FiscalDevice.attrNamePOS]);
					}
				}
				this.escModeBuffer.WriteByte(bEsc);
				this.escModeBuffer.WriteByte(bSlash);
				// The position goes out as two little-endian bytes. Example: 300 becomes 0x2C then
				// 0x01. An invalid value is logged and leaves 0.
				this.escModeBuffer.WriteByte((byte)(pos & 0xFF));
				this.escModeBuffer.WriteByte((byte)((pos & 0xFF00) / 256));
				// {alignment}
				WriteAlignmentToEscBuffer(attributes);
				// print command
				this.escModeBuffer.WriteByte(bGS);
				this.escModeBuffer.WriteByte(bk);
				this.escModeBuffer.WriteByte((byte)barcodeType);
				// For CODE128 the declared length includes the two charset selection bytes written
				// before the data. Example: "12345678" is declared as 10.
				byte barcodeTypeLen = (byte)(barcodeType != BarcodeType.CODE128 ? barcode.Length : barcode.Length + 2);
				this.escModeBuffer.WriteByte(barcodeTypeLen);
				// print barcode
				if (barcodeType == BarcodeType.CODE128)
				{
					byte bBarcodeCharset;
					var strBarcodeCharset="";
					this.ParseCODE128BarcodeCharSet(attributes,out strBarcodeCharset,out bBarcodeCharset);
					this.escModeBuffer.WriteByte(bSelectCharSet);
					this.escModeBuffer.WriteByte(bBarcodeCharset);

				}
				foreach (var item in barcode)
				{
					this.escModeBuffer.WriteByte((byte)item);
				}
				this.escModeBuffer.WriteByte(bCR);
				this.escModeBuffer.WriteByte(bLF);
			}
		}

		/// <summary>
		/// Shared by both buffered writers. The alignment attribute may be an enum name or a
		/// number. An invalid value is logged and Left is used.
		/// </summary>
		protected void WriteAlignmentToEscBuffer(NameValueCollection attributes)
		{
			// {alignment}
			BarcodeAlignment barcodeAlignment = BarcodeAlignment.Left;
			if (!string.IsNullOrEmpty(attributes[FiscalDevice.attrNameAlignment]))
			{
				try
				{
					barcodeAlignment = (BarcodeAlignment)Enum.Parse(typeof(BarcodeAlignment), SafeConvert.ToString(attributes[FiscalDevice.attrNameAlignment]));
				}
				catch (Exception)
				{
					Utils.Log("Invalid value for alignment attribute: {0}", attributes[FiscalDevice.attrNameAlignment]);
				}
			}
			this.escModeBuffer.WriteByte(bEsc);
			this.escModeBuffer.WriteByte(ba);
			this.escModeBuffer.WriteByte((byte)barcodeAlignment);
		}

		/// <summary>
		/// Sends each barcode as a separate text command frame. Linear codes default to position
		/// 20, height 150, digits position 2 and digits font 2. QR codes default to dim 4, error
		/// correction 2 and alignment 1. Every numeric attribute here goes through int.Parse, so a
		/// non-numeric value throws instead of falling back.
		/// </summary>
		protected void WriteBarcodeToPrinter(NameValueCollection attributes, string barcode)
		{
			Utils.Trc("FiscalPrinterEpsonFP90III.PrinterFP90III.WriteBarcodeToPrinter - enter");
			string typeLower = attributes[FiscalDevice.attrNameType].ToLower();
			byte qrModel;
			var barcodeType = ParseBarcodeType(typeLower, barcode, out qrModel);
			BarcodeWidth barcodeSize = BarcodeWidth.S;
			int baseMax;
			// Only the Wmax output is used here; it becomes the module width field of the extended
			// command.
			this.GuessBarcodeSize(barcodeType, barcode, out barcodeSize, out baseMax);
			TraceUnsupportedAttributes(attributes, barcodeType);
			string comment = string.Format("Printer operator {0} printing fiscal barcode {1} of type {2}", new object[]
			{
				this.PrinterOperatorCode,
				barcode,
				typeLower
			});
			if (barcodeType != BarcodeType.QR)
			{
				int barcodeSizePositionInPoint = 20;
				int height = 150;
				int barcodeHRI = 2;
				int barcodeHriFont = 2;
				string barcodeCharset = "";
				if (barcodeType == BarcodeType.CODE128)
				{
					byte barcodeCharsetByte;
					this.ParseCODE128BarcodeCharSet(attributes, out barcodeCharset, out barcodeCharsetByte);
					// Whatever the charset check decides, the digits position is set to 2, which
					// is also the earlier default, and an hri attribute still overrides it below.
					if (!"0£1£2£3".Contains(barcodeCharset))
						barcodeHRI = 2;
				}
				if (!string.IsNullOrEmpty(attributes[FiscalDevice.attrNamePOS]))
				{
					barcodeSizePositionInPoint = int.Parse(attributes[FiscalDevice.attrNamePOS]);
				}
				if (!string.IsNullOrEmpty(attributes[FiscalDevice.attrNameHeight]))
				{
					height = int.Parse(attributes[FiscalDevice.attrNameHeight]);
				}
				if (!string.IsNullOrEmpty(attributes[FiscalDevice.attrNameHRI]))
				{
					barcodeHRI = int.Parse(attributes[FiscalDevice.attrNameHRI]);
				}
				if (!string.IsNullOrEmpty(attributes[FiscalDevice.attrNameHriFont]))
				{
					barcodeHriFont = int.Parse(attributes[FiscalDevice.attrNameHriFont]);
				}
				this.SendPrintBarCodeCommand(qrModel, barcodeType, barcode, barcodeSizePositionInPoint, baseMax, height, barcodeHRI, barcodeHriFont, barcodeCharset, comment);
			}
			else
			{
				int dim = (string.IsNullOrEmpty(attributes[FiscalDevice.attrNameDim]) ? 4 : int.Parse(attributes[FiscalDevice.attrNameDim]));
				int ecor = (string.IsNullOrEmpty(attributes[FiscalDevice.attrNameECor]) ? 2 : int.Parse(attributes[FiscalDevice.attrNameECor]));
				int dimAlignment = (string.IsNullOrEmpty(attributes[FiscalDevice.attrNameAlignment]) ? 1 : int.Parse(attributes[FiscalDevice.attrNameAlignment]));
				this.SendPrintQRCodeCommand(qrModel, barcodeType, barcode, dimAlignment, dim, ecor, comment);
			}
			Utils.Trc("FiscalPrinterEpsonFP90III.PrinterFP90III.WriteBarcodeToPrinter - exit");

		}

		/// <summary>
		/// Type codes below 10 use the short 1071 command, which carries only the operator, the
		/// type code and the data. Larger codes use 1075. In that command the position is padded to
		/// three digits, for example 20 becomes "020", and the remaining fields are concatenated
		/// unpadded with a literal "00" before the type code.
		/// </summary>
		public virtual void SendPrintBarCodeCommand(byte QRModel, FiscalDevice.BarcodeType barcodeType, string barcode, int positionInPoint, int Wmax, int barHeight, int barcodeHRI, int HRIFont, string barcodeCharset, string comment)
		{
			int num = this.GetBarcodeTypeValueForPrintCommands(barcodeType, QRModel);
			string cmd = ((num < 10) ? ("1071" + this.PrinterOperatorCode + num + barcode) : string.Format("1075{0}{1:000}{2}{3}{4}{5}00{6}{7}{8}", new object[]
			{
				this.PrinterOperatorCode,
				positionInPoint,
				Wmax,
				barHeight,
				barcodeHRI,
				HRIFont,
				num,
				barcodeCharset,
				barcode
			}));
			string output;
			this.MyConnection.SendFrame(cmd, out output, 10000, Trl.T(comment));
		}

		/// <summary>
		/// Example: operator code, alignment 1, dim 4 and ecor 2 produce "1075" plus the operator
		/// code plus "0010004" "02" "00", followed by 91 or 92 and the data.
		/// </summary>
		public virtual void SendPrintQRCodeCommand(byte QRModel, FiscalDevice.BarcodeType barcodeType, string barcode, int Alignment, int Dim, int ECor, string comment)
		{
			string cmd = string.Format("1075{0}{1:000}0{2:000}0{3}00{4}{5}", new object[]
			{
				this.PrinterOperatorCode,
				Alignment,
				Dim,
				ECor,
				this.GetBarcodeTypeValueForPrintCommands(barcodeType, QRModel),
				barcode
			});
			string output;
			this.MyConnection.SendFrame(cmd, out output, 10000, Trl.T(comment));
		}

		/// <summary>
		/// Codes 0 to 5 and 65 to 78 are passed through as the enum value. QR becomes 91 for model
		/// 1 and 92 otherwise. Any other type throws, which stops the print command before it is
		/// sent.
		/// </summary>
		internal int GetBarcodeTypeValueForPrintCommands(FiscalDevice.BarcodeType bt, byte QRModel)
		{
			int typeValue = (int)bt;
			if ((typeValue >= 0 && typeValue <= 5) || (typeValue >= 65 && typeValue <= 78))
			{
				return typeValue;
			}
			if (bt == FiscalDevice.BarcodeType.QR)
			{
				return ((QRModel == b2DModel1) ? 91 : 92);
			}
			throw new ApplicationException("Missing type value for barcode type: " + bt);
		}

		/// <summary>
		/// Maps the lowercased type attribute to a barcode type and sets QRModel only for QR types,
		/// leaving 0 otherwise. Unknown strings are converted to an integer, and a nonzero result
		/// is cast straight to the enum. Example: "73" becomes (BarcodeType)73, while a value that
		/// converts to 0 keeps the CODE39 default.
		/// </summary>
		protected FiscalDevice.BarcodeType ParseBarcodeType(string strBarcodeType, string barcode, out byte QRModel)
		{
			FiscalDevice.BarcodeType result = FiscalDevice.BarcodeType.CODE39;
			QRModel = 0;
			switch (strBarcodeType)
			{
				case attrValueTypeEAN:
					// EAN length decides the variant. An 8-character code gives EAN8, and 9 or
					// more characters give EAN13.
					result = ((barcode.Length > 8) ? FiscalDevice.BarcodeType.EAN13 : FiscalDevice.BarcodeType.EAN8);
					break;
				case attrValueTypeUPC:
				case attrValueTypeUPCA:
					result = FiscalDevice.BarcodeType.UPCA;
					break;
				case attrValueTypeUPCE:
					result = FiscalDevice.BarcodeType.UPCE;
					break;
				case attrValueTypeITF:
					result = FiscalDevice.BarcodeType.ITF;
					break;
				case attrValueTypeCodaBAR:
					result = FiscalDevice.BarcodeType.CODABAR;
					break;
				case attrValueTypeUPCAEV:
					result = FiscalDevice.BarcodeType.UPCAEV;
					break;
				case attrValueTypeUPCEEV:
					result = FiscalDevice.BarcodeType.UPCEEV;
					break;
				case attrValueTypeEANEV:
					result = ((barcode.Length > 8) ? FiscalDevice.BarcodeType.EAN13EV : FiscalDevice.BarcodeType.EAN8EV);
					break;
				case attrValueTypeCode39EV:
					result = FiscalDevice.BarcodeType.CODE39EV;
					break;
				case attrValueTypeITFEV:
					result = FiscalDevice.BarcodeType.ITFEV;
					break;
				case attrValueTypeCodaBAREV:
					result = FiscalDevice.BarcodeType.CODABAREV;
					break;
				case attrValueTypeCode93EV:
				case attrValueTypeCode93:
					result = FiscalDevice.BarcodeType.CODE93;
					break;
				case attrValueTypeCode128EV:
				case attrValueTypeCode128:
					result = FiscalDevice.BarcodeType.CODE128;
					break;
				case attrValueTypeQRCode1:
					QRModel = b2DModel1;
					result = FiscalDevice.BarcodeType.QR;
					break;
				case attrValueTypeQRCode:
					QRModel = b2DModel1;
					result = FiscalDevice.BarcodeType.QR;
					break;
				case attrValueTypeQRCode2:
					QRModel = b2DModel2;
					result = FiscalDevice.BarcodeType.QR;
					break;
				default:
					int num = SafeConvert.ToInt32(strBarcodeType);
					if (num != 0)
					{
						result = (FiscalDevice.BarcodeType)num;
					}
					break;
			}
			return result;
		}

		/// <summary>
		/// Folds each plain linear type and its EV counterpart onto the EV value. CODE93, CODE128,
		/// QR and any numeric type pass through unchanged.
		/// </summary>
		protected FiscalDevice.BarcodeType ConvertToEvBarcodeType(FiscalDevice.BarcodeType barcodeType)
		{
			switch (barcodeType)
			{
				case FiscalDevice.BarcodeType.UPCA:
				case FiscalDevice.BarcodeType.UPCAEV:
					barcodeType = FiscalDevice.BarcodeType.UPCAEV;
					break;
				case FiscalDevice.BarcodeType.UPCE:
				case FiscalDevice.BarcodeType.UPCEEV:
					barcodeType = FiscalDevice.BarcodeType.UPCEEV;
					break;
				case FiscalDevice.BarcodeType.EAN8:
				case FiscalDevice.BarcodeType.EAN8EV:
					barcodeType = FiscalDevice.BarcodeType.EAN8EV;
					break;
				case FiscalDevice.BarcodeType.EAN13:
				case FiscalDevice.BarcodeType.EAN13EV:
					barcodeType = FiscalDevice.BarcodeType.EAN13EV;
					break;
				case FiscalDevice.BarcodeType.CODE39:
				case FiscalDevice.BarcodeType.CODE39EV:
					barcodeType = FiscalDevice.BarcodeType.CODE39EV;
					break;
				case FiscalDevice.BarcodeType.ITF:
				case FiscalDevice.BarcodeType.ITFEV:
					barcodeType = FiscalDevice.BarcodeType.ITFEV;
					break;
				case FiscalDevice.BarcodeType.CODABAR:
				case FiscalDevice.BarcodeType.CODABAREV:
					barcodeType = FiscalDevice.BarcodeType.CODABAREV;
					break;
			}
			return barcodeType;
		}

		/// <summary>
		/// Picks a module width from type and data length, with shorter data getting wider modules.
		/// Examples: a 7-character CODE39EV gets 3, a 15-character CODE128 gets 2, and a
		/// 21-character CODE128 gets 1. Types not listed keep 1.
		/// </summary>
		protected void GuessBarcodeSize(FiscalDevice.BarcodeType barcodeType, string barcode, out BarcodeWidth barcodeWidth, out int Wmax)
		{
			Wmax = 1;
			barcodeWidth = BarcodeWidth.S;
			switch (barcodeType)
			{
				case FiscalDevice.BarcodeType.UPCAEV:
				case FiscalDevice.BarcodeType.UPCEEV:
				case FiscalDevice.BarcodeType.EAN13EV:
					Wmax = 5;
					return;
				case FiscalDevice.BarcodeType.EAN8EV:
					Wmax = 8;
					return;
				case FiscalDevice.BarcodeType.CODE39EV:
					Wmax = ((barcode.Length <= 4) ? 8 : ((barcode.Length <= 6) ? 5 : ((barcode.Length <= 9) ? 3 : ((barcode.Length > 15) ? 1 : 2))));
					return;
				case FiscalDevice.BarcodeType.ITFEV:
					Wmax = ((barcode.Length <= 10) ? 8 : ((barcode.Length <= 14) ? 4 : ((barcode.Length <= 18) ? 3 : ((barcode.Length > 30) ? 1 : 2))));
					return;
				case FiscalDevice.BarcodeType.CODABAREV:
					Wmax = ((barcode.Length <= 7) ? 8 : ((barcode.Length <= 9) ? 5 : ((barcode.Length <= 11) ? 4 : ((barcode.Length <= 15) ? 3 : ((barcode.Length > 23) ? 1 : 2)))));
					return;
				case FiscalDevice.BarcodeType.CODE93:
					Wmax = ((barcode.Length <= 5) ? 8 : ((barcode.Length <= 7) ? 5 : ((barcode.Length <= 10) ? 4 : ((barcode.Length <= 14) ? 3 : ((barcode.Length > 24) ? 1 : 2)))));
					return;
				case FiscalDevice.BarcodeType.CODE128:
					Wmax = ((barcode.Length <= 4) ? 8 : ((barcode.Length <= 6) ? 5 : ((barcode.Length <= 8) ? 4 : ((barcode.Length <= 12) ? 3 : ((barcode.Length > 20) ? 1 : 2)))));
					return;
				default:
					return;
			}
		}

		protected void ParseCODE128BarcodeCharSet(NameValueCollection attributes, out string strCharset, out byte bCharset)
		{
			// The comparison is case-insensitive because of ToUpper. Anything other than A or B,
			// including an empty value, selects charset C.
			string charset = SafeConvert.ToString(attributes[FiscalDevice.attrNameCharSet]).ToUpper();
			if (charset != null)
			{
				if (charset == "A")
				{
					bCharset = bCharsetA;
					strCharset = "{A";
					return;
				}
				if (charset == "B")
				{
					bCharset = bCharsetB;
					strCharset = "{B";
					return;
				}
			}
			bCharset = bCharsetC;
			strCharset = "{C";

		}

		/// <summary>
		/// For QR barcodes it logs the digits, font and position attributes. For every other type
		/// it logs dim and error correction. This only produces log entries and never changes
		/// output.
		/// </summary>
		protected void TraceUnsupportedAttributes(NameValueCollection attributes, FiscalDevice.BarcodeType barcodeType)
		{
			string[] unsupportedAttributes = ((barcodeType == BarcodeType.QR) ? new[] { FiscalDevice.attrNameHRI, FiscalDevice.attrNameHriFont, FiscalDevice.attrNamePOS } : new[] { FiscalDevice.attrNameDim, FiscalDevice.attrNameECor });
			foreach (string prop in unsupportedAttributes)
			{
				if (!string.IsNullOrEmpty(attributes[prop]))
				{
					Utils.Log("Not supported QR barcode attribute: " + prop);
				}
			}
		}

		/// <summary>
		/// Replacing the stream discards any buffered bytes and makes ShouldTransmitEscModeBuffer
		/// false until something is written again.
		/// </summary>
		protected void ClearBarcodes()
		{
			escModeBuffer = new MemoryStream();
		}

		protected void PrintImage(int imageIndex)
		{
			Debug.Assert(MySerialBaseConnection != null, "This method is defined only for serial devices");

			// Only indexes 32 to 126 are sent. Other values are logged and nothing goes to the
			// printer.
			if (imageIndex > 31 && imageIndex < 127)
			{
				// The key bytes are kc1 and kc1 plus the index. Example: with kc1 at 32, index 33
				// gives a second key byte of 65.
				byte[] command = new byte[] { 29, 40, 76, 6, 0, 48, 69, kc1, (byte)(kc1+imageIndex), 1, 1 };
				MySerialBaseConnection.SendBuffer(command);
			}
			else
			{
				Utils.Log("FiscalPrinterEpsonFP90III.PrinterFP90III.PrintImage: invalid index {0}", imageIndex);
			}
		}

        protected byte kc1
        {
            get
            {
                // 32 for the FP81II and FP90III models, 48 for other printer types.
                return (byte)((Type == PrinterType.FP81II || Type == PrinterType.FP90III) ? 32 : 48);
            }
        }

        /// <summary>
        /// Sends a frame that announces the buffered length as six digits between "109901" and
        /// "00000". Example: 1234 bytes gives "10990100123400000". It returns true once that frame
        /// goes through. An exception is logged and returns false, as does an empty or disabled
        /// buffer.
        /// </summary>
        private bool SendBarcodesESCCommand()
        {
            if (ShouldTransmitEscModeBuffer)
            {
                Debug.Assert(MySerialBaseConnection != null, "This method is defined only for serial devices");

                lock (this)
                {
                    try
                    {
                        var lenComment = string.Format("Printer operator {0} sending barcode ESC command", PrinterOperatorCode);
                        var lenCmd = string.Format("109901{0:000000}00000", this.escModeBuffer.Length);
                        string lenAnswer;
                        MySerialBaseConnection.SendFrame(lenCmd, out lenAnswer, MyTimeOut, Trl.T(lenComment));

                        return true;
                    }
                    catch (Exception ex)
                    {
                        Utils.LogException(ex, null);
                    }
                }
            }
            return false;
        }

		/// <summary>
		/// Only queues the payment for later processing. Negative amounts are dropped, and zero is
		/// kept.
		/// </summary>
		protected override void PrintPayment(XmlNode node, string type, string description, decimal amount)
		{
			Utils.Trc("{0}: PrintPayment", new object[]
			{
				this.Name
			});
			if (amount >= 0m)
			{
				payments.Add(new TmpPayment(type, description, amount));
			}
		}

		/// <summary>
		/// Tries up to 10 times and returns 0 if every attempt fails. With allFiscalBills the reply
		/// must be at least 10 characters long and start with the same "1070" code, and the number
		/// is read from the four characters at index 6. Otherwise the value comes from the
		/// periodical receipt and credit note data.
		/// </summary>
		public int GetLastBillNumber(bool allFiscalBills)
		{
			for (int i = 0; i < 10; i++)
			{
				if (allFiscalBills)
				{
					string cmd = "1070" + PrinterOperatorCode;
					string text;
					this.MyConnection.SendFrameNoCheck(cmd, out text, MyTimeOut, string.Format(Trl.T("Printer operator") + " {0} " + Trl.T("Get last bill number"), PrinterOperatorCode));
					if (text != null && text.Length >= 10)
					{
						if (text.Substring(0, 4) == "1070")
						{
							// int.Parse throws if those four characters are not numeric, which
							// ends the retry loop with an exception.
							return int.Parse(text.Substring(6, 4));
						}
					}
				}
				else
				{
					int billNumber;
					decimal totalSales;
					if (this.GetPeriodicalData(FiscalDevice.PeriodicDataItems.FiscalReceiptCreditNotes, out billNumber, out totalSales))
					{
						return billNumber;
					}
				}
			}
			this.Utils.Trc("***** {0}: cannot get fiscal bill number. Returning 0", new object[]
			{
				this.Name
			});
			return 0;
		}
	}
}
