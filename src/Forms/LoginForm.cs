/*
 * Login window. It shows the installation's company and server and fills in the user name and the
 * offline-first choice from the view model. The login button passes the trimmed user name and the
 * password to the view model's LoginAsync. While a login runs, the session manager's progress
 * messages appear in the status label. On success the resulting main view model is kept and the
 * window closes, and Program reads MainViewModel once the form has ended.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using WeighbridgeModule.Model;
using WeighbridgeModule.ViewModel;

namespace WeighbridgeModule.Forms
{
    partial class LoginForm : Form
    {
        private readonly LoginViewModel m_viewModel;

        public LoginForm(LoginViewModel viewModel)
        {
            InitializeComponent();

            m_viewModel = viewModel;
            txtCompany.Text = Program.InstallationSettings.Company;
            txtServer.Text = Program.InstallationSettings.ServerUrl;
            txtUserName.Text = viewModel.User.UserName;
            chkOfflineFirst.Checked = viewModel.OfflineAuthenticateFirst;
        }

        /// <summary>
        /// The main window's view model after a successful login, else null.
        /// </summary>
        public MainViewModel MainViewModel { get; private set; }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);

            // When a user name is already filled in, only the password is left to type, so focus
            // goes there.
            if (!string.IsNullOrEmpty(txtUserName.Text))
            {
                txtPassword.Focus();
            }
        }

        private async void btnLogin_Click(object sender, EventArgs e)
        {
            btnLogin.Enabled = false;
            labStatus.ForeColor = SystemColors.ControlText;
            // The handler is attached only while this login runs and is removed in finally, so a
            // failed or thrown login leaves no subscription behind.
            SessionManager.Instance.LoginProgressChanged += OnLoginProgressChanged;
            try
            {
                m_viewModel.OfflineAuthenticateFirst = chkOfflineFirst.Checked;
                var result = await m_viewModel.LoginAsync(txtUserName.Text.Trim(), txtPassword.Text);
                if (result.Result.Succ)
                {
                    MainViewModel = result.SessionViewModel;
                    Close();
                    return;
                }

                labStatus.ForeColor = Color.Red;
                labStatus.Text = result.Result.ErrorMessage;
            }
            catch (Exception ex)
            {
                labStatus.ForeColor = Color.Red;
                labStatus.Text = ex.Message;
            }
            finally
            {
                SessionManager.Instance.LoginProgressChanged -= OnLoginProgressChanged;
                btnLogin.Enabled = true;
            }
        }

        private void OnLoginProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            labStatus.Text = e.Message;
        }
    }
}
