using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace WeighbridgeModule.Forms
{
    partial class MainForm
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
            this.panTop = new Panel();
            this.label1 = new Label();
            this.txtTruckNumber = new TextBox();
            this.btnSearch = new Button();
            this.chkOpenOnly = new CheckBox();
            this.btnRefresh = new Button();
            this.btnLogOff = new Button();
            this.gridTickets = new DataGridView();
            this.colTicketNumber = new DataGridViewTextBoxColumn();
            this.colTruck = new DataGridViewTextBoxColumn();
            this.colPlate = new DataGridViewTextBoxColumn();
            this.colCustomer = new DataGridViewTextBoxColumn();
            this.colStatus = new DataGridViewTextBoxColumn();
            this.colSync = new DataGridViewTextBoxColumn();
            this.colDate = new DataGridViewTextBoxColumn();
            this.statusStrip = new StatusStrip();
            this.labWarning = new ToolStripStatusLabel();
            this.labUploading = new ToolStripStatusLabel();
            this.labUpload = new ToolStripStatusLabel();
            this.panTop.SuspendLayout();
            ((ISupportInitialize)(this.gridTickets)).BeginInit();
            this.statusStrip.SuspendLayout();
            this.SuspendLayout();
            // 
            // panTop
            // 
            this.panTop.Controls.Add(this.btnLogOff);
            this.panTop.Controls.Add(this.btnRefresh);
            this.panTop.Controls.Add(this.chkOpenOnly);
            this.panTop.Controls.Add(this.btnSearch);
            this.panTop.Controls.Add(this.txtTruckNumber);
            this.panTop.Controls.Add(this.label1);
            this.panTop.Dock = DockStyle.Top;
            this.panTop.Location = new Point(0, 0);
            this.panTop.Name = "panTop";
            this.panTop.Size = new Size(884, 44);
            this.panTop.TabIndex = 0;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(12, 15);
            this.label1.Name = "label1";
            this.label1.Size = new Size(38, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Truck:";
            // 
            // txtTruckNumber
            // 
            this.txtTruckNumber.Location = new Point(56, 12);
            this.txtTruckNumber.Name = "txtTruckNumber";
            this.txtTruckNumber.Size = new Size(140, 20);
            this.txtTruckNumber.TabIndex = 1;
            // 
            // btnSearch
            // 
            this.btnSearch.Location = new Point(202, 8);
            this.btnSearch.Name = "btnSearch";
            this.btnSearch.Size = new Size(80, 28);
            this.btnSearch.TabIndex = 2;
            this.btnSearch.Text = "&Search";
            this.btnSearch.UseVisualStyleBackColor = true;
            this.btnSearch.Click += new System.EventHandler(this.btnSearch_Click);
            // 
            // chkOpenOnly
            // 
            this.chkOpenOnly.AutoSize = true;
            this.chkOpenOnly.Location = new Point(292, 14);
            this.chkOpenOnly.Name = "chkOpenOnly";
            this.chkOpenOnly.Size = new Size(115, 17);
            this.chkOpenOnly.TabIndex = 3;
            this.chkOpenOnly.Text = "Open tickets only";
            this.chkOpenOnly.UseVisualStyleBackColor = true;
            // 
            // btnRefresh
            // 
            this.btnRefresh.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btnRefresh.Location = new Point(706, 8);
            this.btnRefresh.Name = "btnRefresh";
            this.btnRefresh.Size = new Size(80, 28);
            this.btnRefresh.TabIndex = 4;
            this.btnRefresh.Text = "&Refresh";
            this.btnRefresh.UseVisualStyleBackColor = true;
            this.btnRefresh.Click += new System.EventHandler(this.btnRefresh_Click);
            // 
            // btnLogOff
            // 
            this.btnLogOff.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btnLogOff.Location = new Point(792, 8);
            this.btnLogOff.Name = "btnLogOff";
            this.btnLogOff.Size = new Size(80, 28);
            this.btnLogOff.TabIndex = 5;
            this.btnLogOff.Text = "Log &off";
            this.btnLogOff.UseVisualStyleBackColor = true;
            this.btnLogOff.Click += new System.EventHandler(this.btnLogOff_Click);
            // 
            // gridTickets
            // 
            this.gridTickets.AllowUserToAddRows = false;
            this.gridTickets.AllowUserToDeleteRows = false;
            this.gridTickets.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            this.gridTickets.Columns.AddRange(new DataGridViewColumn[] {
            this.colTicketNumber,
            this.colTruck,
            this.colPlate,
            this.colCustomer,
            this.colStatus,
            this.colSync,
            this.colDate});
            this.gridTickets.Dock = DockStyle.Fill;
            this.gridTickets.Location = new Point(0, 44);
            this.gridTickets.Name = "gridTickets";
            this.gridTickets.ReadOnly = true;
            this.gridTickets.RowHeadersVisible = false;
            this.gridTickets.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            this.gridTickets.Size = new Size(884, 395);
            this.gridTickets.TabIndex = 1;
            // 
            // columns
            // 
            this.colTicketNumber.HeaderText = "Ticket";
            this.colTicketNumber.Name = "colTicketNumber";
            this.colTruck.HeaderText = "Truck";
            this.colTruck.Name = "colTruck";
            this.colPlate.HeaderText = "Plate";
            this.colPlate.Name = "colPlate";
            this.colCustomer.HeaderText = "Customer";
            this.colCustomer.Name = "colCustomer";
            this.colStatus.HeaderText = "Status";
            this.colStatus.Name = "colStatus";
            this.colSync.HeaderText = "Sync";
            this.colSync.Name = "colSync";
            this.colDate.HeaderText = "Date";
            this.colDate.Name = "colDate";
            // 
            // statusStrip
            // 
            this.statusStrip.Items.AddRange(new ToolStripItem[] {
            this.labWarning,
            this.labUploading,
            this.labUpload});
            this.statusStrip.Location = new Point(0, 439);
            this.statusStrip.Name = "statusStrip";
            this.statusStrip.Size = new Size(884, 22);
            this.statusStrip.TabIndex = 2;
            // 
            // labWarning
            // 
            this.labWarning.Name = "labWarning";
            this.labWarning.Spring = true;
            this.labWarning.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // labUploading
            // 
            this.labUploading.Name = "labUploading";
            // 
            // labUpload
            // 
            this.labUpload.Name = "labUpload";
            // 
            // MainForm
            // 
            this.AcceptButton = this.btnSearch;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(884, 461);
            this.Controls.Add(this.gridTickets);
            this.Controls.Add(this.statusStrip);
            this.Controls.Add(this.panTop);
            this.Name = "MainForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Weighbridge";
            this.panTop.ResumeLayout(false);
            this.panTop.PerformLayout();
            ((ISupportInitialize)(this.gridTickets)).EndInit();
            this.statusStrip.ResumeLayout(false);
            this.statusStrip.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private Panel panTop;
        private Label label1;
        private TextBox txtTruckNumber;
        private Button btnSearch;
        private CheckBox chkOpenOnly;
        private Button btnRefresh;
        private Button btnLogOff;
        private DataGridView gridTickets;
        private DataGridViewTextBoxColumn colTicketNumber;
        private DataGridViewTextBoxColumn colTruck;
        private DataGridViewTextBoxColumn colPlate;
        private DataGridViewTextBoxColumn colCustomer;
        private DataGridViewTextBoxColumn colStatus;
        private DataGridViewTextBoxColumn colSync;
        private DataGridViewTextBoxColumn colDate;
        private StatusStrip statusStrip;
        private ToolStripStatusLabel labWarning;
        private ToolStripStatusLabel labUploading;
        private ToolStripStatusLabel labUpload;
    }
}
