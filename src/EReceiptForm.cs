/*
 * Modal dialog where the operator types or scans an e-receipt code. OpenForm takes the current
 * code by ref, prefills the text box with it, and enables the delete button only when a code
 * exists. It then blocks in ShowDialog until a button handler sets DialogResult. Afterwards it
 * writes Cod back into the caller's variable and returns the result as an int. Cod is assigned
 * only by Confirm after a non-empty check, so the caller must use the return value to tell
 * confirm, delete and cancel apart.
 */
using TCPOS.FrontEnd.BusinessLogic;
using TCPOS.FrontEnd.DataClasses;
using TCPOS.FrontEnd.UserInterface;
using TCPOS.FrontEnd.UserInterface.Interfaces;
using System;
using System.Windows.Forms;
using TCPOS.FrontEnd.Devices.SharedInterfaces;
using TCPOS.FrontEnd.UserInterface.Controls;
using TCPOS.Translation;

namespace FiscalPrinterEpsonFP90III
{
    public class EReceiptForm : Form, IObjectResult
    {
        public BLogic _bl; 
        private object objRes = null;
        private string Cod = String.Empty;
        private TextBox tbEReceipt;
        private Label label11;
        private PosButton2 btnCancel;
        private PosButton2 btnConfirm;
        private PosButton2 btnCancCode;
        private System.ComponentModel.IContainer components = null;

        public EReceiptForm()
        {
            InitializeComponent();
            // Translation runs after InitializeComponent because the controls it retitles must
            // already exist.
            UserInterfaceHelper.TranslateForm(this);
        }

        public int OpenForm(BLogic BL, ref string LCode)
        {
            
            this._bl = BL;

            DbSystemParameters.CountryCodes CurrentCountry = DbSystemParameters.CountryCodes.C380_ITALY;

            if (BL.DB.SystemParameters != null)
                CurrentCountry = BL.DB.SystemParameters.Country;

            if (!string.IsNullOrEmpty(LCode))
            {
                this.tbEReceipt.Text = LCode;
                this.btnCancCode.Enabled = true;
            }
            else
                this.btnCancCode.Enabled = false;

            // Every button has DialogResult None in the designer, so only the click handlers below
            // close the dialog.
            DialogResult dr = base.ShowDialog();
            // The code is copied back whatever the result; on Abort or Cancel, Cod still holds its
            // initial empty value.
            LCode = this.Cod;
            // The WinForms enum values are returned, for example OK as 1, Cancel as 2 and Abort as
            // 3.
            return Convert.ToInt32(dr);
        }

        private void tbTextEdit_Enter(object sender, EventArgs e)
        {
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            // Abort marks leaving without change, keeping it distinct from the delete button,
            // which uses Cancel.
            base.DialogResult = DialogResult.Abort;
        }

        private void btnConfirm_Click(object sender, EventArgs e)
        {
            // On failed validation DialogResult is left unset, so the dialog stays open for
            // another entry.
            if (this.CheckValues())
            {
                this.Cod = this.tbEReceipt.Text;

                base.DialogResult = DialogResult.OK;
            }
        }

        private void btnCancCode_Click(object sender, EventArgs e)
        {
            // Cancel is the result the caller receives when the operator asks to remove the
            // existing code.
            base.DialogResult = DialogResult.Cancel;
        }

        private bool CheckValues()
        {
            string LRoundMsg = string.Empty;
            if (string.IsNullOrEmpty(tbEReceipt.Text))
            {
                // Only emptiness is checked; any non-empty text up to the box's 256-character
                // limit is accepted.
                _bl.MsgWarning(Trl.T("Campo E-Receipt vuoto"), int.MaxValue);                
                return false;
            }
           
            
            return true;
        }

        public bool ProcessBarcode(BarcodeInfo barcodeInfo)
        {
            // A scan replaces the whole text but does not confirm; the operator still has to press
            // Confirm.
            this.tbEReceipt.Text = barcodeInfo.Barcode;
            return true;
        }


        #region ---------------- IObjectResult ----------------

        #region IObjectResult Members

        bool IObjectResult.AcceptObject(object o)
        {
            // Barcode and card objects are accepted as input; the shown code handles barcodes
            // through ProcessBarcode.
            return (o is BarcodeInfo || o is CardInfo);

        }

        object IObjectResult.ObjectResult
        {
            get
            {
                // objRes is only ever assigned null here, and the setter discards its value.
                return objRes;
            }
            set
            {

            }
        }

        #endregion
        #endregion
        #region Windows Form Designer generated code

