/*
 * Reads and writes Ticket rows on the shared SQLite connection, together with each ticket's
 * SyncInfo record, photos and log items. The ticket-loading methods call LoadSyncInfo, which
 * attaches the SyncInfo found by SyncInfoId and copies its status onto the ticket. The add and
 * save paths call SaveSyncInfo before writing the ticket row, so that row carries the SyncInfo Id
 * and status that were just stored. Batch writes run through SQLiteDb.RunInTransactionThreadSafe.
 * Downloaded tickets go through SaveAndMergeDownloadedTickets, which keeps local edits, copies
 * server fields into tickets in error, and then recomputes master tickets' sub-ticket totals.
 */
using GenLib.Utils;
using Newtonsoft.Json;
using SQLite;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using WeighbridgeModule.Forms;
using WeighbridgeModule.Model;
using WeighbridgeModule.Service;

namespace WeighbridgeModule.Repository {
    static class TicketRepository {
        private static readonly string LogSource = "TicketRepository";
        /// <summary>
        /// Max runs over a nullable DateTime, so the result is null when the table is empty or
        /// every UpdateTimeStamp is null.
        /// </summary>
        public static DateTime? GetMostRecentUpdatedTime() {
            return SQLiteDb.Conn.Table<Ticket>().Max(e => e.UpdateTimeStamp);
        }

        /// <summary>
        /// Filters on the SyncStatus column stored in the ticket row and does not call
        /// LoadSyncInfo; the query runs only when the caller enumerates it.
        /// </summary>
        public static IEnumerable<Ticket> GetTicketsWithError() {
            return SQLiteDb.Conn.Table<Ticket>().Where(e => e.SyncStatus == SyncStatus.ErrorOccured);
        }

        /// <summary>
        /// Reset the tickets with syncing status of "Uploading" back to the status it was before the uploading process.
        /// Only be called when application starts.
        /// </summary>
        public static void ResetUploadingTickets() {
            Logger.Info(LogSource, "Reseting the \"Uploading\" tickets status.");

            var all = SQLiteDb.Conn.Table<SyncInfo>().AsEnumerable();
            var toReset = new List<SyncInfo>();

            // Every SyncInfo row is checked, not only rows linked to tickets. Rows still marked in
            // progress get EndSync, and all of them are written back together by one UpdateAll.
            foreach(var si in all) {
                if(si.InProgress) { //in progress
                    si.EndSync();
                    toReset.Add(si);
                    Logger.Info(LogSource, string.Format("Sync #{0}: \"Uploading\" status has been reset.", si.Id));
                }
            }
            SQLiteDb.Conn.UpdateAll(toReset);
        }

        /// <summary>
        /// InsertOrReplace must run first because the ticket then stores Sync.Id, read with .Value,
        /// which throws if the Id is still null. Copying Sync.Status keeps the ticket's SyncStatus
        /// column equal to the saved SyncInfo.
        /// </summary>
        private static void SaveSyncInfo(Ticket ticket) {
            SQLiteDb.Conn.InsertOrReplace(ticket.Sync);
            ticket.SyncInfoId = ticket.Sync.Id.Value;
            ticket.SyncStatus = ticket.Sync.Status;

            Logger.Info(LogSource, string.Format("Ticket \"{0}\" SyncInfo saved: {1}", ticket.TicketNumber, ticket.Sync));
        }

        /// <summary>
        /// When no SyncInfo row matches SyncInfoId, a new empty SyncInfo is attached, so callers
        /// can read ticket.Sync without a null check. The ticket's SyncStatus is then overwritten
        /// from whichever SyncInfo was attached.
        /// </summary>
        private static void LoadSyncInfo(Ticket ticket) {
            var syncId = ticket.SyncInfoId;
            var si = SQLiteDb.Conn.Table<SyncInfo>().Where(item => item.Id == syncId).FirstOrDefault();
            if(si == null) {
                si = new SyncInfo(); //empty
            }
            ticket.Sync = si;
            ticket.SyncStatus = si.Status;
        }

