/*
 * Plain data holder for a status message's text, detail and severity type.
 */
namespace WeighbridgeModule.ViewModel
{
	public class WarningMessage
	{
		public string Message { get; set; }
		public string Detail { get; set; }
		public WarningMessageType MessageType { get; set; }
	}
}
