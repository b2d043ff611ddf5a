/*
 * Maintains one logged-in weighbridge session: it builds, numbers, saves and deletes tickets
 * locally through the repositories, then pushes the changes to the ticket service in the
 * background. A one-shot timer runs DoUpload, which uploads every modified ticket (with its
 * sub-tickets) and then every new photo, and reschedules itself: soon after any failure, otherwise
 * after a minute. Start arms that timer and the download manager, and LogOff cancels both; the
 * `_started` flag decides whether a finished pass reschedules. Lookup data (service codes,
 * container types, waste types, vendors, bookings, route summaries, prices) is loaded from the
 * service when asked, stored in SessionRepository or BillingRepository, and then always read back
 * from there. Billing totals come from RecaculateTotalCharge, which feeds the ticket's billable
 * amount into a tiered price calculation.
 */
using GenLib.Periphery.Scale;
using GenLib.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WeighbridgeModule.Model.DownloadManager;
using WeighbridgeModule.Repository;
using WeighbridgeModule.Service;
using GenLib.Camera;

namespace WeighbridgeModule.Model
{
    class Session
    {
        readonly static string LogSource = "Session";
        private SessionToken m_token;

        /// <summary>
        /// Takes the service used for every server call and the login token; RetryUploadIntervalSec
        /// starts at 5 seconds and can be changed through its setter.
        /// </summary>
        public Session(ITicketService service, SessionToken token)
        {
            Service = service;
            m_token = token;

            RetryUploadIntervalSec = 5;

            // The download manager receives this session so it can reach the session's service and
            // state; it is started by Start and cancelled by LogOff.
            DownloadManager = new DatasetDownloadManager(this);
            WasteInventoryManager = new WasteInventoryManager();


        }

        public SessionToken Token
        {
            get { return m_token; }
            private set { m_token = value; }
        }

        /// <summary>
        /// Ends background work. Clearing `_started` before disposing the timer means an upload
        /// pass that is already running will finish but will not schedule another pass.
        /// </summary>
        public void LogOff()
        {
            Logger.Info(LogSource, "===============================");
            Logger.Info(LogSource, "User logged off.");
            Logger.Info(LogSource, "===============================");

            DownloadManager.CancelAll();
            _started = false;
            _retryUploadTimer?.Dispose();
            _retryUploadTimer = null;
        }

        public DatasetDownloadManager DownloadManager { get; private set; }
        public WasteInventoryManager WasteInventoryManager { get; private set; }
        /// <summary>
        /// Must be assigned before CreateNewTicket or RecaculateTotalCharge runs, because both read
        /// InvoiceSetting.TaxRate.
        /// </summary>
        public InvoiceSetting InvoiceSetting { get; set; }

        internal ITicketService Service { get; private set; }

        #region Upload Ticket



        /// <summary>
        /// Set each time a single ticket or photo upload succeeds, not once per pass.
        /// </summary>
        public DateTime? LastUploadTimeUTC { get; set; }

        /// <summary>
        /// UploadPendingCount is the number of tickets plus photos found at the start of a pass.
        /// UploadSuccCount is raised by UploadTicket and UploadPhoto on each server success;
        /// DoUpload compares the two to choose the next delay.
        /// </summary>
        public int UploadPendingCount { get; private set; }
        public int UploadSuccCount { get; private set; }

        public event EventHandler UploadStatusChanged;

        /// <summary>
        /// Upload passes run on the timer's thread, so both events are handed to
        /// ThreadMarshaller.InvokeOnMainThread rather than invoked directly.
        /// </summary>
        private void OnUploadStatusChanged()
        {
            ThreadMarshaller.InvokeOnMainThread(UploadStatusChanged, this, EventArgs.Empty);
        }

        public event EventHandler<TicketUpdatedEventArgs> TicketUpdated;

        private void OnTicketUpdated(Ticket ticket)
        {
            ThreadMarshaller.InvokeOnMainThread(TicketUpdated, this, new TicketUpdatedEventArgs(ticket));
        }
        /// <summary>
        /// True between Start and LogOff; DoUpload and the timer callback only reschedule while it
        /// is set.
        /// </summary>
        private bool _started = false;
        /// <summary>
        /// Created lazily and used only as a one-shot timer: every Change passes Timeout.Infinite
        /// as the period, so each pass has to arm the next one.
        /// </summary>
        private Timer _retryUploadTimer;

        /// <summary>
        /// A second call does nothing while the session is started. The repository's uploading
        /// tickets are reset before the first pass is scheduled, and that pass runs after the
        /// one-second delay.
        /// </summary>
        public void Start()
        {
            if (_started) return;
            _started = true;

            Logger.Info(LogSource, "Starting the session.");

            TicketRepository.ResetUploadingTickets();

            StartUploadModifiedTickets();

            DownloadManager.StartAll();
        }

        /// <summary>
        /// Start uploading modified tickets imemdiately.
        /// </summary>
        public void StartUploadModifiedTickets()
        {
            // "Immediately" means a one-second due time here.
            StartUploadModifiedTickets(1);
        }

        /// <summary>
        /// Start uploading modified tickets after given delay (seconds).
        /// </summary>
        public void StartUploadModifiedTickets(int delaySec)
        {
            if (_retryUploadTimer == null)
            {
                _retryUploadTimer = new Timer(OnRetryUploadTimerCallback);
            }

            // Re-arming replaces any pending due time. For example, a call with 5 while a
            // 60-second wait is pending moves the next pass to 5 seconds from now.
            _retryUploadTimer.Change(delaySec * 1000, Timeout.Infinite);
        }

