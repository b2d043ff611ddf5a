/*
 * Carries a ticket's charge total before tax and a record of which pricing tier was used.
 */
using GenLib.Utils;
using Newtonsoft.Json;
using System.Runtime.Serialization.Json;
using System.Security.Policy;
using WeighbridgeModule.Repository;

namespace WeighbridgeModule.Model
{
    public class TicketChargeInfo
    {
        public decimal TotalChargeExcTax { get; set; }

        // Tiered pricing info
        public int MaxTieredPriceApplied { get; set; }
        public string TieredPriceDetail { get; set; }
    }
}
