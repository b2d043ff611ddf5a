/*
 * Contract for the server calls: login, ticket creation, update and deletion, ticket photos, and
 * downloads of reference data, prices, bookings, route summaries, customers and trucks.
 */
using System;
using System.Collections.Generic;
using WeighbridgeModule.Model;

namespace WeighbridgeModule.Service
{
	/// <summary>
	/// The server that keeps the tickets and the reference data.
	/// </summary>
	interface ITicketService
	{
		/// <summary>
		/// reportProgress receives progress texts while the login runs.
		/// </summary>
		LoginResult Login( User user, Action<string> reportProgress );
		string GetNewUniqueSeqNum( out int usn );
		InvoiceSetting GetInvoiceSetting();

		List<Ticket> GetTickets( DateTime updatedAfter );
		List<Ticket> GetTickets( string[] ticketNumbers );
		void CreateTicket( Ticket ticket );
		void UpdateTicket( Ticket ticket );
		void DeleteTicket( Ticket ticket );
		void CreateTicketPhoto( Ticket ticket, Photo photo );

		List<ServiceCode> GetServiceCodes();
		List<ContainerType> GetContainerTypes();
		List<WasteType> GetWasteTypes();
		List<Vendor> GetVendors();
		List<VendorDisposalRate> GetVendorDisposalRates();
		List<BillingInfo> GetSiteMaterialPrices();
		List<BillingInfo> GetAllCustomerMaterialPrices();
		List<BillingInfo> GetCustomerMaterialPrice( Ticket ticket );
		List<Booking> GetBookingList( string truckNumber, DateTime startDate, DateTime endDate );
		List<RouteSummary> GetRouteSummaryList( string truckNumber, DateTime startDate, DateTime endDate );
		List<WasteInventory> GetWasteInventory();

		/// <summary>
		/// Paged: offset and count select the page, and hasMore tells whether another page follows.
		/// DatasetDownloadManager loops on it, using updatedAfter as the incremental cut-off.
		/// </summary>
		List<Customer> GetCustomers( DateTime updatedAfter, int offset, int count, out bool hasMore );
		List<Customer> FindCustomers( decimal custNum, string name, string addr );
		List<Customer> FindCustomers( List<decimal> custNumbers );
		Customer GetCustomer( decimal custNum );

		/// <summary>
		/// Paged like GetCustomers, but without a time cut-off, so the full truck list is returned.
		/// </summary>
		List<Truck> GetTrucks( int offset, int count, out bool hasMore );
		List<Truck> GetTrucks( IList<string> truckNums );
		void UpdateTruckTareWeight( Truck truck );
	}
}