        /// <summary>
        /// Runs one upload pass on the timer thread: tickets first, then photos, each item in its
        /// own try block so one failure does not stop the rest, then arms the next pass.
        /// </summary>
        private void DoUpload()
        {
            // The flag is cleared on every exit path: early return, the end of the pass, and the
            // timer callback's catch.
            if (this.UploadInProgress) return;

            this.UploadInProgress = true;

            var modifiedTickets = TicketRepository.GetModifiedTickets();
            var newPhotos = PhotoRepository.GetNewPhotos();

            Logger.Info(LogSource, string.Format("Found {0} modified tickets and {1} photos to upload", modifiedTickets.Count, newPhotos.Count));

            // For example, 3 modified tickets and 2 new photos give a pending count of 5. The
            // success count restarts at 0 for each pass.
            this.UploadPendingCount = modifiedTickets.Count + newPhotos.Count;
            this.UploadSuccCount = 0;

            OnUploadStatusChanged();

            // When there is nothing to upload, the method returns without re-arming the timer, so
            // no further pass runs until StartUploadModifiedTickets is called again.
            if (this.UploadPendingCount == 0)
            {
                Logger.Info(LogSource, "Nothing to upload.");
                this.UploadInProgress = false;
                OnUploadStatusChanged();
                return;
            }

            int iCounter = 0, iTotal = 0, iSucc = 0;

            {
                iCounter = 0;
                iTotal = modifiedTickets.Count;
                iSucc = 0;

                Logger.Info(LogSource, string.Format("Uploading {0} tickets -------- ", iTotal));

                foreach (var ticket in modifiedTickets)
                {
                    iCounter++;

                    try
                    {
                        Logger.Info(LogSource, string.Format("Uploading {0} of {1} tickets: {2}", iCounter, iTotal, ticket));

                        // UploadTicket catches server errors and records them on the ticket, so
                        // execution still reaches the save below and the error text and log
                        // entries are stored.
                        UploadTicket(ticket);

                        List<Ticket> tickets = new List<Ticket> { ticket };
                        tickets.AddRange(ticket.SubTickets);

                        // Saves the master and its sub-tickets together so the sync fields set
                        // during the upload are stored for all of them.
                        TicketRepository.SaveTicketsWithoutChecking(tickets);

                        // Counts tickets that got through upload and save without an exception.
                        // This is a per-loop log figure only; the retry decision uses
                        // UploadSuccCount.
                        iSucc++;
                    }
                    catch (Exception e)
                    {
                        // Reached when something outside UploadTicket's own try block throws, for
                        // example the repository save.
                        Logger.Warn(LogSource, string.Format("We have a conflict! Error: {0}", e.Message));
                        CrashReporter.TrackEvent("Row Conflict");
                    }
                }

                Logger.Info(LogSource, string.Format("Ticket upload finished, {0} of {1} succ -------- ", iSucc, iTotal));
            }

            {
                iCounter = 0;
                iTotal = newPhotos.Count; 
                iSucc = 0;

                Logger.Info(LogSource, string.Format("Uploading {0} photos -------- ", iTotal));

                foreach (var photo in newPhotos)
                {
                    iCounter++;

                    try
                    {
                        // Reloads the photo by id. The pass works with this reloaded object, and
                        // its sync fields are what get saved afterwards.
                        var photoWithValue = PhotoRepository.GetById(photo.Id.Value);
                        // The photo is uploaded against the ticket as stored now, looked up by the
                        // photo's ticket number.
                        var ticket = TicketRepository.GetTicketWithSyncStatus(photo.TicketNumber);

                        Logger.Info(LogSource, 
                            string.Format("Uploading {0} of {1} photos. Ticket:{2}, File:{3}", 
                            iCounter, iTotal, ticket.TicketNumber, photoWithValue.FileName));

                        UploadPhoto(ticket, photoWithValue);

                        // The photo is saved first to keep its new sync state. The ticket is saved
                        // next because UploadPhoto appended a success or failure entry to its log.
                        PhotoRepository.Save(photoWithValue);

                        TicketRepository.SaveTicket(ticket);

                        iSucc++;
                    }
                    catch (Exception e)
                    {
                        Logger.Warn(LogSource, string.Format("We have a conflict! Error: {0}", e.Message));
                    }
                }

                Logger.Info(LogSource, string.Format("Photo upload finished, {0} of {1} succ -------- ", iSucc, iTotal));
            }

            // With 5 pending and only 4 successes, the next pass runs after RetryUploadIntervalSec
            // (5 s by default). When every item succeeded, the counters are cleared and the next
            // pass runs after 60 s.
            int delaySec = 60;
            if (this.UploadSuccCount < this.UploadPendingCount)
            {
                delaySec = RetryUploadIntervalSec;
            }
            else
            {
                this.UploadSuccCount = 0;
                this.UploadPendingCount = 0;
                OnUploadStatusChanged();
            }

            // The next pass is armed while UploadInProgress is still true. If the new delay ends
            // before this line finishes, that pass will see the flag and skip.
            if (_started) StartUploadModifiedTickets(delaySec);

            this.UploadInProgress = false;
        }

        /// <summary>
        /// Marks the master and all its sub-tickets as syncing, makes a single service call for the
        /// master, and records the outcome on every ticket in the group. Server exceptions are
        /// caught here, so failures come back only through Sync.LastError and the ticket log.
        /// </summary>
        private void UploadTicket(Ticket ticket)
        {
            ticket.Sync.StartSync();

            foreach (var subTicket in ticket.SubTickets)
            {
                subTicket.Sync.StartSync();
            }

            OnTicketUpdated(ticket);

            try
            {
                // The order of checks matters. A ticket that was never uploaded goes to
                // CreateTicket even if its status is Deleted; delete is only sent for tickets the
                // server already has.
                if (ticket.Sync.IsNewlyCreated)
                {
                    Service.CreateTicket(ticket);
                }
                else if (ticket.Status == TicketStatus.Deleted)
                {
                    Service.DeleteTicket(ticket);
                }
                else
                {
                    Service.UpdateTicket(ticket);
                }

                // One timestamp is shared by the master and its sub-tickets so the whole group
                // shows the same upload time.
                DateTime now = DateTime.UtcNow;

                ticket.Sync.UploadTimeUTC = now;
                ticket.Sync.LastError = null;
                ticket.AppendLog(LogType.Succ, "Uploaded successfully.");

                foreach (var subTicket in ticket.SubTickets)
                {
                    subTicket.Sync.UploadTimeUTC = now;
                    subTicket.Sync.LastError = null;
                }

                Logger.Info(LogSource, string.Format("Upload succ: \"{0}\".", ticket));
                this.UploadSuccCount++;
                this.LastUploadTimeUTC = DateTime.UtcNow;

                OnUploadStatusChanged();
            }
            catch (Exception e)
            {
                Logger.Warn(LogSource, string.Format("Failed to upload ticket \"{0}\". Error: {1}", ticket, e.Message));
                ticket.Sync.LastError = e.Message;
                string logMsg = string.Format("Failed to upload: {0}", e.Message);
                ticket.AppendLog(LogType.Error, logMsg);

                foreach (var subTicket in ticket.SubTickets)
                {
                    subTicket.Sync.LastError = e.Message;
                    subTicket.AppendLog(LogType.Error, logMsg);
                }

                // A critical error is always reported to CrashReporter, whatever the ticket's
                // status.
                if (ticket.Sync.LastErrorIsCritical)
                {
                    CrashReporter.TrackEvent(string.Format("CriticalError: {0}", ticket.Sync.LastError));
                }

                // A completed ticket whose upload hits a critical error is set back to Open, along
                // with its sub-tickets, so it can be edited again. The status is saved by
                // DoUpload's save that follows.
                if (ticket.Status == TicketStatus.Completed && ticket.Sync.LastErrorIsCritical)
                {
                    Logger.Warn(LogSource, string.Format("Re-opened ticket \"{0}\" due to critical error: {1}", ticket.TicketNumber, ticket.Sync.LastError));
                    ticket.Status = TicketStatus.Open;

                    string tmpLogMsg = string.Format("Re-opened due to critical error: {0}", ticket.Sync.LastError);
                    ticket.AppendLog(LogType.Error, tmpLogMsg);

                    foreach (var subTicket in ticket.SubTickets)
                    {
                        subTicket.Status = TicketStatus.Open;
                        subTicket.AppendLog(LogType.Error, tmpLogMsg);
                    }
                }                
            }

            // EndSync runs after both success and failure, sub-tickets before the master, and a
            // second TicketUpdated event publishes the final state.
            foreach (var subTicket in ticket.SubTickets)
            {
                subTicket.Sync.EndSync();
            }

            ticket.Sync.EndSync();

            OnTicketUpdated(ticket);
        }

