using System;

namespace WeighbridgeModule.Config.TrafficLight
{
    /// <summary>
    /// Settings of a gate's traffic light, switched by a Moxa ioLogik digital output module over Modbus/TCP.
    /// </summary>
    [Serializable]
    public class TrafficLightSettings
    {
        public const int DefaultPort = 502;

        public TrafficLightSettings()
        {
            Id = "TrafficLight";
            Name = "Traffic light";
            Port = DefaultPort;
            RedLightChannel = 0;
            GreenLightChannel = 1;
        }

        #region Properties

        public string Id { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Host name or IP address of the ioLogik module.
        /// </summary>
        public string Host { get; set; }

        /// <summary>
        /// Modbus/TCP port of the ioLogik module.
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// Digital output channel (coil address) of the red lamp.
        /// </summary>
        public int RedLightChannel { get; set; }

        /// <summary>
        /// Digital output channel (coil address) of the green lamp.
        /// </summary>
        public int GreenLightChannel { get; set; }

        #endregion

        /// <summary>
        /// Returns an error text if the settings are not usable, null when they are valid.
        /// </summary>
        public string Validate()
        {
            if (string.IsNullOrWhiteSpace(Host))
                return "The host of the traffic light's ioLogik module is not set.";

            if (Port < 1 || Port > 65535)
                return string.Format("Invalid port {0} of the traffic light's ioLogik module (expected 1..65535).", Port);

            if (RedLightChannel < 0 || RedLightChannel > 65535)
                return string.Format("Invalid red light channel {0}.", RedLightChannel);

            if (GreenLightChannel < 0 || GreenLightChannel > 65535)
                return string.Format("Invalid green light channel {0}.", GreenLightChannel);

            if (RedLightChannel == GreenLightChannel)
                return string.Format("The red and the green light use the same channel {0}.", RedLightChannel);

            return null;
        }
    }
}