        /// <summary>
        /// Get the tickets that need to be uploaded to the Wastedge server.
        /// This will include the error tickets.
        /// </summary>
        /// <returns>Modified Tickets and Modified Sub Tickets</returns>
        public static List<Ticket> GetModifiedTickets() {
            // The first pass uses the SyncStatus column to pick master tickets (MasterTicketNumber
            // null, empty or "0") that are modified or in error.
            var tickets = SQLiteDb.Conn.Table<Ticket>().Where(item => (item.MasterTicketNumber == null || item.MasterTicketNumber == "" || item.MasterTicketNumber == "0")
            && (item.SyncStatus == SyncStatus.LocalModified || item.SyncStatus == SyncStatus.ErrorOccured))
                                    .ToList();
            foreach(var each in tickets) {
                LoadSyncInfo(each);
            }

            // The second pass re-checks against the loaded SyncInfo status, which can differ from
            // the column. Tickets in error are skipped while their sync is in progress, and so are
            // tickets created locally and then deleted. This is a deferred query over the same
            // list objects, so sub-tickets attached below stay on the items that ToList returns.
            var modifiedTickets = tickets.Where(item => item.Sync.Status == SyncStatus.LocalModified
                || (item.Sync.Status == SyncStatus.ErrorOccured && !(item.Sync.IsNewlyCreated && item.Status == TicketStatus.Deleted) && !item.Sync.InProgress));
            foreach(var each in modifiedTickets) {
                // Sub-tickets pass the same rule and replace whatever SubTickets held. A
                // qualifying sub-ticket whose master is not selected is not returned by this
                // method.
                var subTickets = GetSubTickets(each.TicketNumber).Where(item => item.Sync.Status == SyncStatus.LocalModified
                                        || (item.Sync.Status == SyncStatus.ErrorOccured && !(item.Sync.IsNewlyCreated && item.Status == TicketStatus.Deleted) && !item.Sync.InProgress));
                each.SubTickets.Clear();
                each.SubTickets.AddRange(subTickets);
            }
            return modifiedTickets.ToList();
        }

        /// <summary>
        /// Uses a plain Insert and does not look for an existing ticket the way SaveTicket does.
        /// </summary>
        public static void AddTicket(Ticket ticket) {
            SaveSyncInfo(ticket);
            SaveTicketPhotos(ticket);
            SaveTicketLogs(ticket);
            SQLiteDb.Conn.Insert(ticket);
            Logger.Info(LogSource, string.Format("Ticket added: {0}", ticket));
        }

        /// <summary>
        /// Returns null when no ticket has this number. Otherwise it returns the row with Sync
        /// attached, but without photos, logs or sub-tickets.
        /// </summary>
        public static Ticket GetTicketWithSyncStatus(string ticketNum) {
            Logger.Info(LogSource, string.Format("Getting ticket with sync \"{0}\"", ticketNum));
            var ticket = SQLiteDb.Conn.Table<Ticket>().Where(item => item.TicketNumber == ticketNum).FirstOrDefault();
            if(ticket == null) {
                Logger.Warn(LogSource, string.Format("Failed to load ticket \"{0}\".", ticketNum));
            } else {
                LoadSyncInfo(ticket);
            }
            return ticket;
        }

        public static List<Ticket> GetSubTickets(string masterTicketNum) {
            var subTickets = SQLiteDb.Conn.Table<Ticket>().Where(item => item.MasterTicketNumber == masterTicketNum).ToList();
            if(subTickets.Count > 0) {
                Logger.Info(LogSource, string.Format("Found {0} sub-tickets for \"{1}\"", subTickets.Count, masterTicketNum));
            }
            foreach(var each in subTickets) {
                LoadSyncInfo(each);
                each.Photos = PhotoRepository.GetByTicketNumber(each.TicketNumber);
            }
            return subTickets;
        }