        /// <summary>
        /// Uploads one photo to the service for the given ticket. Like UploadTicket, it records
        /// errors on the photo and in the ticket log instead of throwing, and only a success counts
        /// toward UploadSuccCount.
        /// </summary>
        private void UploadPhoto(Ticket ticket, Photo photo)
        {
            photo.Sync.StartSync();
            OnTicketUpdated(ticket);

            try
            {
                Service.CreateTicketPhoto(ticket, photo);

                DateTime now = DateTime.UtcNow;
                photo.Sync.UploadTimeUTC = now;
                photo.Sync.LastError = null;

                ticket.AppendLog(LogType.Succ, string.Format("Photo \"{0}\" uploaded successfully.", photo.FileName));
                CrashReporter.TrackEvent("PhotoUpload: Succ");

                this.UploadSuccCount++;
                this.LastUploadTimeUTC = DateTime.UtcNow;

                OnUploadStatusChanged();
            }
            catch (Exception e)
            {
                photo.Sync.LastError = e.Message;
                ticket.AppendLog(LogType.Error, string.Format("Failed to upload photo \"{0}\": {1}", photo.FileName, e.Message));
                CrashReporter.TrackEvent("PhotoUpload: Failed");
            }

            photo.Sync.EndSync();
            OnTicketUpdated(ticket);
        }

        public bool UploadInProgress { get; private set; }

        /// <summary>
        /// Timer entry point. An exception that escapes DoUpload would leave UploadInProgress set
        /// and the timer unarmed, so this catch clears the flag and re-arms with the short retry
        /// interval.
        /// </summary>
        private void OnRetryUploadTimerCallback(object state)
        {
            try
            {
                DoUpload();
            }
            catch (Exception e)
            {
                Logger.Error(LogSource, string.Format("Upload failed: {0}", e.Message));
                this.UploadInProgress = false;
                if (_started) StartUploadModifiedTickets(RetryUploadIntervalSec);
            }
        }

        public int RetryUploadIntervalSec { get; set; }

        #endregion

        #region Tickets

        #region Create/Get/Save/Delete Ticket

        /// <summary>
        /// Downloads tickets changed on the server since the latest local update time and merges
        /// them into the repository. It then re-fetches, by number, every local ticket that has a
        /// sync error, drops tickets outside the display window, and recalculates the waste
        /// inventory.
        /// </summary>
        public async Task GetLatestTickets()
        {
            var unfinishedTicketDate = TicketRepository.GetMostRecentUpdatedTime();
            // With no local tickets, or a MinValue time, the fetch goes back
            // DisplayTicketsUpdatedInDays from midnight today. For example, a setting of 7 fetches
            // everything updated in the last seven days.
            if (unfinishedTicketDate == null ||
                unfinishedTicketDate == DateTime.MinValue)
            {
                unfinishedTicketDate = DateTime.Today.AddDays(-Program.Settings.DisplayTicketsUpdatedInDays);
            }

            try
            {
                // The blocking service call runs on the thread pool so the awaiting caller is not
                // blocked.
                var tickets = await Task.Run(() => Service.GetTickets(unfinishedTicketDate.Value));
                TicketRepository.SaveAndMergeDownloadedTickets(tickets);
            }
            catch(Exception e)
            {
                Logger.Error(LogSource, string.Format("Failed to get latest tickets from server: {0}", e.Message));
                // The exception is rethrown, so the remaining steps (error-ticket refresh,
                // old-ticket removal, inventory update) are skipped when the download fails.
                throw;
            }

            // Error tickets are fetched again from the server so the merge can replace their local
            // copies with the server's current state.
            var errorTickets = TicketRepository.GetTicketsWithError();
            if (errorTickets.Count() > 0)
            {
                try
                {
                    var ticketNumbers = errorTickets.Select(e => e.TicketNumber).ToArray();

                    var downloadedTickets = await Task.Run(() => Service.GetTickets(ticketNumbers));

                    TicketRepository.SaveAndMergeDownloadedTickets(downloadedTickets);
                }
                catch (Exception e)
                {
                    Logger.Error(LogSource, string.Format("Failed to get error tickets from server: {0}", e.Message));
                    throw;
                }
            }

            //Remove tickets not updated within the display period
            TicketRepository.RemoveOldTickets(DateTime.Now.AddDays(-Program.Settings.DisplayTicketsUpdatedInDays));
            //Calculate waste inventory and update it
            WasteInventoryManager.UpdateWasteInventory();

        }

        public Ticket LoadTicketDetail(string num)
        {
            return TicketRepository.GetTicketDetails(num);
        }

        /// <summary>
        /// Uses the customer number of the first truck the repository returns for this truck
        /// number, or 1 when there is none.
        /// </summary>
        private decimal GetLinkedCustomer(string truckNumber)
        {
            decimal customerNumber = 1;
            var list = TruckRepository.GetTrucks(truckNumber);
            if (list != null && list.Count > 0)
            {
                customerNumber = list[0].CustomerNumber;
            }

            return customerNumber;
        }

