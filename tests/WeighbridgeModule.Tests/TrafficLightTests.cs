/*
 * Runs TrafficLight against an in-process IoLogik ModbusServer whose coils drive the lamps, with
 * red on channel 3 and green on channel 6 shared by the settings and the checks. The first test
 * goes through connect, green, trigger, disconnect and reconnect, reading the module's coils after
 * each switch. The other two tests check that an unreachable module or invalid settings leave the
 * light NotConnected with LastError set.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using GenLib.Periphery;
using WeighbridgeModule.Config.TrafficLight;
using WeighbridgeModule.Model.TrafficLight;
using Xunit;
using IoLogikModule = IoLogik.ModbusServer;
using TrafficLightDevice = WeighbridgeModule.Model.TrafficLight.TrafficLight;

namespace WeighbridgeModule.Tests
{
    /// <summary>
    /// J15: the gate's traffic light switched through the Moxa ioLogik module (its stand-in, in-process).
    /// </summary>
    public class TrafficLightTests
    {
        const int RedChannel = 3;
        const int GreenChannel = 6;

        static TrafficLightSettings Settings(int port)
        {
            return new TrafficLightSettings
            {
                Id = "Gate1",
                Name = "Gate 1",
                Host = "127.0.0.1",
                Port = port,
                RedLightChannel = RedChannel,
                GreenLightChannel = GreenChannel
            };
        }

        [Fact]
        public async Task ConnectAsync_TurnGreen_Trigger_SwitchesTheModuleCoils()
        {
            using (var module = new IoLogikModule())
            {
                // Port 0 lets the system pick a free port. Start returns the port in use, which
                // the settings then target.
                int port = module.Start(0);
                // With the red coil set before connecting, the Red LightStatus shows that
                // ConnectAsync reads the existing state from the module.
                module.Coils[RedChannel] = true;   // the module shows red already

                using (var light = new TrafficLightDevice(Settings(port)))
                {
                    await light.ConnectAsync();
                    Assert.Equal(PeripheryDeviceStatus.Connected, light.Status);
                    Assert.Null(light.LastError);
                    Assert.Equal(TrafficLightStatus.Red, light.LightStatus);

                    // TurnGreenAsync returns null on success, and each switch sets one coil and
                    // clears the other.
                    Assert.Null(await light.TurnGreenAsync());
                    Assert.Equal(TrafficLightStatus.Green, light.LightStatus);
                    Assert.True(module.Coils[GreenChannel]);
                    Assert.False(module.Coils[RedChannel]);

                    // From green, Trigger also returns null and brings the light back to red.
                    Assert.Null(await light.Trigger());
                    Assert.Equal(TrafficLightStatus.Red, light.LightStatus);
                    Assert.True(module.Coils[RedChannel]);
                    Assert.False(module.Coils[GreenChannel]);

                    light.Disconnect();
                    Assert.Equal(PeripheryDeviceStatus.NotConnected, light.Status);

                    // The synchronous Connect also reconnects after Disconnect.
                    light.Connect();
                    Assert.Equal(PeripheryDeviceStatus.Connected, light.Status);
                }
            }
        }

        [Fact]
        public async Task ConnectAsync_UnreachableModule_ReportsError()
        {
            // a free port with nothing listening on it
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            using (var light = new TrafficLightDevice(Settings(port)))
            {
                string raisedError = null;
                light.ErrorOccurred += (sender, e) => raisedError = e.GetException().Message;

                await light.ConnectAsync();

                Assert.Equal(PeripheryDeviceStatus.NotConnected, light.Status);
                Assert.NotNull(light.LastError);
                // The error names host and port, and the ErrorOccurred handler receives the same
                // text that LastError holds.
                Assert.Contains("127.0.0.1:" + port, light.LastError);
                Assert.Equal(light.LastError, raisedError);
            }
        }

        [Fact]
        public async Task ConnectAsync_InvalidSettings_ReportsError()
        {
            var settings = Settings(TrafficLightSettings.DefaultPort);
            settings.Host = "";
            using (var light = new TrafficLightDevice(settings))
            {
                await light.ConnectAsync();

                Assert.Equal(PeripheryDeviceStatus.NotConnected, light.Status);
                // With the host cleared, LastError is exactly the text Validate returns, so
                // invalid settings are reported by their validation message.
                Assert.Equal(settings.Validate(), light.LastError);
            }
        }
    }
}
