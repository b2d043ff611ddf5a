/*
 * Tests loading reference lists, bookings, route summaries, customers and trucks, first from a
 * StandInServer and then from the local cache after the server has stopped. xUnit builds a new
 * instance for each test, so each test gets its own server, started in the constructor and
 * disposed of afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using WeighbridgeModule.Model;
using WeighbridgeModule.Repository;
using WastedgeServer;
using Xunit;

namespace WeighbridgeModule.Tests
{
    /// <summary>
    /// J11, J12: reference data, customers and trucks from the stand-in server and from the cache.
    /// </summary>
    public class ReferenceDataTests : IDisposable
    {
        readonly StandInServer _server = new StandInServer();

        public ReferenceDataTests()
        {
            _server.Start(0);
        }

        public void Dispose()
        {
            _server.Dispose();
        }

        [Fact]
        public async Task Lists_LoadedFromServerThenFromCache()
        {
            Session session = (await TestEnvironment.LoginAsync(_server)).Session;
            // These loads pass true while the server is running. A fresh session below loads
            // without it after the server stops and must find the same data in the cache.
            session.LoadContainerTypes(true);
            session.LoadWasteTypes(true);
            session.LoadVendors(true);
            // The default container type set here is expected to survive into the new session
            // built later.
            session.DefaultContainerTypeId = "SKIP";
            Assert.Single(session.LoadBookingList("T101", DateTime.Today, DateTime.Today));
            Assert.Single(session.LoadRouteSummaryList("T102", DateTime.Today, DateTime.Today));
            _server.Stop();

            // A new session built with the server stopped can only read what the first session
            // cached.
            session = TestEnvironment.NewSession();
            session.LoadContainerTypes();
            session.LoadWasteTypes();
            session.LoadVendors();

            Assert.Equal(new[] { "HKL", "SKIP", "TRL" }, session.ContainerTypes.Select(e => e.Code).OrderBy(e => e));
            // The HKL container type stays in the list but is marked as not valid.
            Assert.False(session.ContainerTypes.Single(e => e.Code == "HKL").IsValid);
            Assert.Equal("SKIP", session.DefaultContainerTypeId);
            Assert.Equal(165M, session.WasteTypes.Single(e => e.Code == "GW").BillingRate);
            // Besides the vendors, the hauler list holds an [ALL Haulers] entry.
            Assert.Equal(new[] { "[ALL Haulers]", "Bayside Bin Hire", "Coastal Haulage Pty Ltd" }, session.HaulerNumbers.Select(e => e.Name).OrderBy(e => e));
            // Sub-locations are filtered by waste type: GW and GRN share location 100, but each
            // gets its own sub-location.
            Assert.Equal(new[] { "100", "100.002" }, session.GetSubLocations("GW").Select(e => e.Id));
            Assert.Equal(new[] { "100", "100.001" }, session.GetSubLocations("GRN").Select(e => e.Id));

            Booking booking = session.LoadBookingList("T101", DateTime.Today, DateTime.Today).Single();
            Assert.Equal("70412.1", booking.BookingNum);
            Assert.Equal(10001M, booking.CustomerNumber);
            Assert.Equal(ServiceType.Commercial, session.LoadRouteSummaryList("T102", DateTime.Today, DateTime.Today).Single().ServiceType);
        }

        [Fact]
        public void LoadVendors_TipSiteFromOneThousand_KeepsItsSubLocations()
        {
            TestEnvironment.Reset();
            Program.InstallationSettings.TipSiteNumber = "1000";
            // A tip site 1000 and its sub-location 1000.001 are saved straight to the cache, with
            // no server involved.
            SessionRepository.SaveVendors(new List<Vendor>
            {
                new Vendor { Id = "1000", VendorNumber = 1000M, Classification = VendorClassification.TipSite },
                new Vendor { Id = "1000.001", VendorNumber = 1000.001M, Classification = VendorClassification.SubLocation },
            });

            Session session = TestEnvironment.NewSession();
            session.LoadVendors();

            Assert.Equal(new[] { "1000", "1000.001" }, session.SubLocations.Select(e => e.Id));
            // With no waste type given, every sub-location of the tip site is returned.
            Assert.Equal(new[] { "1000", "1000.001" }, session.GetSubLocations(null).Select(e => e.Id));
        }

        [Fact]
        public async Task CustomersAndTrucks_FoundOnServerAndTareWeightSaved()
        {
            Session session = (await TestEnvironment.LoginAsync(_server)).Session;

            // Customer names match on part of the name regardless of case, and a search with all
            // arguments null finds nothing.
            Assert.Equal("Logan City Landscaping", session.Customers.FindCustomers("", "logan", null, true).Single().Name);
            Assert.Equal("Redbank Plains Cafe", session.Customers.FindCustomer("10005", true).Name);
            Assert.Equal("Logan City Landscaping", session.Customers.FindCustomers("10002", null, " ", false).Single().Name);
            Assert.Empty(session.Customers.FindCustomers(null, null, null, true));

            Truck truck = (await session.Trucks.FindTrucks(new System.Collections.Generic.List<string> { "T104" })).Single();
            // The local truck search matches part of the plate number regardless of case.
            Assert.Equal("309BHL", session.Trucks.FindTrucksInLocalDatabase("bhl").Single().PlateNumber);
            truck.TareWeightInKg = 12650;
            truck.TareWeightDate = DateTime.Today;
            await session.Trucks.SaveTruck(truck);

            JObject record;
            lock (_server.SyncRoot)
            {
                record = _server.Records("vehicle/vehicle").Cast<JObject>().Single(e => (string)e["truck_no"] == "T104");
            }
            // Saving the truck writes the tare both to the server record's tare_wgt_1 and to the
            // local cache.
            Assert.Equal(12650M, (decimal)record["tare_wgt_1"]);
            Assert.Equal(12650M, session.Trucks.FindTruckInLocalDatabase("T104").TareWeightInKg);

            var unknown = new Truck { TruckNumber = "T999", PlateNumber = "NONE" };
            // A truck the server does not know cannot be saved and throws ApplicationException.
            await Assert.ThrowsAsync<ApplicationException>(() => session.Trucks.SaveTruck(unknown));
        }
    }
}
