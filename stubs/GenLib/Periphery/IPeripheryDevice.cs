// Stand-in for the maker's GenLib library (GenLib.Periphery): written from its callers in src/.
using System;
using System.IO;
using System.Threading.Tasks;

namespace GenLib.Periphery
{
    /// <summary>A device attached to the weighbridge PC (e.g. a traffic light).</summary>
    public interface IPeripheryDevice : IDisposable
    {
        string Id { get; }

        string Name { get; }

        PeripheryDeviceStatus Status { get; }

        string LastError { get; }

        event EventHandler<StatusChangedEventArgs> StatusChanged;

        event EventHandler<ErrorEventArgs> ErrorOccurred;

        Task ConnectAsync();

        void Connect();

        void Disconnect();
    }
}
