/*
 * Pairs a session with one ticket, both fixed at construction, and holds SelectedScaleId,
 * AnprScaleId and AnprScaleDirection as values that callers set. Init only calls the session's
 * three loaders, in order: container types, then waste types, then vendors.
 */
using WeighbridgeModule.Model;

namespace WeighbridgeModule.ViewModel
{
	class TicketViewModel
	{
		public TicketViewModel(Session session, Ticket ticket)
		{
			Session = session;
			Ticket = ticket;
		}


		#region Properties

		public Session Session { get; private set; }

		public Ticket Ticket { get; private set; }

		public string SelectedScaleId { get; set; }

		public string AnprScaleId { get; set; }

		public Config.Scale.ScaleDirection AnprScaleDirection { get; set; }

		#endregion


		/// <summary>
		/// Loads from the local cache the lists the ticket needs.
		/// </summary>
		public void Init()
		{
			Session.LoadContainerTypes();
			Session.LoadWasteTypes();
			Session.LoadVendors();
		}
	}
}
