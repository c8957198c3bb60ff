/*
 * A modal dialog collects the closure number, document number, serial number and date of an
 * original fiscal receipt. Clicking a box opens a keypad or date prompt. OpenForm stores the
 * business-logic and device references, chooses between asking for all fields or only the date,
 * shows the form, then copies the boxes back through its ref parameters. btnFind closes with OK
 * only after CheckValues passes, and btnCancel closes with Cancel. The flag_know_doc field is set
 * before ShowDialog and decides which fields are shown, validated and returned.
 */
using System;
using System.Windows.Forms;

using TCPOS.FrontEnd.UserInterface;
using TCPOS.FrontEnd.UserInterface.Controls;
using TCPOS.FrontEnd.UserInterface.Interfaces;
using TCPOS.Utilities;
using System.Globalization;
using TCPOS.DbHelper;
using TCPOS.Translation;
using TCPOS.FrontEnd.BusinessLogic;
using TCPOS.Debug;

namespace FiscalPrinterEpsonFP90III
{
    public partial class LotteryRetryOrigTrans : Form
    {
        /// <summary>
        /// Static, so every instance shares it. The click handlers use it, so OpenForm must run
        /// before the dialog is shown.
        /// </summary>
        public static BLogic _bl;
        public static FiscalDevice _myInstance;
        /// <summary>
        /// A value of 1 means the original document is present and all four fields are required. A
        /// value of 0 means only the date is asked for.
        /// </summary>
        private int flag_know_doc = 1;


        public LotteryRetryOrigTrans()
        {
            InitializeComponent();
            UserInterfaceHelper.TranslateForm(this);
        }

        public int OpenForm(BLogic BL, FiscalDevice MyInstance, ref string closingNum, ref string docNum, ref string Serial, ref string dateDoc)
        {
            _bl = BL;
            _myInstance = MyInstance;

            // The question is asked only for TRType "M" with release 10.04 or higher, or TRType
            // "I" with 6.04 or higher. For example, "M" with "10.03" skips it and keeps all
            // fields. The check reads the static FiscalDevice.MyInstance, not the MyInstance
            // argument. Invariant-culture parsing reads "10.04" the same in any locale, and
            // decimal.Parse throws on a non-numeric release.
            if (  !string.IsNullOrEmpty(FiscalDevice.MyInstance.TRType) &&
                ( (FiscalDevice.MyInstance.TRType == "M" && decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= 10.04M)
                || (FiscalDevice.MyInstance.TRType == "I" && decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= 6.04M))        )
            {
                bool respyn = _bl.MsgQuestion("E' presente il documento commerciale originale " +
                "della stampante fiscale?", int.MaxValue);
                if (!respyn)
                {
                    // Answering no hides the closure, document and serial boxes. The serial label
                    // stays visible with other text, so only the date box remains to fill.
                    this.flag_know_doc = 0;
                    lblNumChiusura.Visible = false;
                    lblNumDoc.Visible = false;
                    tbNumChiusura.Visible = false;
                    tbNumDoc.Visible = false;
                    lblSerialNumber.Text = "Altro Documento ";
                    tbSerialNumber.Visible = false;

                }
                else
                {
                    this.flag_know_doc = 1;
                    lblNumChiusura.Visible = true;
                    lblNumDoc.Visible = true;
                    tbNumChiusura.Visible = true;
                    tbNumDoc.Visible = true;
                    lblSerialNumber.Text = "Serial Number RT";
                    tbSerialNumber.Visible = true;
                }
            }
            else
            {
                this.flag_know_doc = 1;
                lblNumChiusura.Visible = true;
                lblNumDoc.Visible = true;
                tbNumChiusura.Visible = true;
                tbNumDoc.Visible = true;
                lblSerialNumber.Text = "Serial Number RT";
                tbSerialNumber.Visible = true;
            }
    
                DialogResult res = this.ShowDialog();
                        
                // When the original is absent, closingNum, docNum and Serial keep whatever the
                // caller passed in.
                if (flag_know_doc == 1)
                {
                    closingNum =  string.Format("{0}", SafeConvert.ToString(tbNumChiusura.Text));
                    docNum =  string.Format("{0}", SafeConvert.ToString(tbNumDoc.Text));
                    Serial = string.Format("{0}", SafeConvert.ToString(tbSerialNumber.Text));
                }
                else
                {
                }

                // dateDoc is overwritten in both modes, even after Cancel.
                dateDoc = string.Format("{0}", SafeConvert.ToString(tbDocDate.Text));
                // Returns the enum's integer value, for example 1 for OK and 2 for Cancel.
                return Convert.ToInt32(res);
        }

