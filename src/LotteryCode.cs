/*
 * Shows a modal dialog where the user types, scans or deletes a lottery code. OpenForm pre-fills
 * any existing code, shows the form, and copies the confirmed text back through its ref parameter.
 * Each of the three buttons sets the DialogResult that ends ShowDialog. Only the confirm path
 * validates the text and stores it in Cod, so on a new form cancel or delete hand back an empty
 * string. Barcodes arriving through IObjectResult overwrite the text box, and they are not
 * validated until the user confirms.
 */
using System;
using System.Text;
using System.Windows.Forms;
using TCPOS.FrontEnd.BusinessLogic;
using TCPOS.FrontEnd.DataClasses;
using TCPOS.FrontEnd.Devices.SharedInterfaces;
using TCPOS.FrontEnd.UserInterface;
using TCPOS.FrontEnd.UserInterface.Controls;
using TCPOS.FrontEnd.UserInterface.Interfaces;
using TCPOS.FrontEnd.UserInterface.Dialogs;
using TCPOS.Translation;
using static FiscalPrinterEpsonFP90III.LotteryClass;

namespace FiscalPrinterEpsonFP90III
{
    public partial class LotteryCode : Form, IObjectResult
    {
        /// <summary>
        /// Set only by a successful confirm; OpenForm copies it to the caller once the dialog has
        /// closed.
        /// </summary>
        private string Cod = string.Empty;
        public BLogic _bl;

        #region Initialization
        public LotteryCode()
        {
            InitializeComponent();

            UserInterfaceHelper.TranslateForm(this);
        }

        public int OpenForm(BLogic BL, ref string LCode)
        {
            _bl = BL;

            DbSystemParameters.CountryCodes country = DbSystemParameters.CountryCodes.Italy;
            if (BL.DB.SystemParameters != null)
            {
                country = BL.DB.SystemParameters.Country;
            }

            // The delete button is enabled only when the caller passed a non-empty code; otherwise
            // it stays disabled.
            if (!string.IsNullOrEmpty(LCode))
            {
                this.tbLotteryCode.Text = LCode;

                this.btnCancCode.Enabled = true;
            }
            else
            {
                this.btnCancCode.Enabled = false;
            }

            // Blocks until a button sets DialogResult. Convert.ToInt32 then yields the enum's
            // number: OK gives 1, Cancel (the delete button) gives 2, and Abort (the cancel
            // button) gives 3.
            DialogResult r = this.ShowDialog();
            LCode = Cod;
            return Convert.ToInt32(r);
        }
        #endregion

        private void tbTextEdit_Enter(object sender, EventArgs e)
        {
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Abort;
        }

        private void btnConfirm_Click(object sender, EventArgs e)
        {
            // On invalid input, CheckValues has already shown a warning, and the dialog stays open
            // because DialogResult is not set.
            if (CheckValues())
            {
                Cod = this.tbLotteryCode.Text;
                this.DialogResult = DialogResult.OK;
            }
        }

        private void btnCancCode_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
        }

        private bool CheckValues()
        {
            string msgError = string.Empty;

            if (string.IsNullOrEmpty(tbLotteryCode.Text))
            {
                _bl.MsgWarning(Trl.T("Codice Lotteria vuoto"));
                return false;
            }

            else
            {
                // Accepted length is 2 to 15 characters inclusive, while the text box allows 20,
                // so 16 to 20 characters can be typed but are rejected here. Example: "A" fails
                // and "AB" passes.
                if (tbLotteryCode.Text.Length < 2 || tbLotteryCode.Text.Length > 15)
                {
                    _bl.MsgWarning(Trl.T("Il Codice Lotteria deve avere lunghezza compresa tra 2 e 15"));
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Indexed by a letter's offset from 'A' or a digit's offset from '0', so digits only ever
        /// use the first ten entries.
        /// </summary>
        private readonly static int[] arrayDispari = { 1, 0, 5, 7, 9, 13, 15, 17, 19, 21, 2, 4, 18, 20, 11, 3, 6, 8, 12, 14, 16, 10, 22, 25, 24, 23 };

        /// <summary>
        /// Each character adds its plain offset at even 1-based positions, or the table entry for
        /// that offset at odd positions. The sum modulo 26 is then mapped to a letter counting from
        /// 'A'. Example: "AB" gives arrayDispari[0] = 1 plus 1 = 2, which becomes 'C'. Only ASCII
        /// letters and digits fit the offsets used.
        /// </summary>
        private static char CalcolaCarattereDiControllo(string CodLott)
        {
            int suma = 0;
            byte[] byteArray = Encoding.ASCII.GetBytes(CodLott.ToUpper());

            for (int index = 0; index < CodLott.Length; index++)
            {
                if ((((index + 1) % 2) == 0)) // posizioni pari
                    suma += Char.IsLetter(CodLott, index) ? byteArray[index] - 65 : byteArray[index] - 48;
                else                          // posizioni dispari
                    suma += Char.IsLetter(CodLott, index) ? arrayDispari[byteArray[index] - 65] : arrayDispari[byteArray[index] - 48];
            }
            suma = suma % 26;
            char carattereControllo = (char)(suma + 65);

            return carattereControllo;
        }

        #region IObjectResult Members
        /// <summary>
        /// Replaces the text with the scanned value without checking it; CheckValues runs only when
        /// the user confirms.
        /// </summary>
        public bool ProcessBarcode(BarcodeInfo barcodeInfo)
        {
            tbLotteryCode.Text = barcodeInfo.Barcode;
            return true;
        }

        bool IObjectResult.AcceptObject(object o)
        {
            // Both barcode and card objects are reported as acceptable.
            bool canUpdateThisForm = o is BarcodeInfo || o is CardInfo;

            return canUpdateThisForm;
        }

        object objRes;
        /// <summary>
        /// The setter discards any assigned value, and the getter returns the objRes field.
        /// </summary>
        object IObjectResult.ObjectResult
        {
            get
            {
                return objRes;
            }
            set
            {
            }
        }
        #endregion
    }
}