        /// <summary>
        /// Returns the next ticket number string and raises LocalSeqNum on the object the
        /// repository returned. When no number is stored, or the local sequence has reached
        /// TicketNumber.MaxLocalSeqNum, a new starting number is requested from the server first.
        /// This method does not call SessionRepository.GenerateNextTicketNumber; callers that
        /// commit the number call it afterwards.
        /// </summary>
        private string GetCurrentTicketNumber()
        {
            TicketNumber ticketNum = SessionRepository.GetCurrentTicketNumber();
            if (ticketNum == null || ticketNum.LocalSeqNum >= TicketNumber.MaxLocalSeqNum)
            {
                int startNum;
                string errorMsg = this.Service.GetNewUniqueSeqNum(out startNum);
                // The server's answer is accepted only when the returned error text is empty and
                // the start number is positive. Anything else throws ApplicationException with the
                // server's message, so no ticket can be created.
                if (string.IsNullOrEmpty(errorMsg) && startNum > 0)
                {
                    ticketNum = SessionRepository.ResetTicketNumber(startNum);
                }
                else
                {
                    throw new ApplicationException(string.Format("Failed to generate new ticket number: {0}", errorMsg));
                }
            }

            ticketNum.LocalSeqNum++;
            Logger.Info(LogSource, string.Format("Current ticket number: {0}", ticketNum));

            return ticketNum.ToString();
        }

        /// <summary>
        /// Placeholder numbers carry the "GUID_" prefix that IsTemporaryTicketNumber checks.
        /// Sub-tickets keep such a number until their master is added or saved.
        /// </summary>
        public static string GetTemporaryTicketNumber()
        {
            return string.Format("GUID_{0}", Guid.NewGuid().ToString()); 
        }

        public static bool IsTemporaryTicketNumber(Ticket ticket)
        {
            return ticket.TicketNumber.StartsWith("GUID_");
        }

        /// <summary>
        /// Builds an unsaved ticket with a number from GetCurrentTicketNumber, the invoice tax
        /// rate, the installation's scale site and the truck's linked customer. A blank or
        /// whitespace truck number is rejected. The ticket is not stored here.
        /// </summary>
        public Ticket CreateNewTicket(string truckNumber)
        {
            if (string.IsNullOrWhiteSpace(truckNumber))
            {
                throw new ArgumentNullException("truckNumber");
            }


            Ticket ticket = new Ticket
            {
                TicketNumber = GetCurrentTicketNumber(),
                TaxRate = InvoiceSetting.TaxRate,
                ScaleSiteNumber = Program.InstallationSettings.ScaleSiteNumber,
                TruckNumber = truckNumber,
                CustomerNumber = GetLinkedCustomer(truckNumber)
            };

            ticket.AppendLog(LogType.Info, "Created.");
            return ticket;
        }

        /// <summary>
        /// Builds a sub-ticket that copies its identity fields from the master. It still goes
        /// through CreateNewTicket, so the number lookup, and possibly the server request, happens
        /// before that number is replaced with a temporary one.
        /// </summary>
        public Ticket CreateNewSubTicket(Ticket master)
        {
            if (master == null)
            {
                throw new ArgumentNullException("master");
            }

            Ticket ticket = CreateNewTicket(master.TruckNumber);
            ticket.TicketNumber = GetTemporaryTicketNumber();
            ticket.MasterTicketNumber = master.TicketNumber;
            ticket.GenerationTime = master.GenerationTime;
            // Overwrites the customer that CreateNewTicket derived from the truck, so the
            // sub-ticket always follows its master.
            ticket.CustomerNumber = master.CustomerNumber;
            ticket.ContainerType = master.ContainerType;
            ticket.HaulerNumber = master.HaulerNumber;

            return ticket;
        }

        /// <summary>
        /// Static because it touches only stored data: it clears the session repository and deletes
        /// the files in SessionManager's attachment folder. That folder can differ from the
        /// instance's AttachmentFileFolder.
        /// </summary>
        public static void ClearCache()
        {
            SessionRepository.Clear();
            ClearAttachments();
        }

        /// <summary>
        /// Deletes only the top-level files. Each failed delete is logged and skipped, and a
        /// failure to open or list the folder is logged; nothing is thrown.
        /// </summary>
        private static void ClearAttachments()
        {
            try
            {
                var dir = new System.IO.DirectoryInfo(SessionManager.GetAttachmentFileFolder());
                Logger.Info(LogSource,
                    string.Format("Deleting all files in '{0}'...", dir.FullName));

                foreach (var file in dir.EnumerateFiles())
                {
                    try
                    {
                        Logger.Info(LogSource, string.Format("Deleting file '{0}'", file.FullName));
                        file.Delete();
                    }
                    catch (Exception e)
                    {
                        Logger.Warn(LogSource,
                            string.Format("Failed to delete file '{0}': {1}", file.FullName, e.Message));
                    }
                }    
            }
            catch (Exception e)
            {
                Logger.Warn(LogSource, 
                    string.Format("Failed to clear attachment folder: {0}", e.Message));
            }
        }


        public void AddTicket(Ticket ticket)
        {
            CrashReporter.TrackEvent("AddTicket");
            DoAddTicket(ticket, TicketStatus.Open);
        }

        public void AddTicketAndComplete(Ticket ticket)
        {
            CrashReporter.TrackEvent("AddTicketAndComplete");
            DoAddTicket(ticket, TicketStatus.Completed);
        }

        /// <summary>
        /// Commits a New master ticket and its sub-tickets with the given status. Sub-tickets that
        /// still have temporary numbers get real ones, and their photos are re-pointed to the new
        /// number. Sub-tickets are added to the repository before the master.
        /// </summary>
        private void DoAddTicket(Ticket ticket, TicketStatus status)
        {
            AssertTicketStatus(ticket, TicketStatus.New);

            ticket.Sync.LocalModifiedTimeUTC = DateTime.UtcNow;
            ticket.Status = status;

            // Advances the stored sequence past the number this master already took in
            // CreateNewTicket.
            SessionRepository.GenerateNextTicketNumber();

            foreach (var subTicket in ticket.SubTickets)
            {
                subTicket.Sync.LocalModifiedTimeUTC = DateTime.UtcNow;
                subTicket.Status = status;

                // Each temporary sub-ticket takes the next number and then advances the sequence.
                // For example, two temporary sub-tickets consume the two numbers after the
                // master's.
                if (IsTemporaryTicketNumber(subTicket))
                {
                    subTicket.TicketNumber = GetCurrentTicketNumber();
                    foreach (var photo in subTicket.Photos)
                    {
                        photo.TicketNumber = subTicket.TicketNumber;
                    }
                    SessionRepository.GenerateNextTicketNumber();
                }

                TicketRepository.AddTicket(subTicket);
            }

            TicketRepository.AddTicket(ticket);
        }

