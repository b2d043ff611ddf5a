/*
 * Holds search criteria (site, truck number, creation and update times, and a list of included
 * statuses) and formats them for display. OpenTicketsOnly both reads and rewrites that status list
 * as a shortcut.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WeighbridgeModule.Model
{
    [Serializable]
    public class TicketSearchFilter
    {
        #region Properties
        public TicketSearchFilter()
        {
            IncludingStatus = new List<TicketStatus>();
        }

        /// <summary>
        /// Returns every criterion to its unset value. The status list is cleared in place, so the
        /// same list instance is kept.
        /// </summary>
        public void Reset()
        {
            ScaleSiteNumber = 0;
            TruckNumber = null;
            ExactMatch = false;
            CreationTime = DateTime.MinValue;
            LastUpdatedTime = DateTime.MinValue;
            IncludingStatus.Clear();
        }
        
        public int ScaleSiteNumber { get; set; }
        
        public string TruckNumber { get; set; }

        public bool ExactMatch { get; set; }

        public DateTime CreationTime { get; set; }

        public DateTime LastUpdatedTime { get; set; }
        
        public IList<TicketStatus> IncludingStatus { get; private set; }

        public bool OpenTicketsOnly
        {
            // True when none of the three closing statuses is listed, so an empty list also counts
            // as open-only.
            get { return !IncludingStatus.Contains(TicketStatus.Completed) &&
                         !IncludingStatus.Contains(TicketStatus.Deleted)   && 
                         !IncludingStatus.Contains(TicketStatus.Invoiced); }
            // Setting replaces the whole list and discards any custom selection. True leaves four
            // open statuses, and false adds the three closing ones for seven.
            set { IncludingStatus.Clear();
                  IncludingStatus.Add(TicketStatus.Open);
                  IncludingStatus.Add(TicketStatus.New);
                  IncludingStatus.Add(TicketStatus.AcceptedBySpotter);
                  IncludingStatus.Add(TicketStatus.RejectedBySpotter);
                  if (!value)
                  {
                      IncludingStatus.Add(TicketStatus.Completed);
                      IncludingStatus.Add(TicketStatus.Deleted);
                      IncludingStatus.Add(TicketStatus.Invoiced);
                  }
            }
        }
        #endregion Properties

        public override string ToString()
        {
            // Only LastUpdatedTime uses the sortable format, and statuses are joined with slashes.
            return string.Format("Site:{0}, Truck:{1}, Create:{2}, Update:{3}, Status:{4}",
                    ScaleSiteNumber, TruckNumber, CreationTime, LastUpdatedTime.ToString("s"),
                    String.Join("/", IncludingStatus.ToArray()));
        }
    }
}
