using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace WeighbridgeModule.TicketEditorViews
{
    partial class ManualPriceInputForm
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
            this.btnCancel = new Button();
            this.btnOK = new Button();
            this.txtUnitExcTax = new TextBox();
            this.labUnit = new Label();
            this.labUnit2 = new Label();
            this.txtUnitIncTax = new TextBox();
            this.label2 = new Label();
            this.label3 = new Label();
            this.labTaxRate = new Label();
            this.labTaxRateTotalCharge = new Label();
            this.label4 = new Label();
            this.label5 = new Label();
            this.txtTotalChargeIncTax = new TextBox();
            this.labQty = new Label();
            this.txtTotalChargeExcTax = new TextBox();
            this.label8 = new Label();
            this.labQty2 = new Label();
            this.groupBox1 = new GroupBox();
            this.groupBox2 = new GroupBox();
            this.label9 = new Label();
            this.btnRevert = new Button();
            this.label1 = new Label();
            this.txtTaxRate = new TextBox();
            this.label6 = new Label();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.btnCancel.Location = new Point(117, 296);
            this.btnCancel.Margin = new Padding(1);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(73, 30);
            this.btnCancel.TabIndex = 3;
            this.btnCancel.Text = "&Cancel";
            this.btnCancel.TextImageRelation = TextImageRelation.ImageBeforeText;
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // btnOK
            // 
            this.btnOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.btnOK.DialogResult = DialogResult.OK;
            this.btnOK.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.btnOK.Location = new Point(10, 296);
            this.btnOK.Margin = new Padding(1);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new Size(105, 30);
            this.btnOK.TabIndex = 2;
            this.btnOK.Text = "&OK";
            this.btnOK.TextImageRelation = TextImageRelation.ImageBeforeText;
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // txtUnitExcTax
            // 
            this.txtUnitExcTax.Font = new Font("Consolas", 18F, FontStyle.Bold);
            this.txtUnitExcTax.Location = new Point(6, 44);
            this.txtUnitExcTax.Margin = new Padding(2);
            this.txtUnitExcTax.MaxLength = 10;
            this.txtUnitExcTax.Name = "txtUnitExcTax";
            this.txtUnitExcTax.Size = new Size(114, 36);
            this.txtUnitExcTax.TabIndex = 0;
            this.txtUnitExcTax.Text = "12.30";
            this.txtUnitExcTax.TextAlign = HorizontalAlignment.Right;
            this.txtUnitExcTax.TextChanged += new System.EventHandler(this.txtUnitExcTax_TextChanged);
            // 
            // labUnit
            // 
            this.labUnit.AutoSize = true;
            this.labUnit.Font = new Font("Consolas", 12F, FontStyle.Bold, GraphicsUnit.Point, 0);
            this.labUnit.Location = new Point(124, 52);
            this.labUnit.Margin = new Padding(2, 0, 2, 0);
            this.labUnit.Name = "labUnit";
            this.labUnit.Size = new Size(63, 19);
            this.labUnit.TabIndex = 1;
            this.labUnit.Text = "per TN";
            // 
            // labUnit2
            // 
            this.labUnit2.AutoSize = true;
            this.labUnit2.Font = new Font("Consolas", 12F, FontStyle.Bold, GraphicsUnit.Point, 0);
            this.labUnit2.Location = new Point(127, 76);
            this.labUnit2.Margin = new Padding(2, 0, 2, 0);
            this.labUnit2.Name = "labUnit2";
            this.labUnit2.Size = new Size(63, 19);
            this.labUnit2.TabIndex = 8;
            this.labUnit2.Text = "per TN";
            // 
            // txtUnitIncTax
            // 
            this.txtUnitIncTax.Font = new Font("Consolas", 18F, FontStyle.Bold);
            this.txtUnitIncTax.Location = new Point(9, 68);
            this.txtUnitIncTax.Margin = new Padding(2);
            this.txtUnitIncTax.MaxLength = 10;
            this.txtUnitIncTax.Name = "txtUnitIncTax";
            this.txtUnitIncTax.Size = new Size(114, 36);
            this.txtUnitIncTax.TabIndex = 0;
            this.txtUnitIncTax.Text = "13.53";
            this.txtUnitIncTax.TextAlign = HorizontalAlignment.Right;
            this.txtUnitIncTax.TextChanged += new System.EventHandler(this.txtUnitIncTax_TextChanged);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.label2.Location = new Point(6, 26);
            this.label2.Name = "label2";
            this.label2.Size = new Size(120, 13);
            this.label2.TabIndex = 1;
            this.label2.Text = "Unit price exclude GST:";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.label3.Location = new Point(9, 53);
            this.label3.Name = "label3";
            this.label3.Size = new Size(117, 13);
            this.label3.TabIndex = 3;
            this.label3.Text = "Unit price include GST:";
            // 
            // labTaxRate
            // 
            this.labTaxRate.AutoSize = true;
            this.labTaxRate.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.labTaxRate.Location = new Point(6, 24);
            this.labTaxRate.Name = "labTaxRate";
            this.labTaxRate.Size = new Size(94, 13);
            this.labTaxRate.TabIndex = 11;
            this.labTaxRate.Text = " GST (10%): $1.23";
            // 
            // labTaxRateTotalCharge
            // 
            this.labTaxRateTotalCharge.AutoSize = true;
            this.labTaxRateTotalCharge.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.labTaxRateTotalCharge.Location = new Point(330, 24);
            this.labTaxRateTotalCharge.Name = "labTaxRateTotalCharge";
            this.labTaxRateTotalCharge.Size = new Size(94, 13);
            this.labTaxRateTotalCharge.TabIndex = 18;
            this.labTaxRateTotalCharge.Text = " GST (10%): $2.46";
            // 
            // label4
            // 
            this.label4.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.label4.AutoSize = true;
            this.label4.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.label4.Location = new Point(330, 53);
            this.label4.Name = "label4";
            this.label4.Size = new Size(122, 13);
            this.label4.TabIndex = 15;
            this.label4.Text = "Total price include GST:";
            // 
            // label5
            // 
            this.label5.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.label5.AutoSize = true;
            this.label5.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.label5.Location = new Point(327, 26);
            this.label5.Name = "label5";
            this.label5.Size = new Size(125, 13);
            this.label5.TabIndex = 12;
            this.label5.Text = "Total price exclude GST:";
            // 
            // txtTotalChargeIncTax
            // 
            this.txtTotalChargeIncTax.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.txtTotalChargeIncTax.Font = new Font("Consolas", 18F, FontStyle.Bold);
            this.txtTotalChargeIncTax.Location = new Point(330, 68);
            this.txtTotalChargeIncTax.Margin = new Padding(2);
            this.txtTotalChargeIncTax.MaxLength = 10;
            this.txtTotalChargeIncTax.Name = "txtTotalChargeIncTax";
            this.txtTotalChargeIncTax.Size = new Size(133, 36);
            this.txtTotalChargeIncTax.TabIndex = 1;
            this.txtTotalChargeIncTax.Text = "27.06";
            this.txtTotalChargeIncTax.TextAlign = HorizontalAlignment.Right;
            this.txtTotalChargeIncTax.TextChanged += new System.EventHandler(this.txtTotalIncTax_TextChanged);
            // 
            // labQty
            // 
            this.labQty.AutoSize = true;
            this.labQty.Font = new Font("Consolas", 12F, FontStyle.Bold, GraphicsUnit.Point, 0);
            this.labQty.Location = new Point(214, 52);
            this.labQty.Margin = new Padding(2, 0, 2, 0);
            this.labQty.Name = "labQty";
            this.labQty.Size = new Size(72, 19);
            this.labQty.TabIndex = 13;
            this.labQty.Text = "x 2.0 =";
            // 
            // txtTotalChargeExcTax
            // 
            this.txtTotalChargeExcTax.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.txtTotalChargeExcTax.Font = new Font("Consolas", 18F, FontStyle.Bold);
            this.txtTotalChargeExcTax.Location = new Point(327, 44);
            this.txtTotalChargeExcTax.Margin = new Padding(2);
            this.txtTotalChargeExcTax.MaxLength = 10;
            this.txtTotalChargeExcTax.Name = "txtTotalChargeExcTax";
            this.txtTotalChargeExcTax.Size = new Size(136, 36);
            this.txtTotalChargeExcTax.TabIndex = 1;
            this.txtTotalChargeExcTax.Text = "24.60";
            this.txtTotalChargeExcTax.TextAlign = HorizontalAlignment.Right;
            this.txtTotalChargeExcTax.TextChanged += new System.EventHandler(this.txtTotalExcTax_TextChanged);
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.label8.Location = new Point(215, 26);
            this.label8.Name = "label8";
            this.label8.Size = new Size(26, 13);
            this.label8.TabIndex = 19;
            this.label8.Text = "Qty:";
            // 
            // labQty2
            // 
            this.labQty2.AutoSize = true;
            this.labQty2.Font = new Font("Consolas", 12F, FontStyle.Bold, GraphicsUnit.Point, 0);
            this.labQty2.Location = new Point(217, 76);
            this.labQty2.Margin = new Padding(2, 0, 2, 0);
            this.labQty2.Name = "labQty2";
            this.labQty2.Size = new Size(72, 19);
            this.labQty2.TabIndex = 20;
            this.labQty2.Text = "x 2.0 =";
            // 
            // groupBox1
            // 
            this.groupBox1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.txtUnitExcTax);
            this.groupBox1.Controls.Add(this.labUnit);
            this.groupBox1.Controls.Add(this.label8);
            this.groupBox1.Controls.Add(this.txtTotalChargeExcTax);
            this.groupBox1.Controls.Add(this.label5);
            this.groupBox1.Controls.Add(this.labQty);
            this.groupBox1.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.groupBox1.Location = new Point(12, 52);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new Size(468, 100);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Exclude GST";
            // 
            // groupBox2
            // 
            this.groupBox2.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.groupBox2.Controls.Add(this.label9);
            this.groupBox2.Controls.Add(this.labTaxRate);
            this.groupBox2.Controls.Add(this.txtUnitIncTax);
            this.groupBox2.Controls.Add(this.labUnit2);
            this.groupBox2.Controls.Add(this.label3);
            this.groupBox2.Controls.Add(this.labTaxRateTotalCharge);
            this.groupBox2.Controls.Add(this.txtTotalChargeIncTax);
            this.groupBox2.Controls.Add(this.label4);
            this.groupBox2.Controls.Add(this.labQty2);
            this.groupBox2.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.groupBox2.Location = new Point(12, 158);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new Size(468, 120);
            this.groupBox2.TabIndex = 1;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Include GST (10%)";
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.label9.Location = new Point(218, 53);
            this.label9.Name = "label9";
            this.label9.Size = new Size(26, 13);
            this.label9.TabIndex = 21;
            this.label9.Text = "Qty:";
            // 
            // btnRevert
            // 
            this.btnRevert.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnRevert.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.btnRevert.Location = new Point(282, 296);
            this.btnRevert.Margin = new Padding(1);
            this.btnRevert.Name = "btnRevert";
            this.btnRevert.Size = new Size(200, 30);
            this.btnRevert.TabIndex = 4;
            this.btnRevert.Text = "Revert to original";
            this.btnRevert.TextImageRelation = TextImageRelation.ImageBeforeText;
            this.btnRevert.UseVisualStyleBackColor = true;
            this.btnRevert.Click += new System.EventHandler(this.btnRevert_Click);
            // 
            // label1
            // 
            this.label1.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.label1.AutoSize = true;
            this.label1.Font = new Font("Microsoft Sans Serif", 9.75F);
            this.label1.Location = new Point(263, 23);
            this.label1.Name = "label1";
            this.label1.Size = new Size(71, 16);
            this.label1.TabIndex = 6;
            this.label1.Text = "GST Rate:";
            // 
            // txtTaxRate
            // 
            this.txtTaxRate.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.txtTaxRate.Font = new Font("Consolas", 18F, FontStyle.Bold);
            this.txtTaxRate.Location = new Point(339, 11);
            this.txtTaxRate.Margin = new Padding(2);
            this.txtTaxRate.MaxLength = 5;
            this.txtTaxRate.Name = "txtTaxRate";
            this.txtTaxRate.Size = new Size(111, 36);
            this.txtTaxRate.TabIndex = 5;
            this.txtTaxRate.Text = "10.0";
            this.txtTaxRate.TextAlign = HorizontalAlignment.Right;
            this.txtTaxRate.WordWrap = false;
            this.txtTaxRate.TextChanged += new System.EventHandler(this.txtTaxRate_TextChanged);
            // 
            // label6
            // 
            this.label6.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.label6.AutoSize = true;
            this.label6.Font = new Font("Consolas", 18F, FontStyle.Bold);
            this.label6.Location = new Point(455, 14);
            this.label6.Name = "label6";
            this.label6.Size = new Size(25, 28);
            this.label6.TabIndex = 7;
            this.label6.Text = "%";
            // 
            // ManualPriceInputForm
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(492, 336);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.txtTaxRate);
            this.Controls.Add(this.btnRevert);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOK);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ManualPriceInputForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.SizeGripStyle = SizeGripStyle.Hide;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Modify price";
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private Button btnCancel;
        private Button btnOK;
        private TextBox txtUnitExcTax;
        private Label labUnit;
        private Label labUnit2;
        private TextBox txtUnitIncTax;
        private Label label2;
        private Label label3;
        private Label labTaxRate;
        private Label labTaxRateTotalCharge;
        private Label label4;
        private Label label5;
        private TextBox txtTotalChargeIncTax;
        private Label labQty;
        private TextBox txtTotalChargeExcTax;
        private Label label8;
        private Label labQty2;
        private GroupBox groupBox1;
        private GroupBox groupBox2;
        private Label label9;
        private Button btnRevert;
        private Label label1;
        private TextBox txtTaxRate;
        private Label label6;
    }
}