        /// <summary>
        /// Builds the full view of one ticket from its SyncInfo, sub-tickets, photos, logs and
        /// customer record. It returns null, before any of these lookups, when the ticket is
        /// missing.
        /// </summary>
        public static Ticket GetTicketDetails(string num) {
            Logger.Info(LogSource, string.Format("Getting ticket details \"{0}\"", num));
            var ticket = GetTicketWithSyncStatus(num);
            if(ticket == null) {
                Logger.Warn(LogSource, string.Format("Failed to load the details of ticket with id \"{0}\".", num));
                return ticket;
            }
            var subTickets = GetSubTickets(ticket.TicketNumber);
            ticket.SubTickets.Clear();
            ticket.SubTickets.AddRange(subTickets);

            ticket.Photos = PhotoRepository.GetByTicketNumber(ticket.TicketNumber);

            var logs = SQLiteDb.Conn.Table<LogItem>().Where(item => item.TicketNumber == ticket.TicketNumber);
            ticket.Logs = logs.ToList();

            // A CustomerNumber of 0 or less, or one with no matching customer, leaves the name and
            // address stored on the ticket. A match overwrites them with the customer's current
            // values.
            if(ticket.CustomerNumber > 0) {
                var customer = SQLiteDb.Conn.Table<Customer>().Where(item => item.CustomerNumber == ticket.CustomerNumber).FirstOrDefault();
                if(customer != null) {
                    ticket.CustomerName = customer.Name;
                    ticket.CustomerAddress = customer.GetFormatedAddress();
                }
            }
            Logger.Debug(LogSource, "Loaded ticket detail: id={0}, photo={1}, logs={2}. {3}", ticket.TicketNumber, ticket.Photos.Count, ticket.Logs.Count, ticket);
            return ticket;
        }

        public static List<Ticket> GetTickets(TicketSearchFilter filter) {
            var sw = new Stopwatch();
            sw.Start();
            List<Ticket> tickets = new List<Ticket>();
            int scaleSiteNumber = Program.InstallationSettings.ScaleSiteNumber;
            // A ticket must belong to this installation's scale site, be updated after
            // filter.LastUpdatedTime or have no timestamp, and be a master ticket. It must also
            // have an included status or be in error, whatever its status.
            var query = SQLiteDb.Conn.Table<Ticket>().Where(item => item.ScaleSiteNumber == scaleSiteNumber
                                        && (item.UpdateTimeStamp == null || item.UpdateTimeStamp > filter.LastUpdatedTime) //"UpdateTimeStamp" default include sub-tickets
                                        && (item.MasterTicketNumber == null || item.MasterTicketNumber == "" || item.MasterTicketNumber == "0") //only master tickets
                                        && (filter.IncludingStatus.Contains(item.Status) || item.SyncStatus == SyncStatus.ErrorOccured)
            );
            // ExactMatch takes precedence and compares truck number or plate after ToUpper, even
            // when filter.TruckNumber is empty. Without it, a non-empty value matches as a
            // substring, and an empty value adds no condition.
            if(filter.ExactMatch) {
                query = query.Where(item => item.TruckNumber.ToUpper() == filter.TruckNumber.ToUpper() || item.TruckPlateNumber.ToUpper() == filter.TruckNumber.ToUpper());
            } else if(!string.IsNullOrEmpty(filter.TruckNumber)) {
                query = query.Where(item => item.TruckNumber.Contains(filter.TruckNumber) || item.TruckPlateNumber.Contains(filter.TruckNumber));
            }
            tickets = query.ToList();

            Logger.Info(LogSource, string.Format("query.ToList(): {0} items, took {1} ms", tickets.Count, sw.ElapsedMilliseconds));

            sw.Restart();
            // SyncInfo is fetched with one extra query per ticket after the main query. The two
            // logged timings separate these two costs.
            foreach(var each in tickets) {
                LoadSyncInfo(each);
            }
            Logger.Info(LogSource, string.Format("LoadSyncInfo(): took {0} ms", sw.ElapsedMilliseconds));

            return tickets;
        }

        public static void SaveTickets(IList<Ticket> tickets) {
            // Runs SaveTicket for each ticket inside a single RunInTransactionThreadSafe call.
            SQLiteDb.RunInTransactionThreadSafe(() => {
                foreach(var ticket in tickets) {
                    SaveTicket(ticket);
                }
            }, nameof(SaveTickets));
        }