        /// <summary> 
        /// Gibt alle verwendeten Ressourcen frei.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.tbEReceipt = new System.Windows.Forms.TextBox();
            this.label11 = new System.Windows.Forms.Label();
            this.btnCancel = new TCPOS.FrontEnd.UserInterface.Controls.PosButton2();
            this.btnConfirm = new TCPOS.FrontEnd.UserInterface.Controls.PosButton2();
            this.btnCancCode = new TCPOS.FrontEnd.UserInterface.Controls.PosButton2();
            this.SuspendLayout();
            // 
            // tbEReceipt
            // 
            this.tbEReceipt.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tbEReceipt.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));         
            this.tbEReceipt.Location = new System.Drawing.Point(170, 33);
            this.tbEReceipt.MaxLength = 256;
            this.tbEReceipt.Name = "tbEReceipt";
            this.tbEReceipt.Size = new System.Drawing.Size(280, 31);
            this.tbEReceipt.TabIndex = 43;
            // 
            // label11
            // 
            this.label11.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.label11.AutoSize = true;
            this.label11.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label11.ForeColor = System.Drawing.Color.Black;
            this.label11.Location = new System.Drawing.Point(10, 33);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(181, 25);
            this.label11.TabIndex = 44;
            this.label11.Text = "Scontrino Digitale";
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnCancel.BackColor = System.Drawing.Color.Red;
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.None;
            this.btnCancel.DisplaySkinCheckbox = false;
            this.btnCancel.DoubleClickToClick = true;
            this.btnCancel.DrawFocusRectangle = false;
            this.btnCancel.DrawInvalid = false;
            this.btnCancel.DrawPushed = false;
            this.btnCancel.DrawShadow = false;
            this.btnCancel.Font = new System.Drawing.Font("Microsoft Sans Serif", 17F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnCancel.ForcedParent = null;
            this.btnCancel.Image = null;
            this.btnCancel.InvertedColors = false;
            this.btnCancel.Location = new System.Drawing.Point(10, 345);
            this.btnCancel.MinimumSize = new System.Drawing.Size(30, 20);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.ShadowBorderDepth = 7;
            this.btnCancel.Size = new System.Drawing.Size(100, 67);
            this.btnCancel.TabIndex = 53;
            this.btnCancel.Text = "Annulla";
            this.btnCancel.UseVisualStyleBackColor = false;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // btnConfirm
            // 
            this.btnConfirm.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnConfirm.BackColor = System.Drawing.Color.Green;
            this.btnConfirm.DialogResult = System.Windows.Forms.DialogResult.None;
            this.btnConfirm.DisplaySkinCheckbox = false;
            this.btnConfirm.DoubleClickToClick = true;
            this.btnConfirm.DrawFocusRectangle = false;
            this.btnConfirm.DrawInvalid = false;
            this.btnConfirm.DrawPushed = false;
            this.btnConfirm.DrawShadow = false;
            this.btnConfirm.Font = new System.Drawing.Font("Microsoft Sans Serif", 17F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnConfirm.ForcedParent = null;
            this.btnConfirm.Image = null;
            this.btnConfirm.InvertedColors = false;
            this.btnConfirm.Location = new System.Drawing.Point(350, 345);
            this.btnConfirm.MinimumSize = new System.Drawing.Size(30, 20);
            this.btnConfirm.Name = "btnConfirm";
            this.btnConfirm.ShadowBorderDepth = 7;
            this.btnConfirm.Size = new System.Drawing.Size(100, 67);
            this.btnConfirm.TabIndex = 54;
            this.btnConfirm.Text = "Inserisci ";
            this.btnConfirm.UseVisualStyleBackColor = false;
            this.btnConfirm.Click += new System.EventHandler(this.btnConfirm_Click);
            // 
            // btnCancCode
            // 
            this.btnCancCode.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.btnCancCode.BackColor = System.Drawing.Color.Khaki;
            this.btnCancCode.DialogResult = System.Windows.Forms.DialogResult.None;
            this.btnCancCode.DisplaySkinCheckbox = false;
            this.btnCancCode.DoubleClickToClick = true;
            this.btnCancCode.DrawFocusRectangle = false;
            this.btnCancCode.DrawInvalid = false;
            this.btnCancCode.DrawPushed = false;
            this.btnCancCode.DrawShadow = false;
            this.btnCancCode.Enabled = false;
            this.btnCancCode.Font = new System.Drawing.Font("Microsoft Sans Serif", 17F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnCancCode.ForcedParent = null;
            this.btnCancCode.Image = null;
            this.btnCancCode.InvertedColors = false;
            this.btnCancCode.Location = new System.Drawing.Point(130, 345);
            this.btnCancCode.MinimumSize = new System.Drawing.Size(30, 20);
            this.btnCancCode.Name = "btnCancCode";
            this.btnCancCode.ShadowBorderDepth = 7;
            this.btnCancCode.Size = new System.Drawing.Size(231, 75);
            this.btnCancCode.TabIndex = 55;
            this.btnCancCode.Text = "Elimina E-Receipt";
            this.btnCancCode.UseVisualStyleBackColor = false;
            this.btnCancCode.Click += new System.EventHandler(this.btnCancCode_Click);
            // 
            // EReceiptForm
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(470, 444);
            this.ControlBox = false;
            this.Controls.Add(this.btnCancCode);
            this.Controls.Add(this.btnConfirm);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.label11);
            this.Controls.Add(this.tbEReceipt);
            this.Font = new System.Drawing.Font("Arial", 14.25F, System.Drawing.FontStyle.Bold);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "EReceiptForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "InserimentoEReceipt";
            this.ResumeLayout(false);
            this.PerformLayout();

        }



        #endregion
    }
}