        /// <summary>
        /// Saves a master and its sub-tickets in one repository call, updating their local modified
        /// times so the upload pass picks them up. Photos queued for removal are purged first, and
        /// temporary sub-ticket numbers are replaced as in DoAddTicket.
        /// </summary>
        private void SaveTicket(Ticket ticket)
        {
            List<Ticket> tickets = new List<Ticket>();
            tickets.Add(ticket);

            Logger.Debug(LogSource, string.Format("SaveTicket: Number={0}, RowVersion={1}", ticket.TicketNumber, ticket.RowVersion));

            ticket.Sync.LocalModifiedTimeUTC = DateTime.UtcNow;

            // The queue of removed photos is shared by the whole session, so saving any ticket
            // purges every photo removed since the last save.
            PurgeRemovedPhotos();

            foreach (var subTicket in ticket.SubTickets)
            {
                if (IsTemporaryTicketNumber(subTicket))
                {
                    subTicket.TicketNumber = GetCurrentTicketNumber();
                    foreach (var photo in subTicket.Photos)
                    {
                        photo.TicketNumber = subTicket.TicketNumber;
                    }
                    SessionRepository.GenerateNextTicketNumber();
                }

                Logger.Debug(LogSource, string.Format("     Save sub-ticket: Number={0}, RowVersion={1}", subTicket.TicketNumber, subTicket.RowVersion));

                subTicket.Sync.LocalModifiedTimeUTC = DateTime.UtcNow;
                tickets.Add(subTicket);
            }

            TicketRepository.SaveTickets(tickets);
        }

        /// <summary>
        /// Deletes each queued photo's record and then its file in AttachmentFileFolder. A failed
        /// file delete is only logged, but an exception from PhotoRepository.DeletePhoto leaves the
        /// queue uncleared and stops SaveTicket before anything is saved.
        /// </summary>
        private void PurgeRemovedPhotos()
        {
            if (_removedPhotos.Count == 0) return;

            foreach (var photo in _removedPhotos)
            {
                PhotoRepository.DeletePhoto(photo);

                var filePath = System.IO.Path.Combine(AttachmentFileFolder, photo.FileName);
                Logger.Info(LogSource, string.Format("Deleting image file \"{0}\"...", filePath));

                try
                {
                    System.IO.File.Delete(filePath);
                }
                catch (Exception e)
                {
                    Logger.Error(LogSource, string.Format("Error when deleting image file: {0}", e.Message));
                }
            }

            _removedPhotos.Clear();
        }

        /// <summary>
        /// Behaves the same as ModifyOpenTicket, minus the tracking event. Neither one checks the
        /// ticket's status, and both clear the last sync error so the ticket is no longer shown as
        /// failed.
        /// </summary>
        public void SaveTicketWithoutChecking(Ticket ticket)
        {
            ticket.AppendLog(LogType.Info, "Ticket is modified.");
            ticket.Sync.LastError = null;
            SaveTicket(ticket);
        }

        public void ModifyOpenTicket(Ticket ticket)
        {
            ticket.AppendLog(LogType.Info, "Ticket is modified.");
            ticket.Sync.LastError = null;
            SaveTicket(ticket);

            CrashReporter.TrackEvent("ModifyOpenTicket");
        }

        /// <summary>
        /// Sets the master and every sub-ticket to Completed without checking the current status.
        /// </summary>
        public void CompleteOpenTicket(Ticket ticket)
        {
            ticket.Status = TicketStatus.Completed;
            ticket.Sync.LastError = null;
            ticket.AppendLog(LogType.Succ, "Ticket is completed.");

            foreach (var subTicket in ticket.SubTickets)
            {
                subTicket.Status = TicketStatus.Completed;
                subTicket.Sync.LastError = null;
                subTicket.AppendLog(LogType.Succ, "Ticket is completed.");
            }

            SaveTicket(ticket);

            CrashReporter.TrackEvent("CompleteOpenTicket");
        }

        /// <summary>
        /// Only an Open master can be deleted. The status change is saved locally and reaches the
        /// server through UploadTicket's delete branch; the sub-tickets' statuses are not changed
        /// here.
        /// </summary>
        public void DeleteTicket(Ticket ticket)
        {
            AssertTicketStatus(ticket, TicketStatus.Open);

            ticket.Status = TicketStatus.Deleted;
            ticket.Sync.LastError = null;
            ticket.AppendLog(LogType.Error, "Ticket is deleted.");
            SaveTicket(ticket);

            CrashReporter.TrackEvent("DeleteTicket");
        }

        /// <summary>
        /// Checks in a fixed order, each with its own exception: null ticket, wrong status, then
        /// sub-ticket.
        /// </summary>
        private void AssertTicketStatus(Ticket ticket, TicketStatus status)
        {
            if (ticket == null) throw new ArgumentNullException("ticket");

            if (ticket.Status != status)
            {
                throw new InvalidOperationException(string.Format("Ticket status must be {0}", status));
            }

            if (ticket.IsSubTicket)
            {
                throw new InvalidOperationException("Cannot save sub ticket directly.");
            }
        }
        #endregion

        #region ServiceCode,Containers
        /// <summary>
        /// With forceReload, the service's list replaces the stored one. The in-memory list is
        /// always rebuilt from the repository, so it matches what is stored locally.
        /// </summary>
        private void LoadServiceCodes(bool forceReload)
        {
            List<ServiceCode> serviceCodes;
            if (forceReload)
            {
                serviceCodes = this.Service.GetServiceCodes();
                SessionRepository.SaveServiceCodes(serviceCodes);
            }

            serviceCodes = SessionRepository.GetServiceCodes();

            _serviceCodes.Clear();
            _serviceCodes.AddRange(serviceCodes);
        }

        /// <summary>
        /// Sets each container type's ServiceTypes flags from its comma-separated service code ids.
        /// For example, "S1,S2" where S1 is Bulk and S2 has another type sets both flags. Ids are
        /// compared exactly, without trimming, and unknown ids are ignored. If either list is
        /// empty, nothing is set and the loaded values stay.
        /// </summary>
        private void UpdateContainerServiceTypes(List<ContainerType> containerTypes, List<ServiceCode> serviceCodes)
        {
            if (containerTypes.Count == 0 || serviceCodes.Count == 0)
            {
                return;
            }

            foreach (var containerType in containerTypes)
            {
                // A container with no service codes counts as Bulk, so it is kept by
                // LoadContainerTypes.
                if (string.IsNullOrWhiteSpace(containerType.ServiceCodes))
                {
                    containerType.ServiceTypes = ServiceType.Bulk;
                    continue;
                }

                string[] serviceCodeArray = containerType.ServiceCodes.Split(new char[] {','});

                for (int i = 0; i < serviceCodeArray.Length; i++)
                {
                    string serviceCodeId = serviceCodeArray[i];

                    var matchedServiceCode = serviceCodes.Find(e => string.Equals(e.Id, serviceCodeId));
                    if (matchedServiceCode != null)
                    {
                        containerType.ServiceTypes |= matchedServiceCode.Type;
                    }
                }
            }
        }

