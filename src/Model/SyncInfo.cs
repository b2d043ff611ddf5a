/*
 * Tracks the sync state of one record from its last local change, upload and download times and
 * its last error. Each setter of these values recomputes Status and IsNewlyCreated, so they follow
 * every change. MarkAsOutOfDate overrides Status only until the next such setter call. StartSync
 * clears the error and sets InProgress, and EndSync clears it. Merge keeps the later of each
 * timestamp.
 */
using System;

using SQLite;

namespace WeighbridgeModule.Model
{
    [Serializable]
    internal class SyncInfo
    {
        /// <summary>
        /// A LastError that starts with this text, in any letter case, sets LastErrorIsCritical.
        /// </summary>
        public static readonly string CriticalErrorPrefix = "Validation fail";

        #region Properties

        [PrimaryKey, AutoIncrement]
        public int? Id { get; set; }

        #endregion Properties

        #region Fields
        private DateTime? _localModifiedTimeUTC;
        private DateTime? _uploadTimeUTC;
        private DateTime? _downloadTimeUTC;
        private SyncStatus _status;
        private bool _statusUpdated;
        private string _lastError;
        #endregion Fields

        #region Constructors
        /// <summary>
        /// With every time and the error null, the initial status is Synced and IsNewlyCreated is
        /// true.
        /// </summary>
        public SyncInfo()
        {
            UpdateStatus();
        }
        #endregion Constructors

        #region Public Methods
        public void Merge(SyncInfo another)
        {
            if (another == null) return;

            // A null own time always takes the other's, even a null one. A lifted comparison with
            // a null other value is false, so a set own time is never cleared.
            if (LocalModifiedTimeUTC == null || LocalModifiedTimeUTC < another.LocalModifiedTimeUTC)
            {
                LocalModifiedTimeUTC = another.LocalModifiedTimeUTC;
            }

            if (UploadTimeUTC == null || UploadTimeUTC < another.UploadTimeUTC)
            {
                UploadTimeUTC = another.UploadTimeUTC;
            }

            if (DownloadTimeUTC == null || DownloadTimeUTC < another.DownloadTimeUTC)
            {
                DownloadTimeUTC = another.DownloadTimeUTC;
            }

            UpdateStatus();
        }

        public override string ToString()
        {
            // InProgress replaces the status text, and null times format as empty.
            return string.Format("[{0}, M:{1:HH:mm:ss}, U:{2:HH:mm:ss}, D:{3:HH:mm:ss}, NEW:{4}, ERR:{5}]",
                InProgress ? "InProgress" : Status.ToString(),
                LocalModifiedTimeUTC, UploadTimeUTC, DownloadTimeUTC, IsNewlyCreated, LastError);
        }
        #endregion Public Methods

        #region Properties

        public DateTime? LocalModifiedTimeUTC
        {
             get { return _localModifiedTimeUTC; }
             set { _localModifiedTimeUTC = value; UpdateStatus(); }
        }

        public DateTime? UploadTimeUTC
        {
            get { return _uploadTimeUTC; }
            set { _uploadTimeUTC = value; UpdateStatus(); }
        }

        public DateTime? DownloadTimeUTC
        {
            get { return _downloadTimeUTC; }
            set { _downloadTimeUTC = value; UpdateStatus(); }
        }

        public bool IsUpdatedOnServer
        {
            get
            {
                DateTime? dt = DownloadTimeUTC;
                DateTime? ut = UploadTimeUTC;
                // True only when both times are set and the last download is later than the last
                // upload.
                return dt != null && ut != null && dt.Value > ut.Value;
            }
        }

        public SyncStatus Status
        {
            get {
                if (!_statusUpdated)
                {
                    UpdateStatus();
                }
                return _status;
            }
            private set {
                _status = value;
            }
        }

        /// <summary>
        /// Sets the stored status without recomputing it, so any later change to a time or to
        /// LastError drops OutOfDate.
        /// </summary>
        public void MarkAsOutOfDate()
        {
            Status = SyncStatus.OutOfDate;
        }

        private void UpdateStatus()
        {
            IsNewlyCreated = DownloadTimeUTC == null && UploadTimeUTC == null;

            // An error outranks everything else. Otherwise a local change that was never uploaded,
            // or is newer than the last upload, gives LocalModified. Example: modified 10:05 and
            // uploaded 10:00 gives LocalModified, while uploaded 10:06 gives Synced.
            if (!string.IsNullOrEmpty(LastError))
            {
                _status = SyncStatus.ErrorOccured;
            }
            else if (LocalModifiedTimeUTC != null &&
                        (UploadTimeUTC == null || UploadTimeUTC < LocalModifiedTimeUTC))
            {
                _status = SyncStatus.LocalModified;
            }
            else
            {
                _status = SyncStatus.Synced;
            }

            _statusUpdated = true;
        }

        public bool InProgress { get; private set; }

        public void StartSync()
        {
            // Going through the LastError setter also resets the critical flag and recomputes
            // Status.
            LastError = null;
            InProgress = true;
        }

        public void EndSync()
        {
            InProgress = false;
        }

        public string LastError
        {
            get { return _lastError; }
            set {
                _lastError = value;
                LastErrorIsCritical = _lastError != null && _lastError.StartsWith(CriticalErrorPrefix, StringComparison.OrdinalIgnoreCase);
                UpdateStatus();
            }
        }

        public bool LastErrorIsCritical { get; private set; }

        public bool IsNewlyCreated { get; private set; }
        #endregion Properties
    }
}
