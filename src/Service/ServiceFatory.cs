/*
 * Supplies the ticket service: each call builds a new WastedgeTicketService instance.
 */
namespace WeighbridgeModule.Service
{
	static class ServiceFatory
	{
		public static ITicketService GetTicketService()
		{
			return new WastedgeTicketService();
		}
	}
}
