/*
 * Looks up customers by number, name or address, optionally refreshing a local SQLite cache from
 * the remote service held by the session before querying that cache. Each lookup follows one path:
 * it may download matching records through Session.Service, stores them with CustomerRepository,
 * then reads results from the local Customer table, so returned customers come from the local
 * store.
 */
using GenLib.Utils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using WeighbridgeModule.Forms;
using WeighbridgeModule.Repository;

namespace WeighbridgeModule.Model
{
    class CustomerManager
    {
        private static readonly string LogSource = "CustomerManager";

        public CustomerManager(Session session) { Session = session; }

        public Session Session { get; private set; }

        public List<Customer> FindCustomers(string custNum, string name, string addr, bool onServer)
        {
            Logger.Info(LogSource, $"Finding customers: custNum={custNum}, name=\"{name}\", addr=\"{addr}\", onServer={onServer}");

            decimal id;
            // An empty or non-numeric customer number becomes zero, which below means no number
            // filter.
            if (!decimal.TryParse(custNum, out id))
                id = decimal.Zero;

            if (string.IsNullOrWhiteSpace(name))
                name = string.Empty;
            if (string.IsNullOrWhiteSpace(addr))
                addr = string.Empty;

            var result = new List<Customer>();
            // With no criteria at all, returns an empty list without contacting the server or the
            // database.
            if (id == decimal.Zero && string.IsNullOrWhiteSpace(name) && string.IsNullOrWhiteSpace(addr))
                return result;

            if (onServer)
            {
                try
                {
                    CustomerRepository.SaveCustomers(Session.Service.FindCustomers(id, name, addr));
                }
                catch (Exception ex)
                {
                    Logger.Warn(LogSource, $"Error occured when FindCustomers: {ex.Message}");
                    // Server failures are logged and rethrown, so the local query does not run.
                    throw;
                }
            }

            var query = SQLiteDb.Conn.Table<Customer>();
            if (id != decimal.Zero)
                query = query.Where(e => e.CustomerNumber == id);
            if (!string.IsNullOrEmpty(name))
                query = query.Where(e => e.Name.ToUpper().Contains(name.ToUpper()));
            if (!string.IsNullOrEmpty(addr))
                query = query.Where(e => e.AddressLine1.ToUpper().Contains(addr.ToUpper()));

            result = query.ToList();

            Logger.Info(LogSource, $"{result.Count} customers found.");

            return result;
        }

        public async Task<List<Customer>> FindCustomers(List<decimal> custNumbers)
        {
            var result = new List<Customer>();
            if (custNumbers == null || custNumbers.Count == 0)
                return result;

            // Drops zero and negative numbers before the lookup.
            custNumbers = custNumbers.FindAll(e => e > decimal.Zero);

            Logger.Info(LogSource, $"Finding customers by id: {string.Join(",", custNumbers)}");

            try
            {
                var downloaded = await Task.Run(() => Session.Service.FindCustomers(custNumbers));
                CustomerRepository.SaveCustomers(downloaded);
            }
            catch (Exception ex)
            {
                // Unlike the string overload, a download failure is only logged, so previously
                // cached records are still returned.
                Logger.Warn(LogSource, $"Error occured when FindCustomers: {ex.Message}");
            }
            var query = SQLiteDb.Conn.Table<Customer>();
            result = query.Where(item => custNumbers.Contains(item.CustomerNumber)).ToList();

            Logger.Info(LogSource, $"Found {result.Count} customers.");

            return result;
        }

        public Customer FindCustomer(string custNumber, bool onServer)
        {
            decimal id;
            // A non-numeric number returns null without any server call.
            if (!decimal.TryParse(custNumber, out id))
                return null;

            if (onServer)
                CustomerRepository.SaveCustomer(Session.Service.GetCustomer(id));
            
            // Looks up by primary key in the local cache; yields null if no such customer is
            // stored.
            return SQLiteDb.Conn.Find<Customer>(id);
        }
    }
}
