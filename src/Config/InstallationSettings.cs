using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using WeighbridgeModule.Model;

namespace WeighbridgeModule.Config
{
    /// <summary>
    /// The settings of this weighbridge installation: the server, the company, and the sites it serves.
    /// </summary>
    [Serializable]
    public class InstallationSettings
    {
        public string ServerUrl { get; set; }

        public string Company { get; set; }

        /// <summary>
        /// Comma separated titles of the branches this installation serves.
        /// </summary>
        public string BranchTitles { get; set; }

        public int ScaleSiteNumber { get; set; }

        public string ScaleSiteName { get; set; }

        public string TipSiteNumber { get; set; }

        [XmlIgnore]
        public bool IsValidTipSiteNumber
        {
            get
            {
                decimal number;
                return decimal.TryParse(TipSiteNumber, out number) && number > 0;
            }
        }

        [XmlIgnore]
        public List<Branch> MyBranches { get; set; } = new List<Branch>();
    }
}
