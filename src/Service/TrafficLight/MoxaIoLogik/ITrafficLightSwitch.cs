using System;
using System.Threading.Tasks;

namespace WeighbridgeModule.Service.TrafficLight.MoxaIoLogik
{
    /// <summary>
    /// Switches the lamps of a traffic light. The methods return an error text, or null on success; they do not throw.
    /// </summary>
    public interface ITrafficLightSwitch : IDisposable
    {
        Task<string> TurnRedAsync();

        Task<string> TurnGreenAsync();

        Task<TrafficLightStatusResult> GetCurrentStatusAsync();
    }
}
