/*
 * Stores a waste type for SQLite, keyed by a string Id, linking its code and description to ticket
 * service functions, site numbers, billing rate and unit, minimum weight and effective date.
 */
using System;

namespace WeighbridgeModule.Model
{
    [Serializable]
    class WasteType
    {
        [SQLite.PrimaryKey, SQLite.Unique]
        public string Id { get; set; }

        public string Code { get; set; }

        public string Description { get; set; }

        public string SpecialInstructions { get; set; }

        public TicketServiceFunction InstructionServiceFunction { get; set; }

        public TicketServiceFunction ServiceFunction { get; set; }

        public int ScaleSiteNumber { get; set; }

        public decimal TipSiteNumber { get; set; }

        public DateTime? EffectiveDate { get; set; }

        public decimal BillingRate { get; set; }

        public string BillingUnit { get; set; }

        public decimal MinWeight { get; set; }

	    public bool AllowManualOverride { get; set; }

		/// <summary>
		/// New instances start as active unless code sets this to false.
		/// </summary>
		public bool Active { get; set; } = true;

		/// <summary>
		/// SQLite does not store this flag, so its value comes from the true default or from code
		/// that sets it.
		/// </summary>
		[SQLite.Ignore]
		public bool CertByTruck { get; set; } = true;
    }
}
