namespace FiscalPrinterEpsonFP90III
{
    partial class LotteryCode
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.tbLotteryCode = new System.Windows.Forms.TextBox();
            this.label11 = new System.Windows.Forms.Label();
            this.btnCancel = new TCPOS.FrontEnd.UserInterface.Controls.PosButton2();
            this.btnConfirm = new TCPOS.FrontEnd.UserInterface.Controls.PosButton2();
            this.btnCancCode = new TCPOS.FrontEnd.UserInterface.Controls.PosButton2();
            this.SuspendLayout();
            // 
            // tbLotteryCode
            // 
            this.tbLotteryCode.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tbLotteryCode.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tbLotteryCode.Location = new System.Drawing.Point(170, 33);
            this.tbLotteryCode.MaxLength = 20;
            this.tbLotteryCode.Name = "tbLotteryCode";
            this.tbLotteryCode.Size = new System.Drawing.Size(280, 31);
            this.tbLotteryCode.TabIndex = 43;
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
            this.label11.Size = new System.Drawing.Size(157, 25);
            this.label11.TabIndex = 44;
            this.label11.Text = "Codice Lotteria";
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
            this.btnCancCode.Size = new System.Drawing.Size(206, 75);
            this.btnCancCode.TabIndex = 55;
            this.btnCancCode.Text = "Elimina Codice";
            this.btnCancCode.UseVisualStyleBackColor = false;
            this.btnCancCode.Click += new System.EventHandler(this.btnCancCode_Click);
            // 
            // LotteryCode
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(470, 444);
            this.ControlBox = false;
            this.Controls.Add(this.btnCancCode);
            this.Controls.Add(this.btnConfirm);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.label11);
            this.Controls.Add(this.tbLotteryCode);
            this.Font = new System.Drawing.Font("Arial", 14.25F, System.Drawing.FontStyle.Bold);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "LotteryCode";
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "InserimentoCodiceLoteria";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.TextBox tbLotteryCode;
        private System.Windows.Forms.Label label11;
        private TCPOS.FrontEnd.UserInterface.Controls.PosButton2 btnCancel;
        private TCPOS.FrontEnd.UserInterface.Controls.PosButton2 btnConfirm;
        private TCPOS.FrontEnd.UserInterface.Controls.PosButton2 btnCancCode;
    }
}
