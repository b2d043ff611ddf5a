/*
 * Stores a truck record for SQLite, keyed by truck number, with its tare weight and dates, maximum
 * weight and allowed container and waste types. It also defines a ticket number whose text joins a
 * unique sequence number with a local sequence number padded to four digits.
 */
using System;
using GenLib.Serialization;

namespace WeighbridgeModule.Model
{
	[Serializable]
	class Truck
	{
		[SQLite.Unique, SQLite.PrimaryKey]
        public string TruckNumber { get; set; }

        public string PlateNumber { get; set; }

        public string MdtSerialNum { get; set; }

        public string Class { get; set; }

		public string ContainerTypes { get; set; }

		public string CertifiedWasteTypes { get; set; }

        public decimal TareWeightInKg { get; set; }

        public DateTime? TareWeightExpiryDate { get; set; }

		public DateTime? TareWeightDate { get; set; }

		public decimal MaximumWeight { get; set; }

        public decimal CustomerNumber { get; set; }

        public bool Disabled { get; set; }
	}

    public class TicketNumber
    {
        public const int MaxLocalSeqNum = 9999;
        public int Id { get; set; }

        public int UniqueSeqNum { get; set; }

        public int LocalSeqNum { get; set; }

        public override string ToString()
        {
            // For UniqueSeqNum 12 and LocalSeqNum 7 this gives "120007"; the format only pads, so
            // a local number above 9999 prints more than four digits.
            return string.Format("{0}{1:0000}", UniqueSeqNum, LocalSeqNum);
        }
    }
}
