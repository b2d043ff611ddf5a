/*
 * Tests how tickets and data sets move to and from a StandInServer after a TestEnvironment login.
 * It covers downloading the latest tickets, the background upload of new and changed tickets with
 * their photos, a full refresh by the download manager, and uploads when the cache fails or the
 * user logs off. Uploads run in the background after Session.Start or StartUploadModifiedTickets,
 * so tests poll with TestEnvironment.WaitUntil or wait a fixed time. Server records are edited
 * under SyncRoot and given a newer update_timestamp so the next download takes them.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using WeighbridgeModule.Model;
using WeighbridgeModule.Repository;
using WeighbridgeModule.ViewModel;
using WastedgeServer;
using Xunit;

namespace WeighbridgeModule.Tests
{
    /// <summary>
    /// J3, J4, J8, J18: tickets and data sets downloaded from and uploaded to the stand-in server.
    /// </summary>
    public class SyncTests : IDisposable
    {
        readonly StandInServer _server = new StandInServer();

        public SyncTests()
        {
            _server.Start(0);
        }

        public void Dispose()
        {
            _server.Dispose();
        }

        /// <summary>
        /// Formats now plus the given seconds as update_timestamp text, used to mark a server
        /// record as changed after the last download.
        /// </summary>
        static string Stamp(int seconds)
        {
            return DateTime.Now.AddSeconds(seconds).ToString("yyyy-MM-ddTHH:mm:ss.fff");
        }

        [Fact]
        public async Task DownloadLatestTickets_MergesServerTicketsNewestFirst()
        {
            MainViewModel main = await TestEnvironment.LoginAsync(_server);
            // A local ticket that is 30 days old and unknown to the server is expected to be gone
            // after the download.
            Ticket old = main.Session.CreateNewTicket("T999");
            old.UpdateTimeStamp = DateTime.Now.AddDays(-30);
            TicketRepository.SaveTicket(old);

            main.Filter.OpenTicketsOnly = false;
            await main.DownloadLatestTickets();

            // Downloaded tickets are listed newest first, with the customer name and truck plate
            // filled in.
            Assert.Equal(new[] { "90000003", "90000002", "90000001" }, main.Tickets.Select(e => e.TicketNumber));
            Assert.Equal("Found 3 item(s).", main.CurrentWarning.Message);
            Assert.Equal("Sunshine Coast Builders Pty Ltd", main.Tickets[0].CustomerName);
            Assert.Equal("512XKZ", main.Tickets[0].TruckPlateNumber);
            Assert.Null(main.Session.LoadTicketDetail(old.TicketNumber));

            // A server-side edit with a later timestamp replaces the local copy on the next
            // download, and the plate number is kept.
            lock (_server.SyncRoot)
            {
                JObject record = TestEnvironment.ServerTicket(_server, "90000003");
                record["comment"] = "Changed at the office";
                record["update_timestamp"] = Stamp(1);
            }
            await main.DownloadLatestTickets();
            Assert.Equal("Changed at the office", main.Tickets[0].Comment);
            Assert.Equal("512XKZ", main.Tickets[0].TruckPlateNumber);
            main.LogOff();
        }

        [Fact]
        public async Task Upload_NewChangedTicketsAndPhotos_AndValidationFailReopens()
        {
            MainViewModel main = await TestEnvironment.LoginAsync(_server);
            Session session = main.Session;
            // Gross is 21000 kg and tare 11250 kg; the server record holds the gross as 21 tonnes.
            Ticket ticket = TestEnvironment.NewTicket(session, "T101", TicketServiceFunction.In, 21000, 11250);
            session.AddPhotoToTicket(ticket, new GenLib.Camera.Photo { Image = new Bitmap(20, 20), Description = "Load" });
            session.AddTicket(ticket);

            // Start begins the background upload. Waiting for the photo to reach Synced gives the
            // upload time to finish before the ticket is checked.
            session.Start();
            TestEnvironment.WaitUntil(() => session.LoadTicketDetail(ticket.TicketNumber).Photos.Single().Sync.Status == SyncStatus.Synced);
            Ticket uploaded = session.LoadTicketDetail(ticket.TicketNumber);
            JObject record = TestEnvironment.ServerTicket(_server, ticket.TicketNumber);
            // IdFromServer joins the server's $id and the ticket number with a |.
            Assert.Equal((string)record["$id"] + "|" + ticket.TicketNumber, uploaded.IdFromServer);
            Assert.Equal("GW", (string)record["waste_type"]);
            Assert.Equal(21D, (double)record["gross_weight_1"]);
            Assert.Equal("TN", (string)record["billing_unit"]);
            Assert.Equal(uploaded.Photos.Single().FileName, (string)record["images"][0]["DocName"]);
            Assert.Contains(uploaded.Logs, e => e.Message == "Uploaded successfully.");
            Assert.Equal(SyncStatus.Synced, uploaded.Sync.Status);

            uploaded.Comment = "Tarp checked";
            // Completing the uploaded ticket makes it a changed ticket to upload again. The second
            // ticket's waste type XYZ is expected to be refused by the server.
            session.CompleteOpenTicket(uploaded);
            Ticket invalid = TestEnvironment.NewTicket(session, "T102", TicketServiceFunction.In, 30000, 15800);
            invalid.WasteType = "XYZ";
            session.AddTicketAndComplete(invalid);
            session.StartUploadModifiedTickets();

            // The wait ends only when both uploads are done: the invalid ticket is in error and
            // the first ticket is completed on the server (status C).
            TestEnvironment.WaitUntil(() => session.LoadTicketDetail(invalid.TicketNumber).Sync.Status == SyncStatus.ErrorOccured
                && (string)TestEnvironment.ServerTicket(_server, ticket.TicketNumber)["ticket_status"] == "C");
            Assert.Equal("Tarp checked", (string)TestEnvironment.ServerTicket(_server, ticket.TicketNumber)["comment"]);
            Ticket reopened = session.LoadTicketDetail(invalid.TicketNumber);
            // The refused ticket is re-opened locally with the validation error and a log entry,
            // and it is never created on the server.
            Assert.Equal(TicketStatus.Open, reopened.Status);
            Assert.StartsWith("Validation fail", reopened.Sync.LastError);
            Assert.StartsWith("Re-opened due to critical error", reopened.Logs.Last().Message);
            Assert.Null(TestEnvironment.ServerTicket(_server, invalid.TicketNumber));

            // A local search afterwards raises a Critical warning.
            await main.SearchLocalTickets();
            Assert.Equal(WarningMessageType.Critical, main.CurrentWarning.MessageType);
            main.LogOff();
        }

        [Fact]
        public async Task Upload_PhotoThroughCloudFileStore_ReachesServer()
        {
            MainViewModel main = await TestEnvironment.LoginAsync(_server);
            // This setting sends the photo through the cloud file store. The photo is expected to
            // come back with a server ID and to carry its description as the image comment.
            Program.Settings.UploadImageToAzure = true;
            Ticket ticket = TestEnvironment.NewTicket(main.Session, "T101", TicketServiceFunction.In, 21000, 11250);
            main.Session.AddPhotoToTicket(ticket, new GenLib.Camera.Photo { Image = new Bitmap(20, 20), Description = "Rear" });
            main.Session.AddTicket(ticket);

            main.Session.Start();
            TestEnvironment.WaitUntil(() => main.Session.LoadTicketDetail(ticket.TicketNumber).Photos.Single().Sync.Status == SyncStatus.Synced);

            Assert.False(string.IsNullOrEmpty(main.Session.LoadTicketDetail(ticket.TicketNumber).Photos.Single().IdFromServer));
            Assert.Equal("Rear", (string)TestEnvironment.ServerTicket(_server, ticket.TicketNumber)["images"][0]["Comment"]);
            main.LogOff();
        }

        [Fact]
        public async Task DownloadManager_FillsCustomersTrucksReferenceDataAndInventory()
        {
            MainViewModel main = await TestEnvironment.LoginAsync(_server);
            Session session = main.Session;

            await session.DownloadManager.StartAll();

            // StartAll fills the local tables with three customers, four trucks, the reference
            // lists, three inventory rows and customer prices. For customer 10001 on CON, for
            // example, rate 2 is 160.
            Assert.Equal(new[] { 10001M, 10003M, 10004M }, SQLiteDb.Conn.Table<Customer>().ToList().Select(e => e.CustomerNumber).OrderBy(e => e));
            Assert.Equal(4, session.Trucks.FindTrucksInLocalDatabase(null).Count);
            Assert.Contains(session.WasteTypes, e => e.Code == "GW");
            Assert.Contains(session.HaulerNumbers, e => e.Name == "Coastal Haulage Pty Ltd");
            Assert.Contains(session.ContainerTypes, e => e.Code == "SKIP");
            Assert.Equal(3, SessionRepository.GetWasteInventory().Count);
            var ticket = new Ticket { CustomerNumber = 10001, WasteType = "CON", ServiceFunction = TicketServiceFunction.In, ScaleSiteNumber = 1 };
            Assert.Equal(160M, (await session.GetCustomerMaterialPriceAsync(ticket, false)).BillingRate2);

            lock (_server.SyncRoot)
            {
                // Renaming customer 10003 with a later timestamp checks that a second StartAll
                // picks up the change.
                var customer = _server.Records("customer/customer").Cast<JObject>().Single(e => (int)e["cust_number"] == 10003);
                customer["name"] = "Jim's Skip Bins & Recycling";
                customer["update_timestamp"] = Stamp(2);
            }
            await session.DownloadManager.StartAll();
            Assert.Equal("Jim's Skip Bins & Recycling", session.Customers.FindCustomer("10003", false).Name);
            main.LogOff();
        }

        [Fact]
        public async Task Upload_CacheReadFails_RetriedLater()
        {
            MainViewModel main = await TestEnvironment.LoginAsync(_server);
            Ticket ticket = TestEnvironment.NewTicket(main.Session, "T101", TicketServiceFunction.In, 21000, 11250);
            main.Session.AddTicket(ticket);

            // Renaming the Photo table makes the upload's read of ticket photos from the cache
            // fail.
            SQLiteDb.Conn.Execute("ALTER TABLE Photo RENAME TO PhotoAway");
            main.Session.Start();
            await Task.Delay(2500);
            // The flag is read before the table is renamed back, so it shows whether the failed
            // pass cleared UploadInProgress. The table is restored before the assert so the
            // database stays usable even if the assert fails.
            bool stuck = main.Session.UploadInProgress;
            SQLiteDb.Conn.Execute("ALTER TABLE PhotoAway RENAME TO Photo");
            Assert.False(stuck);

            // Once the table is back, a later upload pass sends the ticket.
            TestEnvironment.WaitUntil(() => TestEnvironment.ServerTicket(_server, ticket.TicketNumber) != null);
            main.LogOff();
        }

        [Fact]
        public async Task LogOff_StopsTheSessionsUploads()
        {
            MainViewModel main = await TestEnvironment.LoginAsync(_server);
            Ticket ticket = TestEnvironment.NewTicket(main.Session, "T101", TicketServiceFunction.In, 21000, 11250);
            main.Session.AddTicket(ticket);

            main.Session.Start();
            // LogOff comes straight after Start, and 2.5 seconds later the ticket is still not on
            // the server and stays LocalModified.
            main.LogOff();
            await Task.Delay(2500);

            Assert.Null(TestEnvironment.ServerTicket(_server, ticket.TicketNumber));
            Assert.Equal(SyncStatus.LocalModified, main.Session.LoadTicketDetail(ticket.TicketNumber).Sync.Status);
        }
    }
}
