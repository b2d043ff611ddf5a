/*
 * Holds the program's single SQLite connection to a database file in the data folder, opened at
 * startup or lazily on first use. Opening creates a table for each model type listed. The same
 * lock guards opening and RunInTransactionThreadSafe, so transactions from different threads run
 * one after another.
 */
using System;
using System.IO;

using GenLib.Utils;

using SQLite;

using WeighbridgeModule.Model;

namespace WeighbridgeModule.Repository
{
    /// <summary>
    /// The local cache: one SQLite database in the program's data folder.
    /// </summary>
    static class SQLiteDb
    {
        private static readonly string LogSource = "SQLiteDb";
        private static readonly object _locker = new object();
        private static SQLiteConnection _conn;

        public static SQLiteConnection Conn
        {
            get
            {
                // This null check is outside the lock; Open repeats it inside, so first callers
                // racing each other still create only one connection.
                if (_conn == null)
                {
                    Open();
                }
                return _conn;
            }
        }

        public static void Open()
        {
            lock (_locker)
            {
                // A second call returns at once, so Program's explicit Open and the lazy getter
                // can both run without conflict.
                if (_conn != null) return;

                Directory.CreateDirectory(Program.AppDataPath);
                string path = Path.Combine(Program.AppDataPath, "WeighbridgeModule.db");
                Logger.Info(LogSource, string.Format("Opening local database \"{0}\"...", path));

                var conn = new SQLiteConnection(path);
                // In sqlite-net, CreateTable creates a missing table and adds columns that are new
                // to the class to an existing table.
                conn.CreateTable<Ticket>();
                conn.CreateTable<SyncInfo>();
                conn.CreateTable<Photo>();
                conn.CreateTable<LogItem>();
                conn.CreateTable<User>();
                conn.CreateTable<InvoiceSetting>();
                conn.CreateTable<Branch>();
                conn.CreateTable<SessionInfo>();
                conn.CreateTable<Customer>();
                conn.CreateTable<Truck>();
                conn.CreateTable<WasteType>();
                conn.CreateTable<BillingInfo>();
                conn.CreateTable<ServiceCode>();
                conn.CreateTable<ContainerType>();
                conn.CreateTable<Vendor>();
                conn.CreateTable<VendorDisposalRate>();
                conn.CreateTable<WasteInventory>();
                conn.CreateTable<Booking>();
                conn.CreateTable<RouteSummary>();
                // The field is set only after every table exists, so the getter never returns a
                // connection whose tables are still being created.
                _conn = conn;
            }
        }

        /// <summary>
        /// Runs the action in one transaction, one transaction at a time across threads.
        /// </summary>
        public static void RunInTransactionThreadSafe(Action action, string name)
        {
            lock (_locker)
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                Conn.RunInTransaction(action);
                Logger.Debug(LogSource, string.Format("Transaction \"{0}\" took {1} ms.", name, sw.ElapsedMilliseconds));
            }
        }
    }
}
