/*
 * Four kinds of warning message; Normal, the first, is the enum's default value.
 */
namespace WeighbridgeModule.ViewModel
{
	public enum WarningMessageType
	{
		Normal,
		Loading,
		Warning,
		Critical
	}
}
