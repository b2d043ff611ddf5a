/*
 * Checks MainViewModel.SearchLocalTickets against four tickets saved straight to the repository,
 * with creation times one hour apart so the expected order is newest first. Search sets the
 * filter's truck, exact-match and open-only fields, runs the search and reduces the result to
 * "truck/status" strings for easy comparison.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using WeighbridgeModule.Model;
using WeighbridgeModule.Repository;
using WeighbridgeModule.ViewModel;
using Xunit;

namespace WeighbridgeModule.Tests
{
    /// <summary>
    /// J3: the local ticket list searched by truck and status, newest first.
    /// </summary>
    public class TicketSearchTests : IDisposable
    {
        readonly MainViewModel _main;

        public TicketSearchTests()
        {
            TestEnvironment.Reset();
            SessionRepository.ResetTicketNumber(1234);
            var session = TestEnvironment.NewSession();
            _main = new MainViewModel(session);
            Save(session, "TRK1", "ABC123", TicketStatus.Open, -3);
            Save(session, "TRK12", "XYZ789", TicketStatus.Completed, -2);
            Save(session, "TRK12", "XYZ789", TicketStatus.Open, -1);
            // The last ticket is moved to scale site 2 and saved again, so no search from the
            // site-1 session returns it, which is why the full list has three items.
            Ticket other = Save(session, "DEF1", "QQQ", TicketStatus.Completed, 0);
            other.ScaleSiteNumber = 2;
            TicketRepository.SaveTicket(other);
        }

        public void Dispose()
        {
            _main.LogOff();
        }

        static Ticket Save(Session session, string truck, string plate, TicketStatus status, int hours)
        {
            Ticket ticket = session.CreateNewTicket(truck);
            ticket.TruckPlateNumber = plate;
            ticket.Status = status;
            ticket.GenerationTime = DateTime.Now.AddHours(hours);
            TicketRepository.SaveTicket(ticket);
            // Advances the counter so the next CreateNewTicket gets a different number.
            SessionRepository.GenerateNextTicketNumber();
            return ticket;
        }

        async Task<string[]> Search(string truck, bool exact, bool openOnly)
        {
            _main.Filter.TruckNumber = truck;
            _main.Filter.ExactMatch = exact;
            _main.Filter.OpenTicketsOnly = openOnly;
            await _main.SearchLocalTickets();
            return _main.Tickets.Select(e => e.TruckNumber + "/" + e.Status).ToArray();
        }

        [Fact]
        public async Task SearchLocalTickets_ByTruckContainsExactAndOpenOnly()
        {
            // With no truck filter, all three site-1 tickets come back by GenerationTime: -1 h,
            // then -2 h, then -3 h.
            Assert.Equal(new[] { "TRK12/Open", "TRK12/Completed", "TRK1/Open" }, await Search(null, false, false));
            Assert.Equal("Found 3 item(s).", _main.CurrentWarning.Message);

            Assert.Equal(new[] { "TRK12/Open", "TRK12/Completed", "TRK1/Open" }, await Search("TRK1", false, false));
            // Exact "trk1" drops TRK12 and ignores case, and "xyz789" matches by plate number, so
            // both TRK12 tickets come back.
            Assert.Equal(new[] { "TRK1/Open" }, await Search("trk1", true, false));
            Assert.Equal(new[] { "TRK12/Open", "TRK12/Completed" }, await Search("xyz789", true, false));
            Assert.Equal(new[] { "TRK12/Open" }, await Search("789", false, true));
            // The message names the truck filter only when one is set, unlike the unfiltered
            // "Found 3 item(s)."
            Assert.Equal("Found 1 item(s) for truck \"789\".", _main.CurrentWarning.Message);
        }
    }
}
