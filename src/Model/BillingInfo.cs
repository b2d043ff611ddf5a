/*
 * Holds a billing rate record stored through SQLite, keyed by a composite Id built from its lookup
 * fields, with a billing unit, up to three quantity tiers with rates, and a tax rate. Static
 * helpers classify unit codes, check tier ordering and round money amounts. The instance
 * properties BillingUnitType and HasValidTieredPricing pass this record's values to those helpers.
 */
using SQLite;
using System;
using System.Linq;
using System.Runtime.Serialization.Json;
using GenLib.Utils;
using WeighbridgeModule.Repository;
using Newtonsoft.Json;

namespace WeighbridgeModule.Model
{
    public class BillingInfo
    {
        private string _id;

        /// <summary>
        /// With no arguments, Source defaults to Ticket.
        /// </summary>
        public BillingInfo() : this(BillingInfoSource.Ticket) { }

        public BillingInfo(BillingInfoSource source) { Source = source; }

        [PrimaryKey, Unique]
        public string Id
        {
            get
            {
                // The key is built only on a read that finds none set, and it is then cached, so
                // fields changed afterwards do not alter it. Source is written as its number, and
                // a null EffectiveDate becomes an empty segment.
                if (string.IsNullOrEmpty(_id))
                {
                    _id = string.Join("|", (int)this.Source, this.ScaleSiteNumber, this.WasteType,
                        this.ServiceFunction, this.CustomerNumber, this.HaulerNumber,
                        this.EffectiveDate);
                }
                return _id;
            }
            set { _id = value; }
        }

        public BillingInfoSource Source { get; set; }

        public decimal CustomerNumber { get; set; }

        public int ScaleSiteNumber { get; set; }

        public string WasteType { get; set; }

        public TicketServiceFunction ServiceFunction { get; set; }

        public DateTime? EffectiveDate { get; set; }

        public decimal HaulerNumber { get; set; }

        public bool NotAvailable { get; set; }

        public string BillingUnit { get; set; }
        public TicketBillingType BillingUnitType { get { return GetBillingUnitType(BillingUnit); } }
        /// <summary>
        /// Codes compare case-insensitively: EA or LD give Quantity, M3 or LT give Volume, and any
        /// other code, such as KG, gives Weight. The unit must not be null, since Equals is called
        /// on it.
        /// </summary>
        public static TicketBillingType GetBillingUnitType(string unit)
        {
            if (unit.Equals("EA", StringComparison.OrdinalIgnoreCase) ||
                unit.Equals("LD", StringComparison.OrdinalIgnoreCase))
                return TicketBillingType.Quantity;
            if (unit.Equals("M3", StringComparison.OrdinalIgnoreCase) ||
                unit.Equals("LT", StringComparison.OrdinalIgnoreCase))
                return TicketBillingType.Volume;
            return TicketBillingType.Weight;
        }

        public bool AllowManualOverride { get; set; }

        public decimal MinWeight { get; set; }

        public decimal BillingRate1 { get; set; }

        public decimal MinQty { get; set; }
        public decimal MaxQty1 { get; set; }
        public decimal BillingRate2 { get; set; }
        public decimal MaxQty2 { get; set; }
        public decimal BillingRate3 { get; set; }
        public decimal MaxQty3 { get; set; }

        public decimal TaxRate { get; set; }
        public bool HasValidTieredPricing { get { return IsValidTieredPricing(MinQty, new decimal[] { MaxQty1, MaxQty2, MaxQty3 }); } }
        /// <summary>
        /// Checks adjacent pairs: a tier fails if it is negative or larger than the next one,
        /// unless the next one is zero, which lets zero stand for an unused tier. For {100, 50, 0}
        /// the first pair fails, while {100, 0, 0} passes. The last tier is only compared and is
        /// never checked for sign.
        /// </summary>
        public static bool IsValidTieredPricing(decimal min, decimal[] tiers)
        {
            for (int tier = 0; tier < tiers.Length - 1; tier ++)
                if (tiers[tier] < 0 || (tiers[tier] > tiers[tier + 1] && tiers[tier + 1] != 0))
                    return false;
            return true;
        }

        /// <summary>
        /// decimal.Round uses banker's rounding by default, so 0.005 becomes 0.00 and counts as
        /// zero, while 0.015 becomes 0.02 and does not.
        /// </summary>
        public static bool IsZeroCent(decimal amount)
        {
            return RoundMoney(amount, 2) == decimal.Zero;
        }

        public static decimal RoundMoney(decimal amount, int dec = 4)
        {
            return decimal.Round(amount, dec);
        }
    }
}
