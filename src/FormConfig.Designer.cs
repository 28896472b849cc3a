namespace UCEmailSender
{
    partial class FormConfig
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
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.grpDBServer = new System.Windows.Forms.GroupBox();
            this.txtDBIPAddr = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.grpSMTP = new System.Windows.Forms.GroupBox();
            this.txtEmail = new System.Windows.Forms.TextBox();
            this.label6 = new System.Windows.Forms.Label();
            this.txtSMTPPort = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.chkSMTPSPA = new System.Windows.Forms.CheckBox();
            this.txtSMTPPassword = new System.Windows.Forms.TextBox();
            this.txtSMTPID = new System.Windows.Forms.TextBox();
            this.txtSMTPHost = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.chkAuto = new System.Windows.Forms.CheckBox();
            this.chkSSL = new System.Windows.Forms.CheckBox();
            this.chkTLS = new System.Windows.Forms.CheckBox();
            this.grpDBServer.SuspendLayout();
            this.grpSMTP.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnOK
            // 
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Location = new System.Drawing.Point(79, 352);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 23);
            this.btnOK.TabIndex = 0;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = true;
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(227, 352);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 1;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // grpDBServer
            // 
            this.grpDBServer.Controls.Add(this.txtDBIPAddr);
            this.grpDBServer.Controls.Add(this.label1);
            this.grpDBServer.Location = new System.Drawing.Point(30, 27);
            this.grpDBServer.Name = "grpDBServer";
            this.grpDBServer.Size = new System.Drawing.Size(324, 53);
            this.grpDBServer.TabIndex = 2;
            this.grpDBServer.TabStop = false;
            this.grpDBServer.Text = "Database Server Setting";
            // 
            // txtDBIPAddr
            // 
            this.txtDBIPAddr.Location = new System.Drawing.Point(120, 19);
            this.txtDBIPAddr.Name = "txtDBIPAddr";
            this.txtDBIPAddr.Size = new System.Drawing.Size(198, 21);
            this.txtDBIPAddr.TabIndex = 1;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(6, 22);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(67, 12);
            this.label1.TabIndex = 0;
            this.label1.Text = "IP Address";
            // 
            // grpSMTP
            // 
            this.grpSMTP.Controls.Add(this.chkTLS);
            this.grpSMTP.Controls.Add(this.chkSSL);
            this.grpSMTP.Controls.Add(this.chkAuto);
            this.grpSMTP.Controls.Add(this.txtEmail);
            this.grpSMTP.Controls.Add(this.label6);
            this.grpSMTP.Controls.Add(this.txtSMTPPort);
            this.grpSMTP.Controls.Add(this.label5);
            this.grpSMTP.Controls.Add(this.chkSMTPSPA);
            this.grpSMTP.Controls.Add(this.txtSMTPPassword);
            this.grpSMTP.Controls.Add(this.txtSMTPID);
            this.grpSMTP.Controls.Add(this.txtSMTPHost);
            this.grpSMTP.Controls.Add(this.label4);
            this.grpSMTP.Controls.Add(this.label3);
            this.grpSMTP.Controls.Add(this.label2);
            this.grpSMTP.Location = new System.Drawing.Point(30, 97);
            this.grpSMTP.Name = "grpSMTP";
            this.grpSMTP.Size = new System.Drawing.Size(324, 249);
            this.grpSMTP.TabIndex = 3;
            this.grpSMTP.TabStop = false;
            this.grpSMTP.Text = "SMTP Setting from DB";
            // 
            // txtEmail
            // 
            this.txtEmail.Location = new System.Drawing.Point(68, 209);
            this.txtEmail.Name = "txtEmail";
            this.txtEmail.ReadOnly = true;
            this.txtEmail.Size = new System.Drawing.Size(250, 21);
            this.txtEmail.TabIndex = 11;
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(6, 212);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(37, 12);
            this.label6.TabIndex = 10;
            this.label6.Text = "Email";
            // 
            // txtSMTPPort
            // 
            this.txtSMTPPort.Location = new System.Drawing.Point(120, 51);
            this.txtSMTPPort.Name = "txtSMTPPort";
            this.txtSMTPPort.ReadOnly = true;
            this.txtSMTPPort.Size = new System.Drawing.Size(86, 21);
            this.txtSMTPPort.TabIndex = 9;
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(6, 54);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(27, 12);
            this.label5.TabIndex = 8;
            this.label5.Text = "Port";
            // 
            // chkSMTPSPA
            // 
            this.chkSMTPSPA.AutoSize = true;
            this.chkSMTPSPA.Enabled = false;
            this.chkSMTPSPA.Location = new System.Drawing.Point(38, 141);
            this.chkSMTPSPA.Name = "chkSMTPSPA";
            this.chkSMTPSPA.Size = new System.Drawing.Size(248, 16);
            this.chkSMTPSPA.TabIndex = 7;
            this.chkSMTPSPA.Text = "SPA(Secure Password Authentification)";
            this.chkSMTPSPA.UseVisualStyleBackColor = true;
            // 
            // txtSMTPPassword
            // 
            this.txtSMTPPassword.Enabled = false;
            this.txtSMTPPassword.Location = new System.Drawing.Point(120, 105);
            this.txtSMTPPassword.Name = "txtSMTPPassword";
            this.txtSMTPPassword.Size = new System.Drawing.Size(198, 21);
            this.txtSMTPPassword.TabIndex = 6;
            this.txtSMTPPassword.UseSystemPasswordChar = true;
            // 
            // txtSMTPID
            // 
            this.txtSMTPID.Location = new System.Drawing.Point(120, 78);
            this.txtSMTPID.Name = "txtSMTPID";
            this.txtSMTPID.ReadOnly = true;
            this.txtSMTPID.Size = new System.Drawing.Size(198, 21);
            this.txtSMTPID.TabIndex = 5;
            // 
            // txtSMTPHost
            // 
            this.txtSMTPHost.Location = new System.Drawing.Point(120, 24);
            this.txtSMTPHost.Name = "txtSMTPHost";
            this.txtSMTPHost.ReadOnly = true;
            this.txtSMTPHost.Size = new System.Drawing.Size(198, 21);
            this.txtSMTPHost.TabIndex = 2;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(6, 108);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(62, 12);
            this.label4.TabIndex = 4;
            this.label4.Text = "Password";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(6, 81);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(16, 12);
            this.label3.TabIndex = 3;
            this.label3.Text = "ID";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(6, 27);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(30, 12);
            this.label2.TabIndex = 2;
            this.label2.Text = "Host";
            // 
            // chkAuto
            // 
            this.chkAuto.AutoSize = true;
            this.chkAuto.Enabled = false;
            this.chkAuto.Location = new System.Drawing.Point(38, 176);
            this.chkAuto.Name = "chkAuto";
            this.chkAuto.Size = new System.Drawing.Size(49, 16);
            this.chkAuto.TabIndex = 12;
            this.chkAuto.Text = "Auto";
            this.chkAuto.UseVisualStyleBackColor = true;
            // 
            // chkSSL
            // 
            this.chkSSL.AutoSize = true;
            this.chkSSL.Enabled = false;
            this.chkSSL.Location = new System.Drawing.Point(122, 176);
            this.chkSSL.Name = "chkSSL";
            this.chkSSL.Size = new System.Drawing.Size(47, 16);
            this.chkSSL.TabIndex = 13;
            this.chkSSL.Text = "SSL";
            this.chkSSL.UseVisualStyleBackColor = true;
            // 
            // chkTLS
            // 
            this.chkTLS.AutoSize = true;
            this.chkTLS.Enabled = false;
            this.chkTLS.Location = new System.Drawing.Point(204, 176);
            this.chkTLS.Name = "chkTLS";
            this.chkTLS.Size = new System.Drawing.Size(47, 16);
            this.chkTLS.TabIndex = 14;
            this.chkTLS.Text = "TLS";
            this.chkTLS.UseVisualStyleBackColor = true;
            // 
            // FormConfig
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(381, 387);
            this.Controls.Add(this.grpSMTP);
            this.Controls.Add(this.grpDBServer);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOK);
            this.Name = "FormConfig";
            this.Text = "Sender Configuration";
            this.Load += new System.EventHandler(this.FormConfig_Load);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FormConfig_FormClosing);
            this.grpDBServer.ResumeLayout(false);
            this.grpDBServer.PerformLayout();
            this.grpSMTP.ResumeLayout(false);
            this.grpSMTP.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.GroupBox grpDBServer;
        private System.Windows.Forms.TextBox txtDBIPAddr;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.GroupBox grpSMTP;
        private System.Windows.Forms.TextBox txtSMTPPassword;
        private System.Windows.Forms.TextBox txtSMTPID;
        private System.Windows.Forms.TextBox txtSMTPHost;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label2;
    	private System.Windows.Forms.CheckBox chkSMTPSPA;
		private System.Windows.Forms.TextBox txtSMTPPort;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.TextBox txtEmail;
		private System.Windows.Forms.Label label6;
        private System.Windows.Forms.CheckBox chkTLS;
        private System.Windows.Forms.CheckBox chkSSL;
        private System.Windows.Forms.CheckBox chkAuto;
    }
}
