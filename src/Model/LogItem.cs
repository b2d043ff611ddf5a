/*
 * Holds one log entry as a SQLite row with a store-assigned, auto-incremented key. A new instance
 * starts as an Info entry stamped with the current UTC time.
 */
using System;

using SQLite;

namespace WeighbridgeModule.Model
{
    [Serializable]
    public class LogItem
    {
        #region Fields
        private string m_message;
        #endregion Fields

        #region Constructors
        public LogItem()
        {
            // These defaults apply at construction and can be replaced through the public setters.
            LogType = LogType.Info;
            GenerationTimeUTC = DateTime.UtcNow;
        }
        #endregion Constructors

        #region Properties
        [PrimaryKey, AutoIncrement]
        public int? Id { get; set; }

        public string TicketNumber { get; set; }

        public DateTime GenerationTimeUTC { get; set; }

        public LogType LogType { get; set; }

        public string Message
        {
            get { return m_message; }
            set { m_message = value; }
        }
        #endregion Properties
    }
}
