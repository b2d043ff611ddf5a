/*
 * Checks that WasteInventoryManager.UpdateWasteInventory moves stock only for completed tickets,
 * counts each ticket once, and changes only the inventory row of the tickets' sub-location. Save
 * stores a ticket at sub-location 100.001 with a time stamp one second in the past and advances
 * the ticket counter. Stock reads one row back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WeighbridgeModule.Model;
using WeighbridgeModule.Repository;
using Xunit;

namespace WeighbridgeModule.Tests
{
    /// <summary>
    /// J14: the tip site's waste inventory follows the completed tickets.
    /// </summary>
    public class WasteInventoryTests
    {
        [Fact]
        public void UpdateWasteInventory_InRaisesOutLowersStockOncePerTicket()
        {
            TestEnvironment.Reset();
            SessionRepository.ResetTicketNumber(1234);
            var session = TestEnvironment.NewSession();
            SessionRepository.SaveWasteInventory(new List<WasteInventory>
            {
                new WasteInventory { Id = "1", SiteId = "100", WasteTypeCode = "GW", SubLocationVendorId = "100.001", Capacity = 100, Stock = 50, Uom = "TN" },
                new WasteInventory { Id = "2", SiteId = "200", WasteTypeCode = "GW", SubLocationVendorId = "200.001", Capacity = 100, Stock = 50, Uom = "TN" },
            });

            // The completed In ticket (12000 − 10000) adds 2 t, the completed Out ticket (10500 −
            // 10000) removes 0.5 t, and the open ticket is ignored. That gives 50 + 2 − 0.5 = 51.5
            // on row 1, while row 2 at site 200 stays at 50.
            Ticket completed = Save(session, TicketServiceFunction.In, TicketStatus.Completed, 12000, 10000);
            Save(session, TicketServiceFunction.Out, TicketStatus.Completed, 10500, 10000);
            Save(session, TicketServiceFunction.In, TicketStatus.Open, 15000, 10000);

            session.WasteInventoryManager.UpdateWasteInventory();
            Assert.Equal(51.5M, Stock("1"));
            Assert.Equal(50M, Stock("2"));

            // A second run right after the first changes nothing.
            session.WasteInventoryManager.UpdateWasteInventory();
            Assert.Equal(51.5M, Stock("1"));

            // invoiced later: the same ticket is not counted again
            completed.Status = TicketStatus.Invoiced;
            // A newer time stamp and the Invoiced status still do not make the ticket count again.
            completed.UpdateTimeStamp = DateTime.Now;
            TicketRepository.SaveTicket(completed);
            session.WasteInventoryManager.UpdateWasteInventory();
            Assert.Equal(51.5M, Stock("1"));
        }

        static Ticket Save(Session session, TicketServiceFunction function, TicketStatus status, float gross, float tare)
        {
            // For In the gross weight is recorded as WeightIn, and for Out as WeightOut, so both
            // directions get a positive net from the same gross and tare.
            Ticket ticket = TestEnvironment.NewTicket(session, "TRK1", function, function == TicketServiceFunction.In ? gross : tare, function == TicketServiceFunction.In ? tare : gross);
            ticket.SubLocationId = "100.001";
            ticket.Status = status;
            ticket.UpdateTimeStamp = DateTime.Now.AddSeconds(-1);
            TicketRepository.SaveTicket(ticket);
            SessionRepository.GenerateNextTicketNumber();
            return ticket;
        }

        static decimal Stock(string id)
        {
            return SessionRepository.GetWasteInventory().Single(e => e.Id == id).Stock;
        }
    }
}
