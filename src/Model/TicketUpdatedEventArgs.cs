/*
 * Event data carrying the ticket that was updated, set once at construction.
 */
using System;

namespace WeighbridgeModule.Model
{
    internal class TicketUpdatedEventArgs : EventArgs
    {
        public TicketUpdatedEventArgs(Ticket ticket)
        {
            Ticket = ticket;
        }

        public Ticket Ticket { get; private set; }
    }
}
