/*
 * Drives one traffic light through an ITrafficLightSwitch and reports its state as a periphery
 * device. The switch is created lazily from the settings by InitLightSwitch, which every status
 * read calls, and Disconnect disposes and drops it so a later connect builds a new one.
 * ConnectAsync moves Status from Connecting to Connected or NotConnected depending on whether a
 * status read succeeds, and light commands are refused until Status is Connected. After each
 * successful command the light is read back, and that read is what updates LightStatus and raises
 * LigthStatusChanged. All three events are raised through ThreadMarshaller.InvokeOnMainThread.
 */
using System;
using System.Threading.Tasks;
using GenLib.Periphery;
using GenLib.Utils;
using WeighbridgeModule.Config.TrafficLight;
using WeighbridgeModule.Service.TrafficLight.MoxaIoLogik;

namespace WeighbridgeModule.Model.TrafficLight
{
    public class TrafficLight : IPeripheryDevice
    {
        static private readonly string LogSource = "TrafficLight";

        /// <summary>
        /// Null until InitLightSwitch succeeds, and set back to null by Disconnect.
        /// </summary>
        ITrafficLightSwitch m_lightSwitch;
        PeripheryDeviceStatus m_status = PeripheryDeviceStatus.NotConnected;

        public TrafficLight(TrafficLightSettings settings)
        {
            if (settings == null)
                throw new ArgumentNullException("settings");

            Settings = settings;
        }

        public void Dispose()
        {
            if (m_lightSwitch != null)
                m_lightSwitch.Dispose();
        }

        public string Id
        {
            get { return Settings.Id;}
        }

        public string Name
        {
            get { return Settings.Name; }
        }

        public TrafficLightSettings Settings { get; private set; }
        
        public TrafficLightStatus LightStatus { get; private set; }

        public async Task<string> TurnGreenAsync()
        {
            return await SetLightStatusAsync(TrafficLightStatus.Green);
        }

        public async Task<string> TurnRedAsync()
        {
            return await SetLightStatusAsync(TrafficLightStatus.Red);
        }

        /// <summary>
        /// Toggles between the two states; for any other LightStatus value no command is sent and
        /// null is returned.
        /// </summary>
        public async Task<String> Trigger()
        {
            if (LightStatus == TrafficLightStatus.Red)
                return await TurnGreenAsync();
            else if(LightStatus == TrafficLightStatus.Green)
                return await TurnRedAsync();
            return null;
        }

        /// <summary>
        /// A null or empty result means success, as the callers test with IsNullOrEmpty; a switch
        /// error is stored in LastError and returned without reading the light back.
        /// </summary>
        private async Task<string> SetLightStatusAsync(TrafficLightStatus status)
        {
            if (Status != PeripheryDeviceStatus.Connected)
                return "Not yet connected";

            Logger.Info(LogSource, string.Format("Setting traffic light \"{0}\" to {1}...", Name, status));

            string error = null;

            if (status == TrafficLightStatus.Red)
                error = await m_lightSwitch.TurnRedAsync();
            else if (status == TrafficLightStatus.Green)
                error = await m_lightSwitch.TurnGreenAsync();

            if (!string.IsNullOrEmpty(error))
            {
                LastError = error;
                return error;    
            }

            // get the actual status of the light to make sure (plus notify the client, if status has changed)
            return await GetCurrentStatusAsync();
        }

        /// <summary>
        /// Also serves as the connection test in ConnectAsync: an init failure or the read's
        /// ErrorMessage is returned and stored in LastError, replacing any earlier value.
        /// </summary>
        public async Task<String> GetCurrentStatusAsync()
        {
            var initError = InitLightSwitch();
            if (!string.IsNullOrEmpty(initError))
                return LastError = initError;

            Logger.Info(LogSource, "Getting current status of the lights...");

            var result = await m_lightSwitch.GetCurrentStatusAsync();

            // The event fires only on a real change, so repeated reads of the same state stay
            // silent.
            if (LightStatus != result.LightStatus)
            {
                LightStatus = result.LightStatus;
                OnLigthStatusChanged();
            }

            LastError = result.ErrorMessage;

            return result.ErrorMessage;
        }

        public string LastError { get; private set; }

        private void OnLigthStatusChanged()
        {
            Logger.Info(LogSource, string.Format("Traffic light \"{0}\" changed to {1}.", Name, LightStatus));
            ThreadMarshaller.InvokeOnMainThread(LigthStatusChanged, this, EventArgs.Empty);
        }

        public event EventHandler LigthStatusChanged;

        public PeripheryDeviceStatus Status
        {
            get
            {
                return m_status;
            }
            protected set
            {
                // Skipping an unchanged value means StatusChanged reports only transitions, each
                // carrying the old and new status.
                if (value == m_status)
                    return;

                var oldStatus = m_status;

                m_status = value;
                ThreadMarshaller.InvokeOnMainThread(StatusChanged, this, new StatusChangedEventArgs(oldStatus, m_status));
            }
        }

        private string InitLightSwitch()
        {
            // Once created, the switch is reused and the settings are not validated again until
            // Disconnect clears it.
            if (m_lightSwitch != null)
                return null;

            Logger.Info(LogSource, "Initing light switch...");

            // A failed validation leaves m_lightSwitch null, so the next call validates again.
            var error = Settings.Validate();
            if (string.IsNullOrEmpty(error) == false)
                Logger.Error(LogSource,string.Format("Failed to init light switch: {0}", error));
            else
                m_lightSwitch = new MoxaTrafficLightSwitch(Settings);

            return error;
        }

        public event EventHandler<StatusChangedEventArgs> StatusChanged;
        public event EventHandler<System.IO.ErrorEventArgs> ErrorOccurred;

        void OnErrorOccurred(string error)
        {
            Logger.Error(LogSource, string.Format("Error occurred: \"{0}\".", error));

            LastError = error;

            var args = new System.IO.ErrorEventArgs(new ApplicationException(error));
            ThreadMarshaller.InvokeOnMainThread(ErrorOccurred, this, args);
        }

        public async Task ConnectAsync()
        {
            // The returned error is not needed here: the switch is still null after a failure, so
            // GetCurrentStatusAsync runs the init again and returns the same error, which then
            // leads to NotConnected.
            InitLightSwitch();

            Logger.Info(LogSource, string.Format("Connecting to \"{0}\"...", Name));

            Status = PeripheryDeviceStatus.Connecting;

            var error = await GetCurrentStatusAsync();

            if (string.IsNullOrEmpty(error))
            {
                Status = PeripheryDeviceStatus.Connected;

                Logger.Info(LogSource, string.Format("Connected to \"{0}\".", Name));
            }
            else
            {
                Status = PeripheryDeviceStatus.NotConnected;
                OnErrorOccurred(error);
            }

            LastError = error;
        }

        public void Connect()
        {
            // Runs ConnectAsync on a pool thread and blocks until it finishes, so the wait does
            // not hold up continuations bound to the caller's context.
            Task.Run(() => ConnectAsync()).Wait();
        }

        public void Disconnect()
        {
            Logger.Info(LogSource, string.Format("Disconnecting \"{0}\"...", Name));

            // Subscribers see Disconnecting and then NotConnected, each raised only if it differs
            // from the status before it.
            Status = PeripheryDeviceStatus.Disconnecting;
            
            if (m_lightSwitch != null)
            {
                m_lightSwitch.Dispose();
                m_lightSwitch = null;
            }

            Status = PeripheryDeviceStatus.NotConnected;

            Logger.Info(LogSource, string.Format("Disconnected \"{0}\".", Name));
        }
    }
}
