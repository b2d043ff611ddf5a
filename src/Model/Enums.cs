/*
 * Enumerations for tickets, their sync state, weights, billing, services, vendors, customers and
 * log entries.
 */
using System;

namespace WeighbridgeModule.Model
{
    /// <summary>
    /// Members without explicit values count from 0 in declared order, so New is 0 and
    /// RejectedBySpotter is 6.
    /// </summary>
    public enum TicketStatus
    {
        New,
        Open,
        Completed,
        Invoiced,
        Deleted,
        AcceptedBySpotter,
        RejectedBySpotter
    }

    public enum SyncStatus
    {
        Synced,
        LocalModified,
        ErrorOccured,
        OutOfDate
    }

    public enum LogType
    {
        Info,
        Succ,
        Error
    }

    public enum TicketServiceFunction
    {
        Unknown,
        In,
        Out,
        Move,
        Internal
    }

    public enum TicketWeightSource
    {
        ScaleIndicator,
        /// <summary>
        /// Values here are explicit: ManualInput is 2, TruckTareWeight is 3, and no member has the
        /// value 1.
        /// </summary>
        ManualInput = 2,
        TruckTareWeight = 3
    }

    public enum TicketBillingType
    {
        Weight,
        Volume,
        Quantity
    }

    public enum TicketReferenceType
    {
        Booking,
        RouteSummary
    }

    public enum BillingInfoSource
    {
        Ticket,
        Customer,
        ScaleSite
    }

    /// <summary>
    /// This is a flags enum, so values combine bitwise; for example, Bulk | Residential is 5.
    /// Annonymous is 0, the empty set.
    /// </summary>
    [Flags]
    public enum ServiceType
    {
        Annonymous = 0,
        Bulk = 1,
        Commercial = 2,
        Residential = 4
    }

    public enum VendorClassification
    {
        Unknown,
        TipSite,
        SubLocation,
        Hauler,
        Depot,
        FuelStation
    }

    public enum CustomerStatus
    {
        Active,
        CreditHold,
        Legal,
        NonCustomer,
        Terminated
    }

    public enum CustomerPaymentMethod
    {
        MFT,
        Cash,
        Cheque,
        DirectDebit,
        EFT
    }
}
