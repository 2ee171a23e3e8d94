namespace WelroVio
{
    partial class MainForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.lblEmail = new System.Windows.Forms.Label();
            this.txtEmail = new System.Windows.Forms.TextBox();
            this.lblPassword = new System.Windows.Forms.Label();
            this.txtPassword = new System.Windows.Forms.TextBox();
            this.lblStatus = new System.Windows.Forms.Label();
            this.btnPTT = new System.Windows.Forms.Button();
            this.btnIntercomPTT = new System.Windows.Forms.Button();
            this.chkIntercom = new System.Windows.Forms.CheckBox();
            this.btnReset = new System.Windows.Forms.Button();
            this.txtATC = new System.Windows.Forms.TextBox();
            this.webHistory = new System.Windows.Forms.WebBrowser();
            this.webStatus = new System.Windows.Forms.WebBrowser();
            this.webFrequency = new System.Windows.Forms.WebBrowser();
            this.timerMain = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // lblEmail
            // 
            this.lblEmail.AutoSize = true;
            this.lblEmail.Location = new System.Drawing.Point(12, 15);
            this.lblEmail.Name = "lblEmail";
            this.lblEmail.Size = new System.Drawing.Size(35, 13);
            this.lblEmail.Text = "Email";
            // 
            // txtEmail
            // 
            this.txtEmail.Location = new System.Drawing.Point(70, 12);
            this.txtEmail.Name = "txtEmail";
            this.txtEmail.Size = new System.Drawing.Size(220, 20);
            this.txtEmail.TextChanged += new System.EventHandler(this.txtEmail_TextChanged);
            // 
            // lblPassword
            // 
            this.lblPassword.AutoSize = true;
            this.lblPassword.Location = new System.Drawing.Point(310, 15);
            this.lblPassword.Name = "lblPassword";
            this.lblPassword.Size = new System.Drawing.Size(53, 13);
            this.lblPassword.Text = "Password";
            // 
            // txtPassword
            // 
            this.txtPassword.Location = new System.Drawing.Point(380, 12);
            this.txtPassword.Name = "txtPassword";
            this.txtPassword.Size = new System.Drawing.Size(160, 20);
            this.txtPassword.UseSystemPasswordChar = true;
            this.txtPassword.TextChanged += new System.EventHandler(this.txtPassword_TextChanged);
            // 
            // lblStatus
            // 
            this.lblStatus.Location = new System.Drawing.Point(12, 42);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(760, 20);
            this.lblStatus.Text = "Simulator";
            // 
            // btnPTT
            // 
            this.btnPTT.Location = new System.Drawing.Point(12, 68);
            this.btnPTT.Name = "btnPTT";
            this.btnPTT.Size = new System.Drawing.Size(120, 30);
            this.btnPTT.Text = "Radio PTT";
            this.btnPTT.MouseDown += new System.Windows.Forms.MouseEventHandler(this.btnPTT_MouseDown);
            this.btnPTT.MouseUp += new System.Windows.Forms.MouseEventHandler(this.btnPTT_MouseUp);
            // 
            // btnIntercomPTT
            // 
            this.btnIntercomPTT.Location = new System.Drawing.Point(140, 68);
            this.btnIntercomPTT.Name = "btnIntercomPTT";
            this.btnIntercomPTT.Size = new System.Drawing.Size(120, 30);
            this.btnIntercomPTT.Text = "Intercom PTT";
            this.btnIntercomPTT.MouseDown += new System.Windows.Forms.MouseEventHandler(this.btnIntercomPTT_MouseDown);
            this.btnIntercomPTT.MouseUp += new System.Windows.Forms.MouseEventHandler(this.btnIntercomPTT_MouseUp);
            // 
            // chkIntercom
            // 
            this.chkIntercom.AutoSize = true;
            this.chkIntercom.Location = new System.Drawing.Point(275, 75);
            this.chkIntercom.Name = "chkIntercom";
            this.chkIntercom.Size = new System.Drawing.Size(67, 17);
            this.chkIntercom.Text = "Intercom";
            this.chkIntercom.CheckedChanged += new System.EventHandler(this.chkIntercom_CheckedChanged);
            // 
            // btnReset
            // 
            this.btnReset.Location = new System.Drawing.Point(360, 68);
            this.btnReset.Name = "btnReset";
            this.btnReset.Size = new System.Drawing.Size(120, 30);
            this.btnReset.Text = "Reset ATC";
            this.btnReset.Click += new System.EventHandler(this.btnReset_Click);
            // 
            // txtATC
            // 
            this.txtATC.Location = new System.Drawing.Point(12, 106);
            this.txtATC.Multiline = true;
            this.txtATC.Name = "txtATC";
            this.txtATC.ReadOnly = true;
            this.txtATC.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.txtATC.Size = new System.Drawing.Size(760, 150);
            // 
            // webHistory
            // 
            this.webHistory.Location = new System.Drawing.Point(12, 264);
            this.webHistory.Name = "webHistory";
            this.webHistory.Size = new System.Drawing.Size(250, 250);
            // 
            // webStatus
            // 
            this.webStatus.Location = new System.Drawing.Point(267, 264);
            this.webStatus.Name = "webStatus";
            this.webStatus.Size = new System.Drawing.Size(250, 250);
            // 
            // webFrequency
            // 
            this.webFrequency.Location = new System.Drawing.Point(522, 264);
            this.webFrequency.Name = "webFrequency";
            this.webFrequency.Size = new System.Drawing.Size(250, 250);
            // 
            // timerMain
            // 
            this.timerMain.Interval = 100;
            this.timerMain.Tick += new System.EventHandler(this.timerMain_Tick);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(784, 526);
            this.Controls.Add(this.lblEmail);
            this.Controls.Add(this.txtEmail);
            this.Controls.Add(this.lblPassword);
            this.Controls.Add(this.txtPassword);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.btnPTT);
            this.Controls.Add(this.btnIntercomPTT);
            this.Controls.Add(this.chkIntercom);
            this.Controls.Add(this.btnReset);
            this.Controls.Add(this.txtATC);
            this.Controls.Add(this.webHistory);
            this.Controls.Add(this.webStatus);
            this.Controls.Add(this.webFrequency);
            this.Name = "MainForm";
            this.Text = "ATC Voice";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label lblEmail;
        private System.Windows.Forms.Label lblPassword;
        internal System.Windows.Forms.TextBox txtEmail;
        internal System.Windows.Forms.TextBox txtPassword;
        internal System.Windows.Forms.Label lblStatus;
        private System.Windows.Forms.Button btnPTT;
        private System.Windows.Forms.Button btnIntercomPTT;
        internal System.Windows.Forms.CheckBox chkIntercom;
        private System.Windows.Forms.Button btnReset;
        internal System.Windows.Forms.TextBox txtATC;
        internal System.Windows.Forms.WebBrowser webHistory;
        internal System.Windows.Forms.WebBrowser webStatus;
        internal System.Windows.Forms.WebBrowser webFrequency;
        internal System.Windows.Forms.Timer timerMain;
    }
}