        private void btnFind_Click(object sender, EventArgs e)
        {
            // On failure DialogResult stays unset, so the modal form stays open for correction.
            if (CheckValues())
                this.DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// The checks run in order and stop at the first failure with a warning: missing fields,
        /// then the numeric closure and document numbers, then the date.
        /// </summary>
        private bool CheckValues()
        {
            if (flag_know_doc == 1)
            {
                if (
                     (String.IsNullOrEmpty(tbNumChiusura.Text) ||
                     String.IsNullOrEmpty(tbNumDoc.Text) ||
                     String.IsNullOrEmpty(tbDocDate.Text)) ||
                     String.IsNullOrEmpty(tbSerialNumber.Text)
                 )
                 {
                    _bl.MsgWarning("Dati Mancanti".T(), int.MaxValue);
                    return false;
                }

            }
            else
            {
            }

            if (flag_know_doc == 1)
            {
                if (!SafeConvert.ToInt32(tbNumChiusura.Text).IsNumeric(false))
                {
                    _bl.MsgWarning("Num Chiusura Non Numerica".T(), int.MaxValue);
                    return false;
                }

                if (!SafeConvert.ToInt32(tbNumDoc.Text).IsNumeric(false))
                {
                    _bl.MsgWarning("Num Documento Non Numerica".T(), int.MaxValue);
                    return false;
                }
            }

            // This check runs in both modes, so an empty date blocks OK even when no original
            // document is given.
            if (!SafeConvert.ToDate(tbDocDate.Text, DateTime.MinValue).IsDateTime(false) || string.IsNullOrEmpty(tbDocDate.Text))
            {
                _bl.MsgWarning("Data Documento Non corretta (ddmmyy)".T(), int.MaxValue);
                return false;
            }

            return true;
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
        }

        private void tbNumChiusura_Click(object sender, EventArgs e)
        {
            KeypadParameters kp = new KeypadParameters("Num Chiusura".T(),
            40);
            KeypadResult kr;
            // The box changes only when NumericKeypad returns true, so a dismissed keypad keeps
            // the previous text.
            if (_bl.NumericKeypad(kp,out kr))
            {
                tbNumChiusura.Text = kr.StringValue;
            }
        }

        private void tbNumDoc_Click(object sender, EventArgs e)
        {
            KeypadParameters kp = new KeypadParameters("Num Doc".T(),
                40);
            KeypadResult kr;
            if (_bl.NumericKeypad(kp, out kr))
            {
                tbNumDoc.Text = kr.StringValue;
            }
        }

        private void tbDocDate_Click(object sender, EventArgs e)
        {
            PromptDateParameters pr = new PromptDateParameters();
            // The prompt starts at today, and the form is disposed by the using block. On OK the
            // chosen value is read back from pr and written as two-digit day, two-digit month and
            // four-digit year.
            using (DatePromptForm form = new DatePromptForm())
            {
                pr.DateValue = DateTime.Today;
                pr.Title = "Data Documento".T();
                form.RequestDate(pr);
                if (form.DialogResult == DialogResult.OK)
                    tbDocDate.Text = pr.DateValue.ToString("ddMMyyyy");
            }
                      
        }

        private void tbSerialNumber_Click(object sender, EventArgs e)
        {
            // AlphaKeypad accepts letters, and CheckValues applies no numeric check to the serial.
            KeypadParameters kp = new KeypadParameters("Serial Number".T(), 40);
            KeypadResult kr;
            if (_bl.AlphaKeypad(kp, out kr))
            {
                tbSerialNumber.Text = kr.StringValue;
            }
        }

    }


}
