using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace WeighbridgeModule.Forms
{
    partial class LoginForm
    {
        private IContainer components;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.label1 = new Label();
            this.txtCompany = new TextBox();
            this.label2 = new Label();
            this.txtServer = new TextBox();
            this.label3 = new Label();
            this.txtUserName = new TextBox();
            this.label4 = new Label();
            this.txtPassword = new TextBox();
            this.chkOfflineFirst = new CheckBox();
            this.btnLogin = new Button();
            this.labStatus = new Label();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(12, 15);
            this.label1.Name = "label1";
            this.label1.Size = new Size(54, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Company:";
            // 
            // txtCompany
            // 
            this.txtCompany.Location = new Point(100, 12);
            this.txtCompany.Name = "txtCompany";
            this.txtCompany.ReadOnly = true;
            this.txtCompany.Size = new Size(250, 20);
            this.txtCompany.TabIndex = 1;
            this.txtCompany.TabStop = false;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new Point(12, 41);
            this.label2.Name = "label2";
            this.label2.Size = new Size(41, 13);
            this.label2.TabIndex = 2;
            this.label2.Text = "Server:";
            // 
            // txtServer
            // 
            this.txtServer.Location = new Point(100, 38);
            this.txtServer.Name = "txtServer";
            this.txtServer.ReadOnly = true;
            this.txtServer.Size = new Size(250, 20);
            this.txtServer.TabIndex = 3;
            this.txtServer.TabStop = false;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new Point(12, 73);
            this.label3.Name = "label3";
            this.label3.Size = new Size(61, 13);
            this.label3.TabIndex = 4;
            this.label3.Text = "User name:";
            // 
            // txtUserName
            // 
            this.txtUserName.Location = new Point(100, 70);
            this.txtUserName.Name = "txtUserName";
            this.txtUserName.Size = new Size(250, 20);
            this.txtUserName.TabIndex = 5;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new Point(12, 99);
            this.label4.Name = "label4";
            this.label4.Size = new Size(56, 13);
            this.label4.TabIndex = 6;
            this.label4.Text = "Password:";
            // 
            // txtPassword
            // 
            this.txtPassword.Location = new Point(100, 96);
            this.txtPassword.Name = "txtPassword";
            this.txtPassword.Size = new Size(250, 20);
            this.txtPassword.TabIndex = 7;
            this.txtPassword.UseSystemPasswordChar = true;
            // 
            // chkOfflineFirst
            // 
            this.chkOfflineFirst.AutoSize = true;
            this.chkOfflineFirst.Location = new Point(100, 124);
            this.chkOfflineFirst.Name = "chkOfflineFirst";
            this.chkOfflineFirst.Size = new Size(160, 17);
            this.chkOfflineFirst.TabIndex = 8;
            this.chkOfflineFirst.Text = "Authenticate offline first";
            this.chkOfflineFirst.UseVisualStyleBackColor = true;
            // 
            // btnLogin
            // 
            this.btnLogin.Location = new Point(250, 150);
            this.btnLogin.Name = "btnLogin";
            this.btnLogin.Size = new Size(100, 30);
            this.btnLogin.TabIndex = 9;
            this.btnLogin.Text = "&Log in";
            this.btnLogin.UseVisualStyleBackColor = true;
            this.btnLogin.Click += new System.EventHandler(this.btnLogin_Click);
            // 
            // labStatus
            // 
            this.labStatus.Location = new Point(12, 190);
            this.labStatus.Name = "labStatus";
            this.labStatus.Size = new Size(338, 70);
            this.labStatus.TabIndex = 10;
            // 
            // LoginForm
            // 
            this.AcceptButton = this.btnLogin;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(364, 270);
            this.Controls.Add(this.labStatus);
            this.Controls.Add(this.btnLogin);
            this.Controls.Add(this.chkOfflineFirst);
            this.Controls.Add(this.txtPassword);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.txtUserName);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.txtServer);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.txtCompany);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "LoginForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Weighbridge - Log in";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private Label label1;
        private TextBox txtCompany;
        private Label label2;
        private TextBox txtServer;
        private Label label3;
        private TextBox txtUserName;
        private Label label4;
        private TextBox txtPassword;
        private CheckBox chkOfflineFirst;
        private Button btnLogin;
        private Label labStatus;
    }
}
