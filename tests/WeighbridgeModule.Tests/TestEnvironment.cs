/*
 * Builds the shared fixture for the test classes: a data folder for this run, fresh installation
 * settings, a session made without a login, a login through LoginViewModel against a given
 * StandInServer, polling, a read of that server's booking records and a helper that fills a
 * ticket. Reset must run before each test that uses the local cache, because it replaces the
 * settings, clears the cache and deletes the ticket-number and last-user files. LoginAsync calls
 * Reset itself with the server's Url.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using WeighbridgeModule.Config;
using WeighbridgeModule.Model;
using WeighbridgeModule.Service;
using WeighbridgeModule.ViewModel;
using WastedgeServer;
using Xunit;

namespace WeighbridgeModule.Tests
{
    /// <summary>
    /// The program's settings and local cache, in a folder of this test run, emptied before each test.
    /// </summary>
    static class TestEnvironment
    {
        /// <summary>
        /// Runs once per process before the first member is used, so all test classes share one
        /// folder. The "N" Guid format gives a 32-digit hex name with no dashes.
        /// </summary>
        static TestEnvironment()
        {
            Program.AppDataPath = Path.Combine(Path.GetTempPath(), "WeighbridgeModule.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Program.AppDataPath);
        }

        public static void Reset(string serverUrl = "http://127.0.0.1:1/")
        {
            Program.Settings = new AppSettings();
            Program.InstallationSettings = new InstallationSettings
            {
                ServerUrl = serverUrl,
                Company = "DEMO",
                BranchTitles = "North",
                ScaleSiteNumber = 1,
                ScaleSiteName = "Main Gate",
                TipSiteNumber = "100"
            };
            Session.ClearCache();
            // File.Delete does not throw for a missing file, and the folder exists from the static
            // constructor, so these calls also succeed on a first run.
            File.Delete(Path.Combine(Program.AppDataPath, "TicketNum.dat"));
            File.Delete(Path.Combine(Program.AppDataPath, "LastUser.xml"));
        }

        /// <summary>
        /// A session of the seed user as a login makes it, for work on the local cache.
        /// </summary>
        public static Session NewSession()
        {
            // The user's company and scale site match what Reset installs. TicketTests relies on
            // site 1 and on the 0.1 tax rate below, so a sub-ticket charge of 20 yields 2 tax.
            var user = new User { UserName = "operator", Password = "weigh123", Company = "DEMO", ScaleSiteNumber = 1 };
            return new Session(null, new SessionToken(string.Empty, user))
            {
                InvoiceSetting = new InvoiceSetting { Id = 1, TaxCode = "GST", TaxRate = 0.1M },
                AttachmentFileFolder = SessionManager.GetAttachmentFileFolder()
            };
        }

        /// <summary>
        /// Starts the stand-in server and logs the seed user in to it through the login view model.
        /// </summary>
        public static async Task<MainViewModel> LoginAsync(StandInServer server, string password = "weigh123")
        {
            Reset(server.Url);
            var result = await new LoginViewModel().LoginAsync("operator", password);
            // The login's error message is the assert's failure text, so a failed login shows its
            // reason.
            Assert.True(result.Result.Succ, result.Result.ErrorMessage);
            return result.SessionViewModel;
        }

        public static void WaitUntil(Func<bool> condition, int seconds = 20)
        {
            // Polls every 100 ms until the condition holds or the deadline passes, then checks
            // once more so a condition met right at the deadline still passes; the default 20
            // seconds allows about 200 polls.
            var until = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < until)
            {
                System.Threading.Thread.Sleep(100);
            }
            Assert.True(condition(), "Timed out waiting.");
        }

        /// <summary>
        /// The stand-in server's record of a ticket, or null.
        /// </summary>
        public static JObject ServerTicket(StandInServer server, string ticketNumber)
        {
            // The records are read while holding server.SyncRoot. SingleOrDefault gives null for
            // no match and throws if two records share the ticket_number.
            lock (server.SyncRoot)
            {
                return server.Records("landfill/booking").Cast<JObject>().SingleOrDefault(e => (string)e["ticket_number"] == ticketNumber);
            }
        }

        public static Ticket NewTicket(Session session, string truck, TicketServiceFunction function, float weightIn, float weightOut)
        {
            Ticket ticket = session.CreateNewTicket(truck);
            ticket.ServiceFunction = function;
            ticket.WasteType = "GW";
            ticket.BillingUnit = "TN";
            // Weights are in kilograms. With In, 12000 in and 8000 out gives the 4000 kg net that
            // TicketTests checks.
            ticket.WeightIn = new GenLib.Periphery.Scale.WeightData(weightIn, GenLib.Periphery.Scale.UnitOfMessure.Kilogram);
            ticket.WeightOut = new GenLib.Periphery.Scale.WeightData(weightOut, GenLib.Periphery.Scale.UnitOfMessure.Kilogram);
            return ticket;
        }
    }
}
