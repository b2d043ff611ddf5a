using System;

namespace WeighbridgeModule.Config
{
    /// <summary>
    /// The program's own settings (Program.Settings).
    /// </summary>
    [Serializable]
    public class AppSettings
    {
        /// <summary>
        /// Tickets updated within this many days are downloaded and kept in the local cache.
        /// </summary>
        public int DisplayTicketsUpdatedInDays { get; set; } = 7;

        /// <summary>
        /// Photos go to the cloud file store when true, else to the Wastedge server.
        /// </summary>
        public bool UploadImageToAzure { get; set; }
    }
}
