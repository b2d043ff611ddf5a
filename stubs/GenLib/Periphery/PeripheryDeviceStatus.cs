// Stand-in for the maker's GenLib library (GenLib.Periphery): written from its callers in src/.
namespace GenLib.Periphery
{
    public enum PeripheryDeviceStatus
    {
        NotConnected,
        Connecting,
        Connected,
        Disconnecting
    }
}
