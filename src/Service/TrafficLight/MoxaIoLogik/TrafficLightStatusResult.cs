using WeighbridgeModule.Model.TrafficLight;

namespace WeighbridgeModule.Service.TrafficLight.MoxaIoLogik
{
    public class TrafficLightStatusResult
    {
        public TrafficLightStatusResult()
        {
        }

        public TrafficLightStatusResult(TrafficLightStatus lightStatus, string errorMessage)
        {
            LightStatus = lightStatus;
            ErrorMessage = errorMessage;
        }

        /// <summary>
        /// The status read from the module (Unknown if it could not be read).
        /// </summary>
        public TrafficLightStatus LightStatus { get; set; }

        /// <summary>
        /// Error text, null on success.
        /// </summary>
        public string ErrorMessage { get; set; }
    }
}
