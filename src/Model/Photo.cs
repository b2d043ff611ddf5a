using SQLite;
using System;

namespace WeighbridgeModule.Model
{
    [Serializable]
    class Photo
    {
        private string m_fileName; // offline file name -> must be unique

        /// <summary>
        /// New instances default to their construction time in UTC, and rows loaded from the table
        /// overwrite it.
        /// </summary>
        private DateTime m_generationTimeUTC = DateTime.UtcNow;

        public Photo()
        {
            // Sync is marked Ignore and is not stored in this table. SyncInfoId is the stored
            // link.
            this.Sync = new SyncInfo();
        }

        /// <summary>
        /// Null until the row is inserted, when the table assigns the next value.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int? Id { get; set; }

        public string IdFromServer { get; set; }

        public string TicketNumber { get; set; }

        public bool Deleted { get; set; }

        [Ignore]
        public SyncInfo Sync { get; set; }

        public int SyncInfoId { get; set; }

        public SyncStatus SyncStatus { get; set; }

        /// <summary>
        /// UTC time when the photo was captured
        /// </summary>
        public DateTime GenerationTimeUTC { get { return m_generationTimeUTC; } set { m_generationTimeUTC = value; } }

        /// <summary>
        /// Offline file name -> must be unique
        /// </summary>
        [Unique]
        public string FileName
        {
            get { return m_fileName; }
            set { m_fileName = value; }
        }

        /// <summary>
        /// Photo upload from app or photo existing on server with original upload file name
        /// </summary>
        public string Description { get; set; }

        public string DownloadLink { get; set; }

        // indicate whether this file is downloading
        [Ignore]
        public bool IsDownloading { get; set; }
    }
}
