using System;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization.Formatters.Binary;
using Newtonsoft.Json;
using WeighbridgeModule.Repository;
using GenLib.Utils;
using SQLite;

namespace WeighbridgeModule.Model
{
    [Serializable]
    class VendorDisposalRate
    {
        [PrimaryKey]
        [Unique]
        public string Id { get; set; }

        public decimal VendorNumber { get; set; }

        // Type of Waste - I.e. Disposal Type
        public string WasteType { get; set; }

        // Unit of Measure
        public string Uom { get; set; }

        // Rate Applied for this Vendor
        public decimal Rate { get; set; }

        // Amount Apllied on Disposal Material at this rate
        public decimal RateCharge { get; set; }

        // Decription for this Vendors Rate
        public string Description { get; set; }

        // Rate 2
        public decimal Rate2 { get; set; }

        // Amount to be charged for Rate 2
        public decimal RateCharge2 { get; set; }

        // Rate 2 Description
        public string Description2 { get; set; }

        // Rate 3
        public decimal Rate3 { get; set; }

        // Amount to be charged for Rate 3
        public decimal RateCharge3 { get; set; }

        // Rate 3 Description
        public string Description3 { get; set; }
    }
}