        public static void SaveTicket(Ticket ticket) {
            var sw = new Stopwatch();
            sw.Start();
            Logger.Info(LogSource, string.Format("Saving ticket \"{0}\" (RowVersion={1})...", ticket.TicketNumber, ticket.RowVersion));

            // Photos and logs are written before the conflict check, so the merge below does not
            // affect them.
            SaveTicketPhotos(ticket);
            SaveTicketLogs(ticket);

            var existingTicket = GetTicketWithSyncStatus(ticket.TicketNumber);

            if(existingTicket != null) {
                Logger.Info(LogSource, string.Format("Existing: {0}", ticket));
                // A conflict exists only when the incoming RowVersion is lower; for example,
                // incoming 3 against stored 5 merges the stored ticket and its Sync into the
                // incoming one. Equal or higher versions, such as 5 against 5, overwrite the
                // stored row as they are.
                if(ticket.RowVersion < existingTicket.RowVersion) {
                    Logger.Warn(LogSource, string.Format("Conflict! Existing RowVersion={0} > To be Saved RowVersion={1}", existingTicket.RowVersion, ticket.RowVersion));
                    Logger.Info(LogSource, string.Format("     Existing: {0}", existingTicket));
                    Logger.Info(LogSource, string.Format("  To be saved: {0}", ticket));
                    //if "ticket.RowVersion" is smaller, that means the downloaded one is older(which is unlikely going to happen)
                    ticket.Merge(existingTicket);
                    ticket.Sync.Merge(existingTicket.Sync);
                    Logger.Info(LogSource, string.Format("  After merge: {0}", ticket));
                }
                // SaveSyncInfo runs before Update so the updated row carries the current
                // SyncInfoId and status.
                SaveSyncInfo(ticket);
                SQLiteDb.Conn.Update(ticket);
            } else {
                SaveSyncInfo(ticket);
                SQLiteDb.Conn.Insert(ticket);
            }
            Logger.Info(LogSource, string.Format("Ticket \"{0}\" saved, took {1} ms.\n", ticket.TicketNumber, sw.ElapsedMilliseconds));
        }

        public static void SaveTicketsWithoutChecking(IEnumerable<Ticket> tickets) {
            // Null input throws before any transaction starts.
            if(tickets == null) {
                throw new ArgumentNullException("tickets");
            }
            SQLiteDb.RunInTransactionThreadSafe(() => {
                foreach(var ticket in tickets) {
                    Logger.Info(LogSource, string.Format("Saving ticket \"{0}\" without checking.", ticket.TicketNumber));
                    SaveSyncInfo(ticket);
                    SaveTicketPhotos(ticket);
                    SaveTicketLogs(ticket);
                    // InsertOrReplace skips the RowVersion comparison and merge, so the incoming
                    // ticket replaces any stored row.
                    SQLiteDb.Conn.InsertOrReplace(ticket);

                    var refetch = GetTicketWithSyncStatus(ticket.TicketNumber);
                    Logger.Debug(LogSource, string.Format("After saving without checking: {0}", ticket));
                }
            }, nameof(SaveTicketsWithoutChecking));
        }

        private static void SaveTicketPhotos(Ticket ticket) {
            Logger.Info(LogSource, string.Format("Saving ticket photos ({0})", ticket.Photos.Count));
            foreach(var photo in ticket.Photos) {
                // A photo whose last error is marked critical has that error cleared before it is
                // saved.
                if(photo.Sync.LastErrorIsCritical) {
                    photo.Sync.LastError = null;
                }
                PhotoRepository.Save(photo);
            }
        }

        private static void SaveTicketLogs(Ticket ticket) {
            Logger.Info(LogSource, string.Format("Saving ticket logs ({0})", ticket.Logs.Count));
            // Every log item on the ticket is written with InsertOrReplace, whether or not it
            // changed.
            foreach(var log in ticket.Logs) {
                SQLiteDb.Conn.InsertOrReplace(log);
            }
        }

