/*
 * Stores a tax code with its rate as a fraction, checks that both are usable, and prints the rate
 * as a percentage.
 */
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization.Formatters.Binary;
using Newtonsoft.Json;
using WeighbridgeModule.Repository;
using GenLib.Utils;
using SQLite;

namespace WeighbridgeModule.Model
{
    class InvoiceSetting
    {
        [PrimaryKey]
        public int Id { get; set; }

        public decimal TaxRate { get; set; }

        public string TaxCode { get; set; }

        public bool IsValid
        {
            // A rate must be a fraction from 0 up to but not including 1.
            get { return !string.IsNullOrEmpty(this.TaxCode) && this.TaxRate >= 0 && this.TaxRate < 1; }
        }

        public override string ToString()
        {
            // A rate of 0.1 prints as 10.00%.
            return $"[InvoiceSetting: \"{TaxCode}\"={TaxRate*100:0.00}%]";
        }
    }
}
