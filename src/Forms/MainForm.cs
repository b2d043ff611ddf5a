/*
 * Main window of a logged-in session. It connects the view model's ticket-list, warning and
 * upload-status events to refreshes of the grid and labels. When first shown, it starts the
 * session and downloads the latest tickets. Search copies the truck number and the open-only
 * choice into the view model's filter before a local search. Log off sets LoggedOff before
 * closing, so Program shows the login window again instead of exiting.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using WeighbridgeModule.ViewModel;

namespace WeighbridgeModule.Forms
{
    partial class MainForm : Form
    {
        private readonly MainViewModel m_viewModel;

        public MainForm(MainViewModel viewModel)
        {
            InitializeComponent();

            m_viewModel = viewModel;
            // The filter starts in step with the checkbox, before any search or download runs.
            m_viewModel.Filter.OpenTicketsOnly = chkOpenOnly.Checked;
            m_viewModel.TicketListUpdated += (s, e) => RefreshTickets();
            m_viewModel.WarningMessageUpdated += (s, e) => RefreshWarning();
            m_viewModel.Session.UploadStatusChanged += (s, e) => RefreshUploadStatus();

            Text = string.Format("Weighbridge - {0} ({1})", m_viewModel.Session.Token.User.UserName, Program.InstallationSettings.ScaleSiteName);
            // The upload labels are filled once here; later changes arrive through
            // UploadStatusChanged.
            RefreshUploadStatus();
        }

        /// <summary>
        /// True when the window closed because the user logged off.
        /// </summary>
        public bool LoggedOff { get; private set; }

        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);

            m_viewModel.Session.Start();
            await m_viewModel.DownloadLatestTickets();
        }

        private void RefreshTickets()
        {
            gridTickets.Rows.Clear();
            foreach (var ticket in m_viewModel.Tickets)
            {
                // The sync column shows the last sync error when there is one, and otherwise the
                // name of the sync status.
                string sync = string.IsNullOrEmpty(ticket.Sync.LastError) ? ticket.Sync.Status.ToString() : ticket.Sync.LastError;
                gridTickets.Rows.Add(ticket.TicketNumber, ticket.TruckNumber, ticket.TruckPlateNumber, ticket.CustomerName,
                    ticket.Status, sync, string.Format("{0:g}", ticket.GenerationTime));
            }
        }

        private void RefreshWarning()
        {
            var warning = m_viewModel.CurrentWarning;
            labWarning.Text = warning == null ? string.Empty : warning.Message;
            // Critical warnings show in red and plain warnings in dark orange. Any other type, or
            // no warning at all, uses the normal text colour.
            labWarning.ForeColor = warning != null && warning.MessageType == WarningMessageType.Critical ? Color.Red
                : warning != null && warning.MessageType == WarningMessageType.Warning ? Color.DarkOrange
                : SystemColors.ControlText;
        }

        private void RefreshUploadStatus()
        {
            labUploading.Text = m_viewModel.UploadingStatusText;
            labUpload.Text = m_viewModel.UploadStatusText;
            // The ticket grid is rebuilt on every upload status change as well.
            RefreshTickets();
        }

        private async void btnSearch_Click(object sender, EventArgs e)
        {
            m_viewModel.Filter.TruckNumber = txtTruckNumber.Text.Trim();
            m_viewModel.Filter.OpenTicketsOnly = chkOpenOnly.Checked;
            await m_viewModel.SearchLocalTickets();
        }

        private async void btnRefresh_Click(object sender, EventArgs e)
        {
            await m_viewModel.DownloadLatestTickets();
        }

        private void btnLogOff_Click(object sender, EventArgs e)
        {
            m_viewModel.LogOff();
            LoggedOff = true;
            Close();
        }
    }
}
