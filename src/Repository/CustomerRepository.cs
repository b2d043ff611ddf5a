/*
 * Persists Customer records through the shared SQLite connection using insert-or-replace, either
 * one at a time or as a batch run inside a thread-safe transaction call, and counts the stored
 * rows. A null customer, a null list or an empty list returns at once without touching the
 * database.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

using GenLib.Utils;

using WeighbridgeModule.Model;
using WeighbridgeModule.Utils;

namespace WeighbridgeModule.Repository
{
    class CustomerRepository
    {
        private static readonly string LogSource = "CustomerRepository";

        public static void SaveCustomer(Customer item)
        {
            if (item == null) return;

            SQLiteDb.Conn.InsertOrReplace(item);
        }

        public static void SaveCustomers(List<Customer> items)
        {
            if (items == null || items.Count == 0) return;

            var stopwatch = new Stopwatch();
            stopwatch.Start();
            Logger.Info(LogSource, string.Format("Saving {0} customers...", items.Count));
            // Every insert runs inside the single callback passed to RunInTransactionThreadSafe,
            // labelled "SaveCustomers", rather than as separate calls on the connection.
            SQLiteDb.RunInTransactionThreadSafe(() => {
                foreach (var item in items)
                {
                    SQLiteDb.Conn.InsertOrReplace(item);
                }
            }, "SaveCustomers");
            // The elapsed time starts before the first log call, so it covers the whole
            // transaction.
            Logger.Info(LogSource, string.Format("Saved {0} customers, took {1} ms.", items.Count, stopwatch.ElapsedMilliseconds));
        }

        public static int GetCustomersCount()
        {
            return SQLiteDb.Conn.Table<Customer>().Count();
        }
    }
}
