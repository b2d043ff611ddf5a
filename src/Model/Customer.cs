/*
 * Stores a customer record keyed by CustomerNumber, with branch, status, payment method and
 * address fields, and formats the address for display.
 */
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WeighbridgeModule.Model
{
    [Serializable]
    class Customer
    {
        [PrimaryKey]
        [Unique]
        public decimal CustomerNumber { get; set; }

        public string Name { get; set; }

        public string BranchId { get; set; }

        public string BranchTitle { get; set; }

        public string PurchaseOrderNum { get; set; }

        /// <summary>
        /// A purchase order number of "REQUIRED", in any case, marks that a purchase order must be
        /// supplied.
        /// </summary>
        public bool PurchaseOrderRequired { get { return string.Equals(this.PurchaseOrderNum, "REQUIRED", StringComparison.InvariantCultureIgnoreCase); } }

        public CustomerStatus Status { get; set; }

        public string AddressLine1 { get; set; }

        public string AddressLine2 { get; set; }

        public string Suburb { get; set; }

        public string City { get; set; }

        public string State { get; set; }

        public string PostalCode { get; set; }

        public string GetFormatedAddress()
        {
            // The newline after each address line later turns into a line break after its comma. A
            // blank line still holds "\n", and an empty state and postcode still hold " ".
            List<string> lines = new List<string>
            {
                this.AddressLine1 + "\n",
                this.AddressLine2 + "\n",
                this.Suburb,
                this.City,
                this.State + " " + this.PostalCode
            };
            // Trimming removes entries that hold only whitespace or a newline, so blank parts
            // leave no empty slot.
            lines = lines.FindAll(e => !string.IsNullOrEmpty(e) && !string.IsNullOrEmpty(e.Trim()));
            return string.Join(", ", lines).Replace("\n, ", ",\n");
        }

        public CustomerPaymentMethod PaymentMethod { get; set; }

        public DateTime? CreatedTime { get; set; }

        public DateTime? LastUpdatedTime { get; set; }
    }
}