        public void LoadContainerTypes()
        {
            LoadContainerTypes(false);
        }

        /// <summary>
        /// Service codes are loaded first because the flag update below reads `_serviceCodes`.
        /// </summary>
        public void LoadContainerTypes(bool forceReload)
        {
            LoadServiceCodes(forceReload);

            List<ContainerType> containerTypes = new List<ContainerType>();

            if (forceReload)
            {
                containerTypes = this.Service.GetContainerTypes();

                SessionRepository.SaveContainerTypes(containerTypes);
            }

            containerTypes = SessionRepository.GetContainerTypes();

            UpdateContainerServiceTypes(containerTypes, _serviceCodes);

            _containerTypes.Clear();
            _containerTypes.AddRange(containerTypes);

            // Only container types that carry the Bulk flag stay in ContainerTypes.
            _containerTypes.RemoveAll(e => !e.ServiceTypes.HasFlag(ServiceType.Bulk));
        }

        private List<ContainerType> _containerTypes = new List<ContainerType>();
        public List<ContainerType> ContainerTypes
        {
            get { return _containerTypes; }
        }

        /// <summary>
        /// Stored through the repository's generic key/value store instead of a field, so the value
        /// is kept across sessions that share the repository.
        /// </summary>
        public string DefaultContainerTypeId
        {
            get
            {
                return SessionRepository.GetGenericInfo<string>("DefaultContainerTypeId");
            }

            set
            {
                SessionRepository.SetGenericInfo("DefaultContainerTypeId", value);
            }
        }

        private readonly List<ServiceCode> _serviceCodes = new List<ServiceCode>();

        #endregion

        #region WasteType

        public void LoadWasteTypes()
        {
            LoadWasteTypes(false);
        }

        /// <summary>
        /// Same pattern as the service codes: an optional refresh from the service into the
        /// repository, then the public list is rebuilt from the repository.
        /// </summary>
        public void LoadWasteTypes(bool forceReload)
        {
            List<WasteType> wasteTypes;

            if (forceReload)
            {
                wasteTypes = this.Service.GetWasteTypes();

                SessionRepository.SaveWasteTypes(wasteTypes);
            }

            wasteTypes = SessionRepository.GetWasteTypes();

            _wasteTypes.Clear();
            _wasteTypes.AddRange(wasteTypes);
        }

        private List<WasteType> _wasteTypes = new List<WasteType>();

        public List<WasteType> WasteTypes
        {
            get { return _wasteTypes; }
        }

        #endregion

        #region Haulers,Locations

        public void LoadVendors()
        {
            LoadVendors(false);
        }

        /// <summary>
        /// Fills two lists from the stored vendors. With forceReload, vendor disposal rates and
        /// vendors are fetched from the service and stored first.
        /// </summary>
        public void LoadVendors(bool forceReload)
        {
            List<Vendor> vendors;

            if (forceReload)
            {
                SessionRepository.SaveVendorDisposalRates(this.Service.GetVendorDisposalRates());
                vendors = this.Service.GetVendors();
                SessionRepository.SaveVendors(vendors);
            }

            vendors = SessionRepository.GetVendors();

            // The hauler list always starts with a placeholder Vendor that has only a name set,
            // followed by every vendor classified as Hauler.
            _haulers.Clear();

            //Billing override - allows Clients hauler not to be restricted
            _haulers.Add(
                new Vendor()
                {
                    Name = "[ALL Haulers]"
                });

            _haulers.AddRange(vendors.FindAll(e => e.Classification == VendorClassification.Hauler));

            _subLocations.Clear();

            // Convert.ToDecimal throws if the installation's tip site number is not numeric, and
            // sub-locations are then not rebuilt.
            decimal myTipSiteNum = Convert.ToDecimal(Program.InstallationSettings.TipSiteNumber);

            var myTipSite = vendors.Find(x => x.VendorNumber == myTipSiteNum);

            if (myTipSite != null)
            {
                _subLocations.Add(myTipSite);
                // When this installation's tip site is found, it comes first, followed by
                // SubLocation vendors whose number starts with the tip site's whole number plus a
                // dot. For example, tip site 12 matches 12.1 and 12.25 but not 121.5. If the tip
                // site is not found, the list stays empty.
                _subLocations.AddRange(
                    vendors.FindAll(
                        e =>
                        e.Classification == VendorClassification.SubLocation &&
                        e.VendorNumber.ToString().StartsWith(myTipSiteNum.ToString("F0") + ".")));
            }
        }

        private List<Vendor> _haulers = new List<Vendor>();

        public List<Vendor> HaulerNumbers
        {
            get { return _haulers; }
        }

        private List<Vendor> _subLocations = new List<Vendor>();

        public List<Vendor> SubLocations
        {
            get { return _subLocations; }
        }

        /// <summary>
        /// Filters SubLocations for a waste type. Tip-site entries are always kept. Other entries
        /// must have an Id with the tip site prefix (the check is skipped if the setting does not
        /// parse) and must list the waste type.
        /// </summary>
        public List<Vendor> GetSubLocations(string wasteType)
        {
            if (string.IsNullOrEmpty(wasteType))
            {
                wasteType = string.Empty;
            }

            string tipSiteIdPrefix = string.Empty;
            decimal tipSiteNumber;
            if (decimal.TryParse(Program.InstallationSettings.TipSiteNumber, out tipSiteNumber))
            {
                tipSiteIdPrefix = string.Format("{0:F0}.", tipSiteNumber);
            }

            List<Vendor> result = new List<Vendor>();

            char[] COMMA_DELIMETER = new char[] { ',' };
            foreach (var item in this._subLocations)
            {
                if (item.Classification == VendorClassification.TipSite)
                {
                    result.Add(item);
                }
                else if (string.IsNullOrEmpty(tipSiteIdPrefix) ||
                         item.Id.StartsWith(tipSiteIdPrefix))
                {
                    // A vendor with no waste types is kept only when no waste type was asked for.
                    // Otherwise the type must appear exactly in its comma list, e.g. "CD" matches
                    // "GW,CD".
                    if (string.IsNullOrEmpty(item.WasteTypes))
                    {
                        if (string.IsNullOrEmpty(wasteType))
                        {
                            result.Add(item);
                        }
                    }
                    else
                    {
                        string[] vendorWasteTypes = item.WasteTypes.Split(COMMA_DELIMETER);
                        if (vendorWasteTypes.Contains(wasteType))
                        {
                            result.Add(item);
                        }
                    }
                }
            }

            return result;
        }

