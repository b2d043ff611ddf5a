/*
 * Defines the booking record that is serialized and stored as a SQLite row identified by Id. It
 * pairs a transaction number with a sequence number to form the displayed booking number, and
 * holds truck, customer, container, waste and weight details.
 */
using Newtonsoft.Json;
using SQLite;
using System;
using System.ComponentModel.DataAnnotations;
using WeighbridgeModule.Repository;
using WeighbridgeModule.Service;

namespace WeighbridgeModule.Model {
    [Serializable]
    class Booking {
        /// <summary>
        /// Id is the table's primary key, so rows are identified by this string rather than by
        /// BookingNum.
        /// </summary>
        [PrimaryKey]
        [Unique]
        public string Id { get; set; }

        public string BookingNum {
            get {
                // The display number joins the two transaction numbers with a dot: TransNum 1234
                // and TransSeqNum 2 give "1234.2".
                return string.Format("{0}.{1}", TransNum, TransSeqNum);
            }
        }
        public int TransNum { get; set; }
        public int TransSeqNum { get; set; }
        public string TransStatus { get; set; }
        public DateTime? TransDate { get; set; }

        public string TruckNumber { get; set; }
        public decimal CustomerNumber { get; set; }
        public string CustomerName { get; set; }
        public string CustomerAddress { get; set; }

        public string ContainerType { get; set; } //ContainerTypeCode
        public string WasteType { get; set; } //Waste type code
        public string PurchaseOrderNum { get; set; }
        public string TipFee { get; set; }
        /// <summary>
        /// Weighbridge ticket no. associated with this booking
        /// </summary>
        public string TicketNum { get; set; }

        public decimal Weight { get; set; } //kg
        public string WeightUom { get; set; } //Unit of measurement    
    }
}
