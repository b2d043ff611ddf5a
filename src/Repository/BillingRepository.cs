/*
 * Stores prices in the local cache and picks the price that applies to a ticket. Saving replaces
 * rows inside one transaction that runs under the database lock. The lookup filters in SQL by
 * source, waste type, service function and site, then filters effective dates and ranks the rows
 * in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using GenLib.Utils;

using WeighbridgeModule.Model;

namespace WeighbridgeModule.Repository
{
    static class BillingRepository
    {
        private static readonly string LogSource = "BillingRepository";

        public static void SaveBillingInfoList(List<BillingInfo> items)
        {
            Logger.Info(LogSource, string.Format("Saving {0} prices.", items.Count));
            SQLiteDb.RunInTransactionThreadSafe(() =>
            {
                foreach (var item in items)
                {
                    // InsertOrReplace overwrites a cached row that has the same key, so prices
                    // downloaded again replace the old ones.
                    SQLiteDb.Conn.InsertOrReplace(item);
                }
            }, "SaveBillingInfoList");
        }

        /// <summary>
        /// The price from the given source that applies to the ticket: its waste type and service function,
        /// its customer (customer prices), its scale site or site 0, effective on the ticket's date, the most recent first.
        /// </summary>
        public static BillingInfo GetBillingInfo(Ticket ticket, BillingInfoSource source)
        {
            string wasteType = ticket.WasteType;
            TicketServiceFunction function = ticket.ServiceFunction;
            int site = ticket.ScaleSiteNumber;
            decimal customer = ticket.CustomerNumber;
            // A ticket without a generation time is priced as of now.
            DateTime date = ticket.GenerationTime ?? DateTime.Now;

            var query = SQLiteDb.Conn.Table<BillingInfo>().Where(e => e.Source == source
                && e.WasteType == wasteType
                && e.ServiceFunction == function
                && (e.ScaleSiteNumber == site || e.ScaleSiteNumber == 0));
            if (source == BillingInfoSource.Customer)
            {
                query = query.Where(e => e.CustomerNumber == customer);
            }

            // Rows with a future effective date are dropped. An exact-site row beats a site 0 row,
            // then the latest effective date wins, with a missing date counting as oldest. For
            // example, given a dated and an undated site 7 row and a newer site 0 row, the dated
            // site 7 row is chosen.
            var info = query.ToList()
                .Where(e => e.EffectiveDate == null || e.EffectiveDate.Value <= date)
                .OrderByDescending(e => e.ScaleSiteNumber == site)
                .ThenByDescending(e => e.EffectiveDate ?? DateTime.MinValue)
                .FirstOrDefault();

            Logger.Info(LogSource, string.Format("{0} price for ticket {1} ({2}, {3}): {4}",
                source, ticket.TicketNumber, wasteType, function, info == null ? "none" : info.Id));
            return info;
        }
    }
}
