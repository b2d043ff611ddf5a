/*
 * Runs a user login in a few steps and reports progress as it goes. LoginAsync first checks the
 * input on a pool thread, then authenticates through a lazily created ticket service. It makes
 * sure a local ticket number exists, fetching a new sequence number from the server when needed.
 * Afterwards it points the session at an attachment folder, creating the folder if absent.
 * Progress messages go out through ReportProgress, both directly and as a callback handed to the
 * service. The single SessionManager instance and its service object are shared by every login.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

using GenLib.Utils;
using WeighbridgeModule.Model.DownloadManager;
using WeighbridgeModule.Repository;
using WeighbridgeModule.Service;

namespace WeighbridgeModule.Model
{
    internal class SessionManager
    {
        #region Constants
        private static readonly string LogSource = "SessionManager";
        #endregion Constants

        #region Fields
        private ITicketService m_service;
        /// <summary>
        /// Created on first read of Instance and then returned by every later read.
        /// </summary>
        private static SessionManager _instance;
        #endregion Fields

        #region Constructors
        /// <summary>
        /// Private so that Instance is the only way to obtain an object.
        /// </summary>
        private SessionManager()
        {
        }
        #endregion Constructors

        #region Properties

        public static SessionManager Instance
        {
            get {
                if (_instance == null)
                {
                    _instance = new SessionManager();
                }
                return _instance;
            }
        }
        #endregion Properties

        #region Public Methods
        /// <summary>
        /// Raised with a short status message at each login stage, including any stages the service
        /// reports itself.
        /// </summary>
        public event EventHandler<ProgressChangedEventArgs> LoginProgressChanged;

        private void ReportProgress(string msg)
        {
            var args = new ProgressChangedEventArgs {Message = msg};
            // Dispatched through InvokeOnMainThread, and also passed to m_service.Login as its
            // progress callback.
            LoginProgressChanged.InvokeOnMainThread(this, args);
        }

        public async Task<LoginResult> LoginAsync(User user)
        {
            // Validation and the service calls run on a pool thread, so the awaiting caller is not
            // blocked while authenticating.
            var result = await Task.Run(() =>
            {
                // Every attempt waits half a second before any check, including attempts that then
                // fail validation.
                Thread.Sleep(500);

                // Checks run in order and the first failure returns a LoginResult built from its
                // message alone, so later checks and the server are never reached.
                if (!Program.InstallationSettings.IsValidTipSiteNumber)
                {
                    return new LoginResult("Invalid Tip Site Number. Please correct it in Settings.");
                }
                
                if (string.IsNullOrEmpty(user.Company))
                {
                    return new LoginResult("Company name cannot be empty.");
                }

                try
                {
                    // Only parsing matters here; the Uri is discarded, and a null, relative or
                    // malformed URL throws and is reported as invalid.
                    new Uri(user.ServerUrl);
                }
                catch (Exception)
                {
                    return new LoginResult("Server URL is invalid.");
                }

                if (string.IsNullOrEmpty(user.UserName) || string.IsNullOrEmpty(user.Password))
                {
                    return new LoginResult("User name and password cannot be empty.");
                }

                // The service is created on the first login that passes validation and reused by
                // later logins.
                if (m_service == null)
                {
                    m_service = ServiceFatory.GetTicketService();
                }

                // When the server changed, stored session data is cleared before authenticating,
                // and the ticket number below is always fetched again.
                if (user.ServerIsDifferentFromLast)
                {
                    SessionRepository.Clear();
                }

                ReportProgress("Authenticating...");
                LoginResult r = m_service.Login(user, ReportProgress);

                if (r.Succ)
                {
                    // Retrieve ticket number from server when server chaged or local ticket number unavailable.
                    var ticketNumber = user.ServerIsDifferentFromLast ? null : SessionRepository.GetCurrentTicketNumber();
                    // Null means a new number is needed, either because the server changed or
                    // because the repository had none stored.
                    if (ticketNumber == null)
                    {
                        ReportProgress("Getting Unique Sequence Number...");
                        int uniqueSeqNum;
                        string errorMsg = m_service.GetNewUniqueSeqNum(out uniqueSeqNum);

                        // Both conditions must hold: an empty error with a zero or negative number
                        // still fails, giving a message that ends in an empty reason.
                        if (string.IsNullOrEmpty(errorMsg) && uniqueSeqNum > 0)
                        {
                            ticketNumber = SessionRepository.ResetTicketNumber(uniqueSeqNum);
                        }
                        else
                        {
                            // This replaces the successful authentication result, so the caller
                            // sees the whole login as failed.
                            return new LoginResult(string.Format("Failed to get Unique Sequence Number: {0}", errorMsg));
                        }
                    }
                    Logger.Info(LogSource, String.Format("Current Ticket Number is: {0}", ticketNumber));
                }
                else
                {
                    Logger.Error(LogSource, String.Format("Login failed: {0}", r.ErrorMessage));
                }

                return r;
            });

            // A non-null Session marks a usable login; validation failures skip the folder setup
            // entirely.
            if (result.Session != null)
            {
                string attachmentFolder = GetAttachmentFileFolder();
                // The path is set on the session even if creating the folder below fails.
                result.Session.AttachmentFileFolder = attachmentFolder;

                // When attachment folder does not exit, create one now.
                if (!Directory.Exists(attachmentFolder))
                {
                    try
                    {
                        Logger.Info(LogSource, string.Format("Creating attachment folder: \"{0}\"...", attachmentFolder));
                        Directory.CreateDirectory(attachmentFolder);
                    }
                    catch (Exception ex)
                    {
                        // A creation failure is only logged; the login result is still returned to
                        // the caller.
                        Logger.Error(LogSource, string.Format("Error when creating attachment folder: {0}", ex.Message));
                    }
                }
            }

            return result;
        }
        #endregion Public Methods
        /// <summary>
        /// A fixed "Attachments" subfolder under Program.AppDataPath, shared by all sessions.
        /// </summary>
        internal static string GetAttachmentFileFolder()
        {
            return Path.Combine(Program.AppDataPath, "Attachments");
        }
    }
}