        #endregion

        #region Customers,Trucks
        /// <summary>
        /// Created on first access and then reused for the rest of the session; the truck manager
        /// below works the same way.
        /// </summary>
        private CustomerManager _customerManager = null;
        public CustomerManager Customers
        {
            get
            {
                if (_customerManager == null)
                {
                    _customerManager = new CustomerManager(this);
                }

                return _customerManager;
            }
        }

        private TruckManager _truckManager = null;
        public TruckManager Trucks
        {
            get
            {
                if (_truckManager == null)
                {
                    _truckManager = new TruckManager(this);
                }

                return _truckManager;
            }
        }

        public List<Booking> LoadBookingList(string truckNumber, DateTime startDate, DateTime endDate)
        {
            return LoadBookingList(truckNumber, startDate, endDate, false);
        }

        /// <summary>
        /// Unless ignoreCache is set, a non-empty cached list is returned without a server call. An
        /// empty cache, or ignoreCache, queries the service. Only a non-empty result is stored, and
        /// the service result, possibly null, is returned as it is.
        /// </summary>
        public List<Booking> LoadBookingList(string truckNumber, DateTime startDate, DateTime endDate, bool ignoreCache)
        {
            if (!ignoreCache)
            {
                var list = SessionRepository.GetBookings(truckNumber, startDate, endDate);
                if (list.Count > 0)
                {
                    return list;
                }
            }

            var result = this.Service.GetBookingList(truckNumber, startDate, endDate);
            if (result != null && result.Count > 0)
            {
                SessionRepository.SaveBookings(result);
            }

            return result;
        }

        public List<RouteSummary> LoadRouteSummaryList(string truckNumber, DateTime startDate, DateTime endDate)
        {
            return LoadRouteSummaryList(truckNumber, startDate, endDate, false);

        }

        /// <summary>
        /// Same cache-then-service pattern as LoadBookingList, applied to route summaries.
        /// </summary>
        public List<RouteSummary> LoadRouteSummaryList(string truckNumber, DateTime startDate, DateTime endDate, bool ignoreCache)
        {
            if (!ignoreCache)
            {
                var list = SessionRepository.GetRouteSummaries(truckNumber, startDate, endDate);
                if (list.Count > 0)
                {
                    return list;
                }
            }

            var result = this.Service.GetRouteSummaryList(truckNumber, startDate, endDate);
            if (result != null && result.Count > 0)
            {
                SessionRepository.SaveRouteSummaries(result);
            }

            return result;
        }

        /// <summary>
        /// Returns the stored charge for completed or paid tickets. Otherwise it writes the billing
        /// unit, first-tier rate, minimum weight and tax rate onto the ticket and prices the
        /// billable amount through the tiers.
        /// </summary>
        public TicketChargeInfo RecaculateTotalCharge(Ticket ticket, BillingInfo info)
        {
            if (ticket.HasCompleted || ticket.Paid)
            {
                return ticket.GetTotalChargeInfo();
            }

            TicketBillingType unitType = info.BillingUnitType;
            decimal minAmount = info.MinWeight;

            ticket.BillingUnit = info.BillingUnit;
            ticket.BillingRate = info.BillingRate1;
            ticket.BillingMinWeight = minAmount;

            // A positive tax rate from the billing info wins; zero or less falls back to the
            // invoice setting's rate.
            ticket.TaxRate = info.TaxRate > 0.0M ? info.TaxRate : InvoiceSetting.TaxRate;

            decimal amount = 0;
            if (unitType == TicketBillingType.Weight)
            {
                UnitOfMessure weightUnit = ticket.GetBillingUnitForWeight();

                // Net weight is converted to the ticket's billing weight unit. Zero or negative
                // becomes 0, and a positive weight below the minimum is raised to it. For example,
                // with a minimum of 0.5, a net of 0.3 bills 0.5 while a net of 0 bills 0.
                decimal netWeight = Convert.ToDecimal(ticket.WeightNet.ConvertTo(weightUnit).Amount);
                if (netWeight <= 0)
                {
                    netWeight = 0;
                }
                else if (netWeight < minAmount)
                {
                    netWeight = minAmount;
                }

                amount = netWeight;
            }
            else if (unitType == TicketBillingType.Volume)
            {
                // Volume and quantity billing use the ticket's value as it is; the minimum weight
                // does not apply. Any other unit type leaves the amount at 0.
                amount = ticket.VolumeAmount;
            }
            else if (unitType == TicketBillingType.Quantity)
            {
                amount = ticket.Quantity;
            }

            int tierIndex;
            string tierDetails;
            // Passes three tier limits and three rates; this call always passes arrays of equal
            // length.
            decimal totalAmountForCharge = CalculateTieredPricing(amount,
                info.MinQty,
                new decimal[] { info.MaxQty1, info.MaxQty2, info.MaxQty3 },
                new decimal[] { info.BillingRate1, info.BillingRate2, info.BillingRate3 },
                out tierIndex, out tierDetails);

            return new TicketChargeInfo()
            {
                TotalChargeExcTax = totalAmountForCharge,
                MaxTieredPriceApplied = tierIndex,
                TieredPriceDetail = tierDetails
            };
        }

        /// <summary>
        /// Each tier value is the cumulative upper limit of that band. For example, limits [1,3,0],
        /// rates [10,8,6] and an amount of 4.5 give 10×1 + 8×2 + 6×1.5 = 35, with maxTierIndex 2.
        /// </summary>
        private decimal CalculateTieredPricing(decimal amount, decimal min, decimal[] tiers, decimal[] rates, out int maxTierIndex, out string detail)
        {
            detail = string.Empty;
            maxTierIndex = 0;

            if (!BillingInfo.IsValidTieredPricing(min, tiers))
            {
                Logger.Warn(LogSource, string.Format("Invalid tiered pricing: {0}.", string.Join(",", tiers)));
                // When the tier setup fails validation, the whole amount is charged at the first
                // rate, without the minimum, the rounding or the detail text.
                return rates[0] * amount;
            }

            // The minimum quantity is applied before tiering. Because of this, the logged amount
            // can be higher than the amount passed in.
            if (amount < min)
            {
                amount = min;
            }

            decimal totalRate = 0.0M;
            decimal consumed = 0.0M;

            for (int i = 0; i < tiers.Length; i++)
            {
                maxTierIndex = i;
                // A limit of zero or less marks an open-ended tier, so the whole remainder is
                // charged at that tier's rate.
                if (amount <= tiers[i] || tiers[i] <= 0)
                {
                    detail += string.Format("{0:c} * {1:N3}", rates[i], (amount - consumed));
                    totalRate += rates[i] * (amount - consumed);
                    break;
                }

                // A tier the amount goes beyond is charged in full, from the previous limit to
                // this one.
                detail += string.Format("{0:c} * {1:N3} + ", rates[i], (tiers[i] - consumed));
                totalRate += rates[i] * (tiers[i] - consumed);
                consumed = tiers[i];
            }

            // The total is rounded through BillingInfo.RoundMoney with 4 as the precision
            // argument.
            totalRate = BillingInfo.RoundMoney(totalRate, 4);

            // Removes the " + " that is appended after each full tier and would otherwise trail
            // the text.
            detail = detail.Trim(new[] { ' ', '+' });
            Logger.Info(LogSource, 
                string.Format("Tiered pricing (Amount={0}): {1} = {2:c} (Ext. GST)", amount, detail, totalRate));

            return totalRate;
        }

