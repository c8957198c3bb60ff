/*
 * Runs a modal dialog that asks the fiscal device for the lottery status of one document,
 * identified by closure number, document number and a ddMMyy date. OpenForm stores the business
 * logic and the device in static fields and then shows the dialog. The Find button runs
 * CheckValues, which validates the three inputs and, if they pass, calls GetLotterySingleStatus
 * and shows the four returned strings in read-only boxes. The inputs come from a keypad or date
 * prompt, or from ProcessBarcode, which decodes a transaction barcode, looks up the stored
 * document number and splits it into closure and document number.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.Linq;
using System.Windows.Forms;

using TCPOS.Debug;
using TCPOS.Translation;

using TCPOS.FrontEnd.DataClasses;
using TCPOS.FrontEnd.BusinessLogic;
using TCPOS.FrontEnd.Devices.SharedInterfaces;
using TCPOS.FrontEnd.UserInterface;
using TCPOS.FrontEnd.UserInterface.Interfaces;
using TCPOS.DbHelper;
using TCPOS.Utilities;

namespace FiscalPrinterEpsonFP90III
{
	/// <summary>
	/// Form per la verifica dello stato lotteria di un singolo documento.
	/// </summary>
	public class LotterySingleStatus : Form, IObjectResult
	{
		/// <summary>
		/// The first three boxes are inputs, filled by their click handlers or by ProcessBarcode.
		/// The result, error code, answer ID and type boxes are read-only and are written only by
		/// CheckValues.
		/// </summary>
		private Label lblNumChiusura;
		private TextBox tbNumChiusura;
		private Label lblNumDoc;
		private TextBox tbNumDoc;
		private Label lblDocDate;
		private TextBox tbDocDate;
		private Label lblResult;
		private TextBox tbResult;
		private Label lblErrCode;
		private TextBox tbErrCode;
		private Label lblIDAnsw;
		private TextBox tbIDAnsw;
		private TCPOS.FrontEnd.UserInterface.Controls.PosButton2 btnFind;
		/// <summary>
		/// Valore di ritorno da un oggetto IObjectResult
		/// </summary>
		private object objRes = null;

		//================= ATTRIBUTI PROPRIETA'
		private Label lblTypeErr;
		private TextBox tbTypeErr;
		private TCPOS.FrontEnd.UserInterface.Controls.PosButton2 btnExit;
		//================= ATTRIBUTI PROPRIETA'
		public static TCPOS.FrontEnd.BusinessLogic.BLogic _bl;
		public static FiscalDevice _myInstance;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Translation is applied after InitializeComponent, once the controls it works on exist.
		/// </summary>
		public LotterySingleStatus()
		{
			//
			// Required for designer support
			//
			InitializeComponent();

			//
			// Apply traslations 
			//
			UserInterfaceHelper.TranslateForm(this);
		}

		/// <summary>
		/// Open the form.
		/// </summary>
		public void OpenForm(BLogic BL, FiscalDevice MyInstance)
		{
			// Both fields are assigned before ShowDialog, because the handlers that run while the
			// dialog is open read them.
			_bl = BL;
			_myInstance = MyInstance;
			ShowDialog();
		}

		#region Event handling

        /// <summary>
        /// All the work, including the device query and filling the result boxes, happens inside
        /// CheckValues. Its return value only says whether validation passed.
        /// </summary>
        private void btnFind_Click(object sender, EventArgs e)
        {
            if (CheckValues())
            {
            }
        }

		#endregion

        /// <summary>
        /// The checks run in order, and the first failing one shows a translated warning and
        /// returns false before the device is called. Only when all of them pass is the device
        /// queried.
        /// </summary>
        private bool CheckValues()
        {
            string Message = string.Empty;

            //verifico se i paramtri sono valorizzati
            if (string.IsNullOrEmpty(tbNumChiusura.Text) || string.IsNullOrEmpty(tbNumDoc.Text) 
                || string.IsNullOrEmpty(tbDocDate.Text))
            {
                _bl.MsgWarning(Trl.T("Dati Mancanti"), int.MaxValue);
                return false;
            }

            //verifico che il campo Numero di chiusura contenga un dato numerico
            if (!SafeConvert.ToInt32(tbNumChiusura.Text).IsNumeric())
            {
                _bl.MsgWarning(Trl.T("Num Chiusura Non Numerica"), int.MaxValue);
                return false;
            }

            //verifico che il campo Numero Documento contenga un dato numerico
            if (!SafeConvert.ToInt32(tbNumDoc.Text).IsNumeric())
            {
                _bl.MsgWarning(Trl.T("Num Documento Non Numerica"), int.MaxValue);
                return false;
            }

            //verifico che il campo Data Documento contenga una data
            if (!SafeConvert.ToDate(tbDocDate.Text).IsDateTime())
            {
                _bl.MsgWarning(Trl.T("Data Documento Non corretta (ddmmyy)"), int.MaxValue);
                return false;
            }

            // Spiegazioni della Response
            //  The first two fields constitute the checksum to detect transmission errors.
            //  ---> sono quelli impostati nelle proprietà (tbResult e tbErrCode)

            // String4 Result of the last print operation \ieq “0000” -> no error
            // String4 Error Code of the last print operation \ieq “0000” -> no error
            string Result = string.Empty;
            // Result, ErrCode, ID and Type start empty and are passed by ref. Whatever the device
            // leaves in them is shown, so an output it does not set clears the matching box.
            string ErrCode = string.Empty;
            //vengono entrambi passati al chiamante nei parametri di uscita

            //Identificativo dell’evento che ha provocato la risposta (vedi funzione Start dispositivo periferico).
            //Last answer ID

            //Il valore VERSIONE e ’lo stesso utilizzato in Start Device periferico.
            //Se viene rilevata una errata versione allora la stampante risponde con un errore di tipo 1
            //Version: used in Start Device method

            //Usage: 0 internal use only \ne .0” normal behavior
            //Type: set of software not compliant identified by different values that indicates 
            //where the error was originated:\n1 PIUM (Pacchetto Installazione Upgrade e Manutenzione)\n
            //2 Driver Fiscale (Fiscal device driver)
            string ID = string.Empty;
            string Type = string.Empty;

            // The texts are passed as typed. The date is in the ddMMyy form written by
            // tbDocDate_Click or ProcessBarcode.
            _myInstance.GetLotterySingleStatus(tbNumChiusura.Text, tbNumDoc.Text, tbDocDate.Text, ref Result,
                                                ref ErrCode, ref ID, ref Type);

            // A successful query overwrites any results shown earlier.
            tbResult.Text = Result;
            tbErrCode.Text = ErrCode;
            tbIDAnsw.Text = ID;
            tbTypeErr.Text = Type;
            return true;
        }


		/// <summary>
		/// Prompt dell'input per NumChiusura
		/// </summary>
		private void tbNumChiusura_Click(object sender, EventArgs e)
		{
			// prompt data
			KeypadParameters p = new KeypadParameters(Trl.T("Num Chiusura"), 40);
			KeypadResult r;
			// The text changes only when the keypad returns true. Otherwise the previous value
			// stays.
			if (_bl.NumericKeypad(p, out r))
			{
				tbNumChiusura.Text = r.StringValue;
			}
		}

        /// <summary>
        /// Prompt dell'input per NumDoc
        /// </summary>
        private void tbNumDoc_Click(object sender, EventArgs e)
        {
            // prompt data
            KeypadParameters p = new KeypadParameters(Trl.T("Num Doc"), 40);
            KeypadResult r;
            if (_bl.NumericKeypad(p, out r))
            {
                tbNumDoc.Text = r.StringValue;
            }
        }

        /// <summary>
        /// Prompt dell'input per DocDate
        /// </summary>
        private void tbDocDate_Click(object sender, EventArgs e)
        {
            // prompt data
            PromptDateParameters promptParameters = new PromptDateParameters();
            // The using block disposes the prompt form after the date has been read.
            using (DatePromptForm dp = new DatePromptForm())
            {
                // The prompt opens on today's date.
                promptParameters.DateValue = DateTime.Today;
                promptParameters.Title = Trl.T("Data Documento");
                dp.RequestDate(promptParameters);
                // On OK the date is stored as two-digit day, month and year with no separators,
                // which is the format the date check and the device call expect.
                if (dp.DialogResult == DialogResult.OK)
                    tbDocDate.Text = promptParameters.DateValue.ToString("ddMMyy");
            }
        }
		
        /// <summary>
        /// Setting DialogResult closes the modal dialog. The button's own DialogResult is None, so
        /// this handler is what closes it.
        /// </summary>
        private void btnExit_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
        }

        /// <summary>
        /// Processa il barcode ricevuto da IR
        /// </summary>
        public bool ProcessBarcode(BarcodeInfo barcodeInfo)
        {
            // After the prefix, the barcode has 13 characters: 0-4 are the transaction number, 5-8
            // are the till ID modulo 10000, and 9-12 are days after the base date. For example, s
            // = "0004200170365" gives trans 42, till digits 17 and 365 days.
            if (IsTransactionBarcode(barcodeInfo))
            {
                string s = barcodeInfo.Barcode.Substring(_bl.DB.SystemParameters.TransactionIDBarcodePrefix.Length);
                //identificativo univoco della transazione
                int transNum = SafeConvert.ToInt32(s.Substring(0, 5));
                //numero di giorni dal 1/1/2009 al giorno d'acquisto
                Int32 days = Convert.ToInt32(s.Substring(9, 4));
                //converto i numero di giorni in data di operazione
                DateTime bkDate = new DateTime(2009, 1, 1).AddDays(days);
                int tillID = 0;

                //cerco l'ID della cassa che ha generato la transazione
                foreach (DbTill Till in _bl.DB.SelectObjectArray<DbTill>(
                    "SELECT * FROM tills ORDER BY code", Int32.MaxValue, false))
                {
                    // A till matches on the last four digits of its ID, and the first match in
                    // code order wins. For example, IDs 17 and 10017 both match "0017".
                    if (Convert.ToInt32(s.Substring(5, 4)) == Till.ID % 10000)
                    {
                        tillID = Till.ID;
                        break;
                    }
                }

                // When online, the central till list is searched too, and a match there replaces
                // the local one. With no central match, the local result stays.
                if (_bl.DB.Online)
                {
                    DataTable TillTable = new DataTable();
                    try
                    {
                        TillTable = _bl.DB.CentralDbSelectDataTable(
                                "SELECT * FROM tills ORDER BY code");
                    }
                    catch (Exception exc)
                    {
                        // If the central till list cannot be read, the barcode is abandoned and
                        // the input boxes are left unchanged.
                        Trace.Trc(Trl.T("Unable to retrieve informations from the database"));
                        Trace.LogException(exc);
                        return false;
                    }
                    foreach (DataRow Row in TillTable.Rows)
                    {
                        int Id = SafeConvert.ToInt32(Row["ID"]);
                        if (Convert.ToInt32(s.Substring(5, 4)) == Id % 10000)
                        {
                            tillID = Id;
                            break;
                        }
                    }

                }

                // If no till in either list matched, the transaction cannot be looked up.
                if (tillID == 0)
                {
                    Trace.Trc(Trl.T("This transaction was made by an unknown till"));
                    return false;
                }

                //cerco il documento fiscale associato alla transazione
                //data contabile con mascheratura!
                String query = string.Format("select rt_document_number from transactions where trans_num = {0} and bookkeeping_date = {1} and till_id = {2}",
                    transNum, SqlHelper.TO_DATE(bkDate), tillID);

                // The document lookup uses the same source as the till search: the central
                // database when online, the local one otherwise.
                DataTable documentInfo;
                if (_bl.DB.Online)
                    documentInfo = _bl.DB.CentralDbSelectDataTable(query);
                else
                    documentInfo = _bl.DB.ExecuteDataTable(query);

                // A row is used only if its document number contains '-'. Otherwise the method
                // falls through to return false and leaves the boxes untouched.
                if (documentInfo.Rows.Count > 0 && SafeConvert.ToString(documentInfo.Rows[0]["rt_document_number"]).Contains("-"))
                {
                    String docNum = SafeConvert.ToString(documentInfo.Rows[0]["rt_document_number"]);
                    // The split is at the first '-'. For example, "0012-0034" gives document
                    // "0034" and closure "0012", and "1-2-3" gives document "2-3" and closure "1".
                    String docNumF = docNum.Substring(docNum.IndexOf("-")+1);
                    String chiusuraNum = docNum.Substring(0, docNum.Length - docNumF.Length - 1);

                    tbNumChiusura.Text = chiusuraNum;
                    tbNumDoc.Text = docNumF;
                    // The date comes from the barcode-decoded bookkeeping date, not from the
                    // stored transaction.
                    tbDocDate.Text = bkDate.ToString("ddMMyy");
                    
                    // Only the input boxes are filled here. The device is queried when Find is
                    // pressed.
                    return true;
                }
            }
            return false;
            
        }

		#region IObjectResult Members

		/// <summary>
		/// Determina il TIPO di oggetto accetato dalla form
		/// </summary>
        bool IObjectResult.AcceptObject(object o)
        {
            // Only barcode and card objects are accepted. Anything else is refused.
            return (o is BarcodeInfo || o is CardInfo);
        }

		/// <summary>
		/// Valore di ritorno da un oggetto IObjectResult
		/// </summary>
        object IObjectResult.ObjectResult { get { return objRes; } set { } }
        
		#endregion

        public Boolean IsTransactionBarcode(BarcodeInfo barcodeInfo)
        {
            // A valid barcode is the prefix plus exactly 13 characters, which keeps every
            // Substring in ProcessBarcode in range. For example, a one-character prefix requires
            // 14 characters in total.
            return barcodeInfo.Barcode.StartsWith(_bl.DB.SystemParameters.TransactionIDBarcodePrefix) &&
                barcodeInfo.Barcode.Length == 1 + 12 + _bl.DB.SystemParameters.TransactionIDBarcodePrefix.Length;
        }
		

		#region Dispose

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// Designer components are released only on an explicit Dispose, not from the finalizer
			// path.
			if (disposing && null != components)
			{
                components.Dispose();
            }
			base.Dispose(disposing);
		}

        #endregion

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.lblNumChiusura = new System.Windows.Forms.Label();
            this.tbNumChiusura = new System.Windows.Forms.TextBox();
            this.lblNumDoc = new System.Windows.Forms.Label();
            this.tbNumDoc = new System.Windows.Forms.TextBox();
            this.lblDocDate = new System.Windows.Forms.Label();
            this.tbDocDate = new System.Windows.Forms.TextBox();
            this.lblResult = new System.Windows.Forms.Label();
            this.tbResult = new System.Windows.Forms.TextBox();
            this.lblErrCode = new System.Windows.Forms.Label();
            this.tbErrCode = new System.Windows.Forms.TextBox();
            this.lblIDAnsw = new System.Windows.Forms.Label();
            this.tbIDAnsw = new System.Windows.Forms.TextBox();
            this.btnFind = new TCPOS.FrontEnd.UserInterface.Controls.PosButton2();
            this.lblTypeErr = new System.Windows.Forms.Label();
            this.tbTypeErr = new System.Windows.Forms.TextBox();
            this.btnExit = new TCPOS.FrontEnd.UserInterface.Controls.PosButton2();
            this.SuspendLayout();
            // 
            // lblNumChiusura
            // 
            this.lblNumChiusura.AutoSize = true;
            this.lblNumChiusura.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblNumChiusura.ForeColor = System.Drawing.Color.Black;
            this.lblNumChiusura.Location = new System.Drawing.Point(18, 23);
            this.lblNumChiusura.Name = "lblNumChiusura";
            this.lblNumChiusura.Size = new System.Drawing.Size(148, 25);
            this.lblNumChiusura.TabIndex = 1;
            this.lblNumChiusura.Text = "Num Chiusura";
            // 
            // tbNumChiusura
            // 
            this.tbNumChiusura.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tbNumChiusura.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tbNumChiusura.Location = new System.Drawing.Point(221, 23);
            this.tbNumChiusura.MaxLength = 20;
            this.tbNumChiusura.Name = "tbNumChiusura";
            this.tbNumChiusura.Size = new System.Drawing.Size(541, 31);
            this.tbNumChiusura.TabIndex = 2;
            this.tbNumChiusura.Click += new System.EventHandler(this.tbNumChiusura_Click);
            // 
            // lblNumDoc
            // 
            this.lblNumDoc.AutoSize = true;
            this.lblNumDoc.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblNumDoc.ForeColor = System.Drawing.Color.Black;
            this.lblNumDoc.Location = new System.Drawing.Point(18, 60);
            this.lblNumDoc.Name = "lblNumDoc";
            this.lblNumDoc.Size = new System.Drawing.Size(100, 25);
            this.lblNumDoc.TabIndex = 3;
            this.lblNumDoc.Text = "Num Doc";
            // 
            // tbNumDoc
            // 
            this.tbNumDoc.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tbNumDoc.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tbNumDoc.Location = new System.Drawing.Point(221, 60);
            this.tbNumDoc.MaxLength = 20;
            this.tbNumDoc.Name = "tbNumDoc";
            this.tbNumDoc.Size = new System.Drawing.Size(541, 31);
            this.tbNumDoc.TabIndex = 4;
            this.tbNumDoc.Click += new System.EventHandler(this.tbNumDoc_Click);
            // 
            // lblDocDate
            // 
            this.lblDocDate.AutoSize = true;
            this.lblDocDate.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblDocDate.ForeColor = System.Drawing.Color.Black;
            this.lblDocDate.Location = new System.Drawing.Point(18, 97);
            this.lblDocDate.Name = "lblDocDate";
            this.lblDocDate.Size = new System.Drawing.Size(201, 25);
            this.lblDocDate.TabIndex = 5;
            this.lblDocDate.Text = "Date Doc (ddmmyy)";
            // 
            // tbDocDate
            // 
            this.tbDocDate.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tbDocDate.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tbDocDate.Location = new System.Drawing.Point(221, 97);
            this.tbDocDate.MaxLength = 20;
            this.tbDocDate.Name = "tbDocDate";
            this.tbDocDate.Size = new System.Drawing.Size(541, 31);
            this.tbDocDate.TabIndex = 6;
            this.tbDocDate.Click += new System.EventHandler(this.tbDocDate_Click);
            // 
            // lblResult
            // 
            this.lblResult.AutoSize = true;
            this.lblResult.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblResult.ForeColor = System.Drawing.Color.Black;
            this.lblResult.Location = new System.Drawing.Point(18, 266);
            this.lblResult.Name = "lblResult";
            this.lblResult.Size = new System.Drawing.Size(73, 25);
            this.lblResult.TabIndex = 7;
            this.lblResult.Text = "Result";
            // 
            // tbResult
            // 
            this.tbResult.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tbResult.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tbResult.Location = new System.Drawing.Point(221, 266);
            this.tbResult.MaxLength = 20;
            this.tbResult.Name = "tbResult";
            this.tbResult.ReadOnly = true;
            this.tbResult.Size = new System.Drawing.Size(541, 31);
            this.tbResult.TabIndex = 8;
            // 
            // lblErrCode
            // 
            this.lblErrCode.AutoSize = true;
            this.lblErrCode.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblErrCode.ForeColor = System.Drawing.Color.Black;
            this.lblErrCode.Location = new System.Drawing.Point(18, 303);
            this.lblErrCode.Name = "lblErrCode";
            this.lblErrCode.Size = new System.Drawing.Size(116, 25);
            this.lblErrCode.TabIndex = 9;
            this.lblErrCode.Text = "Error Code";
            // 
            // tbErrCode
            // 
            this.tbErrCode.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tbErrCode.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tbErrCode.Location = new System.Drawing.Point(221, 303);
            this.tbErrCode.MaxLength = 20;
            this.tbErrCode.Name = "tbErrCode";
            this.tbErrCode.ReadOnly = true;
            this.tbErrCode.Size = new System.Drawing.Size(541, 31);
            this.tbErrCode.TabIndex = 10;
            // 
            // lblIDAnsw
            // 
            this.lblIDAnsw.AutoSize = true;
            this.lblIDAnsw.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblIDAnsw.ForeColor = System.Drawing.Color.Black;
            this.lblIDAnsw.Location = new System.Drawing.Point(18, 340);
            this.lblIDAnsw.Name = "lblIDAnsw";
            this.lblIDAnsw.Size = new System.Drawing.Size(109, 25);
            this.lblIDAnsw.TabIndex = 11;
            this.lblIDAnsw.Text = "ID Answer";
            // 
            // tbIDAnsw
            // 
            this.tbIDAnsw.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tbIDAnsw.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tbIDAnsw.Location = new System.Drawing.Point(221, 340);
            this.tbIDAnsw.MaxLength = 20;
            this.tbIDAnsw.Name = "tbIDAnsw";
            this.tbIDAnsw.ReadOnly = true;
            this.tbIDAnsw.Size = new System.Drawing.Size(541, 31);
            this.tbIDAnsw.TabIndex = 12;
            // 
            // btnFind
            // 
            this.btnFind.DialogResult = System.Windows.Forms.DialogResult.None;
            this.btnFind.DoubleClickToClick = true;
            this.btnFind.DrawInvalid = false;
            this.btnFind.DrawPushed = false;
            this.btnFind.Font = new System.Drawing.Font("Comic Sans MS", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnFind.ImagePosition = TCPOS.FrontEnd.UserInterface.Controls.ImgPosition.TopCenter;
            this.btnFind.Location = new System.Drawing.Point(297, 149);
            this.btnFind.Name = "btnFind";
            this.btnFind.Size = new System.Drawing.Size(232, 69);
            this.btnFind.TabIndex = 13;
            this.btnFind.TabStop = false;
            this.btnFind.Text = "Find";
            this.btnFind.UseVisualStyleBackColor = true;
            this.btnFind.Click += new System.EventHandler(this.btnFind_Click);
            // 
            // lblTypeErr
            // 
            this.lblTypeErr.AutoSize = true;
            this.lblTypeErr.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblTypeErr.ForeColor = System.Drawing.Color.Black;
            this.lblTypeErr.Location = new System.Drawing.Point(18, 377);
            this.lblTypeErr.Name = "lblTypeErr";
            this.lblTypeErr.Size = new System.Drawing.Size(113, 25);
            this.lblTypeErr.TabIndex = 14;
            this.lblTypeErr.Text = "Type Error";
            // 
            // tbTypeErr
            // 
            this.tbTypeErr.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tbTypeErr.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tbTypeErr.Location = new System.Drawing.Point(221, 377);
            this.tbTypeErr.MaxLength = 20;
            this.tbTypeErr.Name = "tbTypeErr";
            this.tbTypeErr.ReadOnly = true;
            this.tbTypeErr.Size = new System.Drawing.Size(541, 31);
            this.tbTypeErr.TabIndex = 15;
            // 
            // btnExit
            // 
            this.btnExit.BackColor = System.Drawing.Color.Red;
            this.btnExit.DialogResult = System.Windows.Forms.DialogResult.None;
            this.btnExit.DoubleClickToClick = true;
            this.btnExit.DrawInvalid = false;
            this.btnExit.DrawPushed = false;
            this.btnExit.Font = new System.Drawing.Font("Comic Sans MS", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnExit.ForeColor = System.Drawing.Color.Black;
            this.btnExit.ImagePosition = TCPOS.FrontEnd.UserInterface.Controls.ImgPosition.TopCenter;
            this.btnExit.Location = new System.Drawing.Point(307, 420);
            this.btnExit.Name = "btnExit";
            this.btnExit.Size = new System.Drawing.Size(232, 69);
            this.btnExit.TabIndex = 16;
            this.btnExit.TabStop = false;
            this.btnExit.Text = "Exit";
            this.btnExit.UseVisualStyleBackColor = false;
            this.btnExit.Click += new System.EventHandler(this.btnExit_Click);
            // 
            // LotterySingleStatus
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 501);
            this.ControlBox = false;
            this.Controls.Add(this.btnExit);
            this.Controls.Add(this.lblTypeErr);
            this.Controls.Add(this.tbTypeErr);
            this.Controls.Add(this.btnFind);
            this.Controls.Add(this.lblIDAnsw);
            this.Controls.Add(this.tbIDAnsw);
            this.Controls.Add(this.lblErrCode);
            this.Controls.Add(this.tbErrCode);
            this.Controls.Add(this.lblResult);
            this.Controls.Add(this.tbResult);
            this.Controls.Add(this.lblDocDate);
            this.Controls.Add(this.tbDocDate);
            this.Controls.Add(this.lblNumDoc);
            this.Controls.Add(this.tbNumDoc);
            this.Controls.Add(this.lblNumChiusura);
            this.Controls.Add(this.tbNumChiusura);
            this.Name = "LotterySingleStatus";
            this.Text = "LotterySingleStatus";
            this.ResumeLayout(false);
            this.PerformLayout();

		}
		#endregion

	}
}
