// Stand-in for the maker's GenLib library (GenLib.Periphery): written from its callers in src/.
using System;

namespace GenLib.Periphery
{
    public class StatusChangedEventArgs : EventArgs
    {
        public StatusChangedEventArgs(PeripheryDeviceStatus oldStatus, PeripheryDeviceStatus newStatus)
        {
            OldStatus = oldStatus;
            NewStatus = newStatus;
        }

        public PeripheryDeviceStatus OldStatus { get; private set; }

        public PeripheryDeviceStatus NewStatus { get; private set; }
    }
}
