namespace FiscalPrinterEpsonFP90III
{
    partial class LotteryRetryOrigTrans
    {
        /// <summary>
        /// Variabile di progettazione necessaria.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Pulire le risorse in uso.
        /// </summary>
        /// <param name="disposing">ha valore true se le risorse gestite devono essere eliminate, false in caso contrario.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Codice generato da Progettazione componenti

        /// <summary>
        /// Metodo necessario per il supporto della finestra di progettazione. Non modificare
        /// il contenuto del metodo con l'editor di codice.
        /// </summary>
        private void InitializeComponent()
        {
            this.btnFind = new TCPOS.FrontEnd.UserInterface.Controls.PosButton2();
            this.lblDocDate = new System.Windows.Forms.Label();
            this.tbDocDate = new System.Windows.Forms.TextBox();
            this.lblNumDoc = new System.Windows.Forms.Label();
            this.tbNumDoc = new System.Windows.Forms.TextBox();
            this.lblNumChiusura = new System.Windows.Forms.Label();
            this.tbNumChiusura = new System.Windows.Forms.TextBox();
            this.btnCancel = new TCPOS.FrontEnd.UserInterface.Controls.PosButton2();
            this.lblSerialNumber = new System.Windows.Forms.Label();
            this.tbSerialNumber = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // btnFind
            // 
            this.btnFind.DialogResult = System.Windows.Forms.DialogResult.None;
            this.btnFind.DoubleClickToClick = true;
            this.btnFind.DrawInvalid = false;
            this.btnFind.DrawPushed = false;
            this.btnFind.Font = new System.Drawing.Font("Comic Sans MS", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnFind.ImagePosition = TCPOS.FrontEnd.UserInterface.Controls.ImgPosition.Center;
            this.btnFind.Location = new System.Drawing.Point(69, 207);
            this.btnFind.Name = "btnFind";
            this.btnFind.Size = new System.Drawing.Size(232, 69);
            this.btnFind.TabIndex = 20;
            this.btnFind.TabStop = false;
            this.btnFind.Text = "Ok";
            this.btnFind.UseVisualStyleBackColor = true;
            this.btnFind.Click += new System.EventHandler(this.btnFind_Click);
            // 
            // lblDocDate
            // 
            this.lblDocDate.AutoSize = true;
            this.lblDocDate.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblDocDate.ForeColor = System.Drawing.Color.Black;
            this.lblDocDate.Location = new System.Drawing.Point(14, 98);
            this.lblDocDate.Name = "lblDocDate";
            this.lblDocDate.Size = new System.Drawing.Size(257, 25);
            this.lblDocDate.TabIndex = 18;
            this.lblDocDate.Text = "Date Doc RT (ddmmyyyy)";
            // 
            // tbDocDate
            // 
            this.tbDocDate.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.tbDocDate.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tbDocDate.Location = new System.Drawing.Point(277, 98);
            this.tbDocDate.MaxLength = 20;
            this.tbDocDate.Name = "tbDocDate";
            this.tbDocDate.Size = new System.Drawing.Size(576, 31);
            this.tbDocDate.TabIndex = 19;
            this.tbDocDate.Click += new System.EventHandler(this.tbDocDate_Click);
            // 
            // lblNumDoc
            // 
            this.lblNumDoc.AutoSize = true;
            this.lblNumDoc.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblNumDoc.ForeColor = System.Drawing.Color.Black;
            this.lblNumDoc.Location = new System.Drawing.Point(14, 61);
            this.lblNumDoc.Name = "lblNumDoc";
            this.lblNumDoc.Size = new System.Drawing.Size(134, 25);
            this.lblNumDoc.TabIndex = 16;
            this.lblNumDoc.Text = "Num Doc RT";
            // 
            // tbNumDoc
            // 
            this.tbNumDoc.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.tbNumDoc.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tbNumDoc.Location = new System.Drawing.Point(277, 61);
            this.tbNumDoc.MaxLength = 20;
            this.tbNumDoc.Name = "tbNumDoc";
            this.tbNumDoc.Size = new System.Drawing.Size(576, 31);
            this.tbNumDoc.TabIndex = 17;
            this.tbNumDoc.Click += new System.EventHandler(this.tbNumDoc_Click);
            // 
            // lblNumChiusura
            // 
            this.lblNumChiusura.AutoSize = true;
            this.lblNumChiusura.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblNumChiusura.ForeColor = System.Drawing.Color.Black;
            this.lblNumChiusura.Location = new System.Drawing.Point(14, 24);
            this.lblNumChiusura.Name = "lblNumChiusura";
            this.lblNumChiusura.Size = new System.Drawing.Size(182, 25);
            this.lblNumChiusura.TabIndex = 14;
            this.lblNumChiusura.Text = "Num Chiusura RT";
            // 
            // tbNumChiusura
            // 
            this.tbNumChiusura.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.tbNumChiusura.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tbNumChiusura.Location = new System.Drawing.Point(277, 24);
            this.tbNumChiusura.MaxLength = 20;
            this.tbNumChiusura.Name = "tbNumChiusura";
            this.tbNumChiusura.Size = new System.Drawing.Size(576, 31);
            this.tbNumChiusura.TabIndex = 15;
            this.tbNumChiusura.Click += new System.EventHandler(this.tbNumChiusura_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.BackColor = System.Drawing.Color.Red;
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.None;
            this.btnCancel.DoubleClickToClick = true;
            this.btnCancel.DrawInvalid = false;
            this.btnCancel.DrawPushed = false;
            this.btnCancel.Font = new System.Drawing.Font("Comic Sans MS", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnCancel.ForeColor = System.Drawing.Color.Black;
            this.btnCancel.ImagePosition = TCPOS.FrontEnd.UserInterface.Controls.ImgPosition.Center;
            this.btnCancel.Location = new System.Drawing.Point(434, 207);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(232, 69);
            this.btnCancel.TabIndex = 21;
            this.btnCancel.TabStop = false;
            this.btnCancel.Text = "Exit";
            this.btnCancel.UseVisualStyleBackColor = false;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // lblSerialNumber
            // 
            this.lblSerialNumber.AutoSize = true;
            this.lblSerialNumber.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblSerialNumber.ForeColor = System.Drawing.Color.Black;
            this.lblSerialNumber.Location = new System.Drawing.Point(15, 137);
            this.lblSerialNumber.Name = "lblSerialNumber";
            this.lblSerialNumber.Size = new System.Drawing.Size(182, 25);
            this.lblSerialNumber.TabIndex = 22;
            this.lblSerialNumber.Text = "Serial Number RT";
            // 
            // tbSerialNumber
            // 
            this.tbSerialNumber.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.tbSerialNumber.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tbSerialNumber.Location = new System.Drawing.Point(278, 137);
            this.tbSerialNumber.MaxLength = 20;
            this.tbSerialNumber.Name = "tbSerialNumber";
            this.tbSerialNumber.Size = new System.Drawing.Size(576, 31);
            this.tbSerialNumber.TabIndex = 23;
            this.tbSerialNumber.Click += new System.EventHandler(this.tbSerialNumber_Click);
            // 
            // LotteryRetryOrigTrans
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(869, 297);
            this.Controls.Add(this.lblSerialNumber);
            this.Controls.Add(this.tbSerialNumber);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnFind);
            this.Controls.Add(this.lblDocDate);
            this.Controls.Add(this.tbDocDate);
            this.Controls.Add(this.lblNumDoc);
            this.Controls.Add(this.tbNumDoc);
            this.Controls.Add(this.lblNumChiusura);
            this.Controls.Add(this.tbNumChiusura);
            this.Name = "LotteryRetryOrigTrans";
            this.Text = "LotteryRetryOrigTrans";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private TCPOS.FrontEnd.UserInterface.Controls.PosButton2 btnFind;
        private System.Windows.Forms.Label lblDocDate;
        private System.Windows.Forms.TextBox tbDocDate;
        private System.Windows.Forms.Label lblNumDoc;
        private System.Windows.Forms.TextBox tbNumDoc;
        private System.Windows.Forms.Label lblNumChiusura;
        private System.Windows.Forms.TextBox tbNumChiusura;
        private TCPOS.FrontEnd.UserInterface.Controls.PosButton2 btnCancel;
        private System.Windows.Forms.Label lblSerialNumber;
        private System.Windows.Forms.TextBox tbSerialNumber;
    }
}
