/*
 * Stores a vendor record, keyed by a string Id separate from VendorNumber, with a classification
 * and waste types kept as one string.
 */
using GenLib.Utils;
using Newtonsoft.Json;
using SQLite;
using System;
using System.Runtime.Serialization.Json;
using WeighbridgeModule.Repository;

namespace WeighbridgeModule.Model
{
    [Serializable]
    class Vendor
    {
        [PrimaryKey]
        [Unique]
        public string Id { get; set; }

        public decimal VendorNumber { get; set; }

        public string Name { get; set; }

        public VendorClassification Classification { get; set; }

        public string WasteTypes { get; set; }
    }
}