        /// <summary>
        /// Save downloaded tickets at one time.
        /// </summary>
        public static List<Ticket> SaveAndMergeDownloadedTickets(List<Ticket> downloaded) {
            var sw = new Stopwatch();
            sw.Start();
            if(downloaded == null) {
                throw new ArgumentNullException("downloaded");
            }
            //group all sub tickets with master ticket
            var subTicketGroup = new Dictionary<string, List<Ticket>>();
            var allValidTickets = new List<Ticket>();

            var toInsert = new List<Ticket>();
            var toUpdate = new List<Ticket>();

            foreach(var each in downloaded) {
                each.Sync.DownloadTimeUTC = DateTime.UtcNow;
                // Tickets without a sub-location get this installation's tip site number.
                if(string.IsNullOrEmpty(each.SubLocationId)) {
                    each.SubLocationId = Program.InstallationSettings.TipSiteNumber;
                }

                var existingTicket = GetTicketWithSyncStatus(each.TicketNumber);
                if(existingTicket != null) {
                    // A stored ticket in error keeps its local data. Only the server ID, route
                    // sum, booking number and download time are copied in, its last error is
                    // cleared and a log line is appended. The stored object, not the downloaded
                    // one, is then updated and returned.
                    if(existingTicket.Sync.Status == SyncStatus.ErrorOccured) {
                        existingTicket.IdFromServer = each.IdFromServer;
                        existingTicket.RouteSumId = each.RouteSumId;
                        existingTicket.BookingNum = each.BookingNum;
                        existingTicket.Sync.DownloadTimeUTC = each.Sync.DownloadTimeUTC;
                        existingTicket.Sync.LastError = null;
                        existingTicket.AppendLog(LogType.Info, string.Format("Got ID from server: \"{0}\"", each.IdFromServer));

                        toUpdate.Add(existingTicket);
                        CrashReporter.TrackEvent("Fixed critical error");
                        allValidTickets.Add(existingTicket);
                        continue;
                    }

                    // A locally modified ticket is returned as stored and is not written, so
                    // pending local edits survive the download.
                    if(existingTicket.Sync.Status == SyncStatus.LocalModified) {
                        Logger.Warn(LogSource, string.Format("Ticket #{0} has been modified locally. Ignoring the downloaded data.", each.IdFromServer));
                        CrashReporter.TrackEvent("Discarded downloaded data due to local modified");
                        allValidTickets.Add(existingTicket);
                        continue;
                    }

                    // Replacing Sync discards the download time set at the top of the loop, so it
                    // is set again on the reused object.
                    each.Sync = existingTicket.Sync; //it's Sync copy from existing ticket, including SyncInfo.Id
                    each.Sync.DownloadTimeUTC = DateTime.UtcNow;

                    if(each.CustomerNumber == existingTicket.CustomerNumber) {
                        //Wastedge doesn't return locale format address. Here we just reuse customer info from existing ticket
                        each.CustomerName = existingTicket.CustomerName;
                        each.CustomerAddress = existingTicket.CustomerAddress;
                    }

                    // The stored plate is kept only when the truck numbers match ignoring case and
                    // a plate is stored. The downloaded TruckNumber must be non-null, or Equals
                    // throws.
                    if(each.TruckNumber.Equals(existingTicket.TruckNumber, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(existingTicket.TruckPlateNumber)) {
                        //to prevent overwriting TruckPlateNumber.
                        each.TruckPlateNumber = existingTicket.TruckPlateNumber;
                    }

                    toUpdate.Add(each);
                } else {
                    toInsert.Add(each);
                }
                allValidTickets.Add(each);
            }
            // Sub-tickets from every outcome, including locally kept ones, are grouped by master
            // number for the totals pass.
            foreach(var each in allValidTickets) {
                if(each.IsSubTicket) {
                    List<Ticket> group;
                    if(!subTicketGroup.TryGetValue(each.MasterTicketNumber, out group)) {
                        group = new List<Ticket>();
                        subTicketGroup.Add(each.MasterTicketNumber, group);
                    }
                    group.Add(each);
                }
            }

            //execute sql
            SQLiteDb.RunInTransactionThreadSafe(() => {
                // Inserts run before updates. Updated tickets also get their logs written, which
                // stores the log line appended for tickets in error.
                foreach(var ticket in toInsert) {
                    SaveSyncInfo(ticket);
                    SQLiteDb.Conn.Insert(ticket);
                }
                foreach(var ticket in toUpdate) {
                    SaveSyncInfo(ticket);
                    SaveTicketLogs(ticket);
                    SQLiteDb.Conn.Update(ticket);
                }
            }, nameof(SaveAndMergeDownloadedTickets));
            Logger.Info(LogSource, string.Format("Save {0} downloaded tickets to db took {1} ms", allValidTickets.Count, sw.ElapsedMilliseconds));

            sw.Restart();
            //update master ticket's grand total charge
            var modified = new List<Ticket>();
            foreach(var item in subTicketGroup) {
                // The master must be in this batch; a master that exists only in the database is
                // not recalculated.
                var master = allValidTickets.Find(x => x.TicketNumber == item.Key);
                if(master == null) {
                    Logger.Warn(LogSource, string.Format("Failed to update master ticket's ({0}) grand total charge: not found in download list.", item.Key));
                    continue;
                }
                Logger.Info(LogSource, string.Format("Updating master ticket's grand total charge: {0}", master.TicketNumber));

                // Totals restart at zero and add only this batch's sub-tickets; for example, taxes
                // 1.25 and 0.75 give SubTicketsTax 2.00, which is then passed to RoundMoney with
                // 4.
                master.SubTicketsTax = 0;
                master.SubTicketsTotalChargeExcTax = 0;
                foreach(var each in item.Value) {
                    master.SubTicketsTax += each.Tax;
                    master.SubTicketsTotalChargeExcTax += each.TotalChargeExcTax;
                    Logger.Info(LogSource, string.Format("      Sub ticket {0}: TotalChargeExcTax={1:c}, Tax={2:c}", each.TicketNumber, each.TotalChargeExcTax, each.Tax));
                }
                master.SubTicketsTax = BillingInfo.RoundMoney(master.SubTicketsTax, 4);
                master.SubTicketsTotalChargeExcTax = BillingInfo.RoundMoney(master.SubTicketsTotalChargeExcTax, 4);

                modified.Add(master);
                Logger.Info(LogSource, string.Format("      Master ticket {0}: SubTicketsTotalChargeExcTax={1:c}, SubTicketsTax={2:c}", master.TicketNumber, master.SubTicketsTotalChargeExcTax, master.SubTicketsTax));
            }

            // Masters are written in a second transaction after the ticket rows. A master kept
            // because it was locally modified is also written here, with its new totals.
            SQLiteDb.RunInTransactionThreadSafe(() => {
                SQLiteDb.Conn.UpdateAll(modified);
            }, nameof(SaveAndMergeDownloadedTickets));
            Logger.Info(LogSource, string.Format("Save {0} master tickets to db took {1} ms", modified.Count, sw.ElapsedMilliseconds));

            sw.Reset();
            return allValidTickets;
        }

        public static void RemoveOldTickets(DateTime updatedBefore) {
            Logger.Info(LogSource, string.Format("Removing old tickets from local db that's updated before: {0:s}", updatedBefore));

            try {
                int total = 0;
                // The query is deferred and runs inside the transaction. Rows with a null
                // UpdateTimeStamp do not satisfy the comparison and are kept.
                var items = SQLiteDb.Conn.Table<Ticket>().Where(item => item.UpdateTimeStamp < updatedBefore);
                SQLiteDb.RunInTransactionThreadSafe((
                    () => {
                        foreach(var item in items) {
                            ++total;

                            Logger.Info(LogSource, string.Format("Removing ticket #{0} from local db, updated time: {1:s}", item.IdFromServer, item.UpdateTimeStamp));
                            //their photos and logs will be removed via sqlite cascade deletion
                            SQLiteDb.Conn.Delete<SyncInfo>(item.SyncInfoId);
                            SQLiteDb.Conn.Delete(item);
                        }

                        Logger.Info(LogSource, string.Format("{0} old tickets have been removed from local db.", total));
                    }), nameof(RemoveOldTickets));
            } catch(SQLiteException err) {
                // A SQLiteException is rethrown as the innermost exception that
                // Shared.FindInnerMostException finds in it.
                throw Shared.FindInnerMostException(err);
            }
        }
    }
}