        /// <summary>
        /// Stores every customer material price from the service. A null or empty answer leaves the
        /// stored prices untouched.
        /// </summary>
        public void LoadCustomerMaterialPrices()
        {
            var items = this.Service.GetAllCustomerMaterialPrices();
            if (items == null || items.Count == 0)
            {
                return;
            }

            WeighbridgeModule.Repository.BillingRepository.SaveBillingInfoList(items);
        }

        /// <summary>
        /// With forceReload, the service call runs on the thread pool and any non-empty result is
        /// stored. Whether or not it reloads, the return value is the stored customer-level billing
        /// info for the ticket, so a reload that returns nothing still yields the cached price.
        /// Service exceptions come out through the await.
        /// </summary>
        public async Task<BillingInfo> GetCustomerMaterialPriceAsync(Ticket ticket, bool forceReload)
        {
            if (forceReload)
            {
                List<BillingInfo> items = null;

                await Task.Run(() =>
                {
                    items = this.Service.GetCustomerMaterialPrice(ticket);
                });

                if (items != null && items.Count > 0)
                {
                    WeighbridgeModule.Repository.BillingRepository.SaveBillingInfoList(items);
                }
            }

            return WeighbridgeModule.Repository.BillingRepository.GetBillingInfo(ticket, BillingInfoSource.Customer);
        }

        /// <summary>
        /// Same as the customer price lookup, but it reloads all site prices and returns the
        /// scale-site-level billing info.
        /// </summary>
        public async Task<BillingInfo> GetSiteMaterialPricesAsync(Ticket ticket, bool forceReload)
        {
            if (forceReload)
            {
                List<BillingInfo> items = null;

                await Task.Run(() =>
                {
                    items = this.Service.GetSiteMaterialPrices();
                });

                if (items != null && items.Count > 0)
                {
                    WeighbridgeModule.Repository.BillingRepository.SaveBillingInfoList(items);
                }
            }

            return WeighbridgeModule.Repository.BillingRepository.GetBillingInfo(ticket, BillingInfoSource.ScaleSite);
        }

        #endregion

        #region Photo

        /// <summary>
        /// The folder where AddPhotoToTicket writes images and PurgeRemovedPhotos deletes them.
        /// </summary>
        public string AttachmentFileFolder { get; set; }

        /// <summary>
        /// Writes the camera image as a JPEG with a new random file name in AttachmentFileFolder,
        /// creating the folder if needed. Only after the file is written is the photo added to the
        /// ticket. A failed folder creation or image save is logged and rethrown, and the ticket is
        /// left unchanged.
        /// </summary>
        public Photo AddPhotoToTicket(Ticket ticket, GenLib.Camera.Photo camPhoto)
        {
            if (ticket == null) throw new ArgumentNullException("ticket");
            if (camPhoto == null) throw new ArgumentNullException("camPhoto");

            CrashReporter.TrackEvent("AddPhotoToTicket");

            // The photo takes the ticket's current number. For a sub-ticket that is still
            // temporary, DoAddTicket or SaveTicket rewrites it later.
            var photo = new Photo()
            {
                TicketNumber = ticket.TicketNumber
            };

            _picIdPrefix++;
            if (_picIdPrefix > 999)
            {
                _picIdPrefix = 1;
            }

            // A new GUID per photo keeps file names in the shared folder distinct.
            string fileName = string.Format("{0}.jpg", Guid.NewGuid().ToString());
            photo.FileName = fileName;

            if (!System.IO.Directory.Exists(AttachmentFileFolder))
            {
                try
                {
                    Logger.Info(LogSource, string.Format("Creating attachment folder: \"{0}\"...", AttachmentFileFolder));
                    System.IO.Directory.CreateDirectory(AttachmentFileFolder);
                }
                catch (Exception e)
                {
                    Logger.Error(LogSource, string.Format("Error when creating attachment folder: {0}", e.Message));
                    throw;
                }
            }

            fileName = System.IO.Path.Combine(AttachmentFileFolder, fileName);
            Logger.Info(LogSource, string.Format("Saving photo to \"{0}\"...", fileName));
            try
            {
                ImageHelper.SaveJpeg(camPhoto.Image, fileName, 70);
            }
            catch (Exception e)
            {
                Logger.Error(LogSource, string.Format("Error when saving image: {0}", e.Message));
                throw;
            }

            photo.Sync.LocalModifiedTimeUTC = DateTime.UtcNow;
            photo.Description = camPhoto.Description;

            ticket.Photos.Add(photo);

            return photo;
        }

        /// <summary>
        /// Photos removed from tickets but not yet deleted from the repository and disk;
        /// PurgeRemovedPhotos empties this list on the next SaveTicket.
        /// </summary>
        private readonly List<Photo> _removedPhotos = new List<Photo>();
        private int _picIdPrefix = 0;

        /// <summary>
        /// Removes the photo from the ticket right away but only queues its record and file for
        /// deletion, so nothing is deleted until a ticket is saved.
        /// </summary>
        public void RemovePhotoFromTicket(Ticket ticket, Photo photo)
        {
            if (ticket == null) throw new ArgumentNullException("ticket");
            if (photo == null) throw new ArgumentNullException("photo");

            // A photo that is not on this ticket is ignored and not queued, so the same photo is
            // never queued twice.
            if (!ticket.Photos.Contains(photo)) return;

            ticket.Photos.Remove(photo);
            _removedPhotos.Add(photo);

            CrashReporter.TrackEvent("RemovePhotoFromTicket");
        }
        #endregion

        #endregion
    }
}
