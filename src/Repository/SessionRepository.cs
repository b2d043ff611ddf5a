/*
 * Keeps the module's local session cache. Reference data, the logged-in user, settings, bookings
 * and route summaries live in SQLite tables reached through SQLiteDb.Conn, while the ticket
 * counter lives in an encrypted XML file under the app data path. Reads return whole tables or
 * filtered lists, and most list saves go through SaveItems, which upserts every item inside one
 * thread-safe transaction. Some saves do extra work first: waste types also write a BillingInfo
 * row, vendors collect waste type codes from stored disposal rates, and route summaries take a
 * service type from stored service codes. So disposal rates and service codes should be saved
 * before vendors and route summaries.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;

using GenLib.Utils;

using WeighbridgeModule.Model;
using WeighbridgeModule.Utils;

namespace WeighbridgeModule.Repository
{
    static class SessionRepository
    {
        private static readonly string LogSource = "SessionRepository";

        /// <summary>
        /// Empties every mapped table in one transaction. A table whose delete throws
        /// SQLiteException is logged and skipped, so the remaining tables are still cleared. The
        /// ticket number file is not touched.
        /// </summary>
        public static void Clear()
        {
            Logger.Info(LogSource, "Clearing cache...");
            SQLiteDb.RunInTransactionThreadSafe(() =>
            {
                foreach (var m in SQLiteDb.Conn.TableMappings)
                {
                    Logger.Info(LogSource, string.Format("Deleting all obj in \"{0}\"...", m.TableName));
                    try
                    {
                        SQLiteDb.Conn.DeleteAll(m);
                    }
                    catch (SQLite.SQLiteException ex)
                    {
                        Logger.Warn(LogSource, string.Format("  Failed: {0}", ex.Message));
                    }
                }
            }, "Clear");
            Logger.Info(LogSource, "Cache cleared.");
        }

        /// <summary>
        /// Finds the SessionInfo row by key and converts its string Value with the TypeConverter
        /// for T. A missing key, or a converter that throws NotSupportedException, yields
        /// default(T). For example, SetGenericInfo("n", 5) stores "5", and
        /// GetGenericInfo&lt;int&gt;("n") reads back 5.
        /// </summary>
        public static T GetGenericInfo<T>(string key)
        {
            SessionInfo si = SQLiteDb.Conn.Find<SessionInfo>(key);
            if (si == null)
            {
                return default(T);
            }

            string strValue = si.Value;

            TypeConverter cv = TypeDescriptor.GetConverter(typeof(T));
            T result;
            try
            {
                result = (T)cv.ConvertFromString(strValue);
            }
            catch (NotSupportedException)
            {
                result = default(T);
            }
            return result;
        }

        /// <summary>
        /// Stores value.ToString() under key, replacing any earlier row, or stores null for a null
        /// value. To read the value back, its text must be parseable by the TypeConverter that
        /// GetGenericInfo uses.
        /// </summary>
        public static void SetGenericInfo(string key, Object value)
        {
            SessionInfo si = new SessionInfo
            {
                Key     = key,
                Value   = value == null ? null : value.ToString(),
            };

            SQLiteDb.Conn.InsertOrReplace(si);
        }

        /// <summary>
        /// Upserts each item by its primary key inside one transaction. An empty list runs an empty
        /// transaction.
        /// </summary>
        private static void SaveItems<T>(List<T> items)
        {
            SQLiteDb.RunInTransactionThreadSafe(()=>
            {
                foreach (var item in items)
                {
                    SQLiteDb.Conn.InsertOrReplace(item);
                }
            }, "SaveItems");
        }

        private static List<T> GetAllItems<T>() where T : new()
        {
            return SQLiteDb.Conn.Table<T>().ToList();
        }

        /// <summary>
        /// Returns the first User row, or null when none is stored. SaveLoggedInUser keeps the
        /// table at one row.
        /// </summary>
        public static User GetLoggedInUser()
        {
            return SQLiteDb.Conn.Table<User>().FirstOrDefault();
        }

        public static void SaveLoggedInUser(User user)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }

            // Every existing user is deleted before the insert, so the table holds only the user
            // just saved.
            SQLiteDb.Conn.Table<User>().Delete(x => true);
            SQLiteDb.Conn.Insert(user);
        }

        public static InvoiceSetting GetInvoiceSetting()
        {
            return SQLiteDb.Conn.Table<InvoiceSetting>().FirstOrDefault();
        }

        public static void SaveInvoiceSetting(InvoiceSetting data)
        {
            Logger.Info(LogSource, "Saving invoice setting.");

            SQLiteDb.Conn.InsertOrReplace(data);
        }

        public static List<Branch> GetBranches()
        {
            return SQLiteDb.Conn.Table<Branch>().ToList();
        }

        public static void SaveBranches(List<Branch> data)
        {           
            Logger.Info(LogSource, "Saving branches.");

            // Wipes the branch table before inserting, so any branch missing from data is dropped
            // from the cache.
            SQLiteDb.Conn.Table<Branch>().Delete(x => true);
            SQLiteDb.Conn.InsertAll(data, true);
        }

        private static string TicketNumberFileName
        {
            get
            {
                return Path.Combine(Program.AppDataPath, "TicketNum.dat");
            }
        }

        /// <summary>
        /// Returns null when there is no stored counter. GenerateNextTicketNumber passes that null
        /// on to its caller.
        /// </summary>
        public static TicketNumber GetCurrentTicketNumber()
        {
            return XmlFileHelper.LoadFromXmlEncrypted<TicketNumber>(TicketNumberFileName);
        }

        public static TicketNumber GenerateNextTicketNumber()
        {
            TicketNumber ticketNumber = GetCurrentTicketNumber();
            // With no stored counter, nothing is written and null is returned and logged as N/A.
            // ResetTicketNumber is the method that creates the record.
            if (ticketNumber != null)
            {
                // The counter stops at MaxLocalSeqNum. For example, LocalSeqNum 4 below the max
                // becomes 5, is saved and returned. Once the max is reached, the same number is
                // returned again and nothing is saved.
                if (ticketNumber.LocalSeqNum < TicketNumber.MaxLocalSeqNum)
                {
                    ticketNumber.LocalSeqNum++;
                    XmlFileHelper.SaveToXmlEncrypted(TicketNumberFileName, ticketNumber);
                }
            }

            Logger.Info(LogSource, String.Format("Next Ticket Number is: {0}", (ticketNumber == null ? "N/A" : ticketNumber.ToString())));

            return ticketNumber;
        }

        /// <summary>
        /// Sets the unique number and restarts the local sequence at 0, creating the record if none
        /// exists. The log line reads the file back after saving.
        /// </summary>
        public static TicketNumber ResetTicketNumber(int newUniqueSeqNum)
        {
            TicketNumber ticketNumber = GetCurrentTicketNumber();
            if (ticketNumber != null)
            {
                ticketNumber.LocalSeqNum  = 0;
                ticketNumber.UniqueSeqNum = newUniqueSeqNum;
            }
            else
            {
                ticketNumber = new TicketNumber { UniqueSeqNum = newUniqueSeqNum, LocalSeqNum = 0 };
            }
            XmlFileHelper.SaveToXmlEncrypted(TicketNumberFileName, ticketNumber);
            
            Logger.Info(LogSource, String.Format("Reset Ticket Number to: {0}", GetCurrentTicketNumber()));

            return ticketNumber;
        }

        public static void SaveWasteTypes(List<WasteType> items)
        {
            foreach (var item in items)
            {
                SQLiteDb.Conn.InsertOrReplace(item);

                // Each waste type is mirrored into a ScaleSite BillingInfo with customer number
                // 0.00, which carries the type's rate, unit, minimum weight, effective date and
                // override flag.
                BillingInfo bi = new BillingInfo(BillingInfoSource.ScaleSite);
                bi.CustomerNumber       = 0.00m;
                bi.WasteType            = item.Code;
                bi.ServiceFunction      = item.ServiceFunction;
                bi.ScaleSiteNumber      = item.ScaleSiteNumber;
                bi.EffectiveDate        = item.EffectiveDate;
                bi.MinWeight            = item.MinWeight;
                bi.BillingRate1         = item.BillingRate;
                bi.BillingUnit          = item.BillingUnit;
                bi.AllowManualOverride  = item.AllowManualOverride;
                
                SQLiteDb.Conn.InsertOrReplace(bi);
            }
        }

        public static List<WasteType> GetWasteTypes()
        {
            return SQLiteDb.Conn.Table<WasteType>().ToList();
        }

        public static void SaveVendorDisposalRates(List<VendorDisposalRate> items)
        {
            SaveItems(items);
        }

        public static void SaveVendors(List<Vendor> vendors)
        {
            foreach(var item in vendors)
            {
                // Appends "," plus the code of each stored disposal rate for this vendor to
                // WasteTypes. A null WasteTypes with rates A and B gives ",A,B", and "X" gives
                // "X,A,B". Passing a vendor object through here a second time appends the codes
                // again.
                SQLiteDb.Conn.Table<VendorDisposalRate>().Where(e => e.VendorNumber == item.VendorNumber).ToList().ForEach(e => { item.WasteTypes = item.WasteTypes + "," + e.WasteType; });
            }

            SaveItems(vendors);
        }

        public static List<Vendor> GetVendors()
        {
            return GetAllItems<Vendor>();
        }

        public static IList<WasteInventory> GetWasteInventory()
        {
            return GetAllItems<WasteInventory>();
        }

        public static IList<WasteInventory> GetWasteInventory(string wasteType, string subLocationId)
        {
            // Always limited to the installation's tip site. A null or empty wasteType or
            // subLocationId drops the filter on that column.
            return SQLiteDb.Conn.Table<WasteInventory>().Where(item=>
                item.SiteId == Program.InstallationSettings.TipSiteNumber
                &&
                ((wasteType == null || wasteType == "") || item.WasteTypeCode == wasteType)
                &&
                ((subLocationId == null || subLocationId == "") || item.SubLocationVendorId == subLocationId)
                ).ToList();
        }

        public static void SaveWasteInventory(List<WasteInventory> items)
        {
            SaveItems(items);
        }

        public static void SaveServiceCodes(List<ServiceCode> items)
        {
            SaveItems(items);
        }

        public static List<ServiceCode> GetServiceCodes()
        {
            return GetAllItems<ServiceCode>();
        }

        public static void SaveContainerTypes(List<ContainerType> items)
        {
            SaveItems(items);
        }

        public static List<ContainerType> GetContainerTypes()
        {
            return GetAllItems<ContainerType>();
        }

        public static List<Booking> GetBookings(string truckNumber, DateTime startDate, DateTime endDate)
        {
            // Both date bounds are inclusive and compare full DateTime values, so an endDate at
            // midnight leaves out later times on that day.
            return SQLiteDb.Conn.Table<Booking>().Where(item => 
                item.TruckNumber == truckNumber &&
                item.TransDate >= startDate &&
                item.TransDate <= endDate
            ).ToList();
        }

        public static void SaveBookings(List<Booking> items)
        {
            SaveItems(items);
        }

        public static List<RouteSummary> GetRouteSummaries(string truckNumber, DateTime startDate, DateTime endDate)
        {
            return SQLiteDb.Conn.Table<RouteSummary>().Where(item =>
                item.TruckNumber == truckNumber &&
                item.RouteDate >= startDate &&
                item.RouteDate <= endDate
            ).ToList();
        }

        public static void SaveRouteSummaries(List<RouteSummary> items)
        {
            // populate service type
            foreach(var item in items)
            {
                // Only summaries still marked Annonymous that carry a service code are changed.
                // GetServiceCodes reads the whole table again for each such item, and an unknown
                // code leaves the type as it was.
                if (item.ServiceType == ServiceType.Annonymous)
                {
                    if (!string.IsNullOrEmpty(item.ServiceCode))
                    {
                        var service = SessionRepository.GetServiceCodes().Find(x => x.Id == item.ServiceCode);
                        if (service != null)
                        {
                            item.ServiceType = service.Type;
                        }
                    }
                }
            }

            SaveItems(items);
        }
    }
}
