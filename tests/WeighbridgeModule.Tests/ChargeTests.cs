/*
 * Tests the charge side of a ticket: finding prices in cached billing records, working out a total
 * charge from a price record, the grand totals of a master ticket and its sub ticket, and payment
 * and refund. The constructor gives each test a fresh environment and session. Tests build tickets
 * through NewTicket and price records through Price. Every figure below follows from a net weight
 * in kilograms and a rate per TN billing unit, where 1000 kg is 1 TN.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WeighbridgeModule.Model;
using WeighbridgeModule.Repository;
using Xunit;

namespace WeighbridgeModule.Tests
{
    /// <summary>
    /// J9: prices from the cache, charges, tiers, tax, grand totals, payment.
    /// </summary>
    public class ChargeTests
    {
        readonly Session _session;

        public ChargeTests()
        {
            TestEnvironment.Reset();
            SessionRepository.ResetTicketNumber(1234);
            _session = TestEnvironment.NewSession();
        }

        /// <summary>
        /// Gross is 10000 plus netKg against a 10000 tare, so the net weight is netKg. For example,
        /// NewTicket(2500) gives 2.5 TN on a TN price. Customer 5001 matches the customer prices
        /// used below.
        /// </summary>
        Ticket NewTicket(float netKg)
        {
            Ticket ticket = TestEnvironment.NewTicket(_session, "TRK1", TicketServiceFunction.In, 10000 + netKg, 10000);
            ticket.CustomerNumber = 5001;
            return ticket;
        }

        /// <summary>
        /// Builds a price for waste type GW on inbound tickets, billed per TN. Only BillingRate1 is
        /// set here; tests add tiers, a minimum or a tax rate themselves. The site is 1 and the
        /// effective date null unless given.
        /// </summary>
        static BillingInfo Price(BillingInfoSource source, decimal customer, decimal rate, DateTime? effective = null, int site = 1)
        {
            return new BillingInfo(source)
            {
                CustomerNumber = customer, ScaleSiteNumber = site, WasteType = "GW", ServiceFunction = TicketServiceFunction.In,
                EffectiveDate = effective, BillingUnit = "TN", BillingRate1 = rate
            };
        }

        [Fact]
        public async Task MaterialPrices_CustomerAndSitePricesFoundForTheTicket()
        {
            // There are three site prices: 90 is for site 0 and 30 days old, 95 is for site 1 and
            // 10 days old, and 99 takes effect in 10 days. The lookup is expected to pick 95, so
            // the future-dated price is not used.
            BillingRepository.SaveBillingInfoList(new List<BillingInfo>
            {
                Price(BillingInfoSource.Customer, 5001, 80M),
                Price(BillingInfoSource.Customer, 5002, 70M),
                Price(BillingInfoSource.ScaleSite, 0, 90M, DateTime.Today.AddDays(-30), 0),
                Price(BillingInfoSource.ScaleSite, 0, 95M, DateTime.Today.AddDays(-10)),
                Price(BillingInfoSource.ScaleSite, 0, 99M, DateTime.Today.AddDays(10)),
            });
            Ticket ticket = NewTicket(1000);

            Assert.Equal(80M, (await _session.GetCustomerMaterialPriceAsync(ticket, false)).BillingRate1);
            Assert.Equal(95M, (await _session.GetSiteMaterialPricesAsync(ticket, false)).BillingRate1);

            // There is no price for customer 5003 or for waste type CONC, and both lookups give
            // null rather than some other price.
            ticket.CustomerNumber = 5003;
            Assert.Null(await _session.GetCustomerMaterialPriceAsync(ticket, false));
            ticket.WasteType = "CONC";
            Assert.Null(await _session.GetSiteMaterialPricesAsync(ticket, false));
        }

        [Fact]
        public void RecaculateTotalCharge_WeightInBillingUnitWithMinimumAndTax()
        {
            Ticket ticket = NewTicket(300);
            var info = Price(BillingInfoSource.ScaleSite, 0, 100M);
            info.MinWeight = 0.5M;

            // A net of 300 kg is 0.3 TN, which is under the 0.5 MinWeight, so the charge is 0.5 ×
            // 100 = 50.
            TicketChargeInfo charge = _session.RecaculateTotalCharge(ticket, info);
            Assert.Equal(50M, charge.TotalChargeExcTax);

            ticket = NewTicket(2500);
            // 2500 kg is 2.5 TN × 100 = 250. The price has no TaxRate set, and the ticket is
            // expected to take 0.1, giving 25 tax and 275 in total.
            ticket.SetTicketTotalCharge(_session.RecaculateTotalCharge(ticket, info));
            Assert.Equal(250M, ticket.TotalChargeExcTax);
            Assert.Equal(0.1M, ticket.TaxRate);
            Assert.Equal(25M, ticket.Tax);
            Assert.Equal(275M, ticket.TotalChargeIncTax);

            info.TaxRate = 0.15M;
            // The result is not passed to SetTicketTotalCharge here, yet the ticket's TaxRate is
            // expected to change, so the recalculation writes the price's tax rate onto the ticket
            // itself.
            _session.RecaculateTotalCharge(ticket, info);
            Assert.Equal(0.15M, ticket.TaxRate);

            // Once the ticket is Completed, a new rate of 1 still leaves 250: the ticket's
            // existing charge is returned.
            ticket.Status = TicketStatus.Completed;
            info.BillingRate1 = 1M;
            Assert.Equal(250M, _session.RecaculateTotalCharge(ticket, info).TotalChargeExcTax);
        }

        [Fact]
        public void RecaculateTotalCharge_TieredPricingAndInvalidTiers()
        {
            var info = Price(BillingInfoSource.Customer, 5001, 100M);
            // The MaxQty values are tier ceilings in billing units; the 12 TN case shows that 0 on
            // tier 3 leaves that tier open-ended.
            info.MaxQty1 = 5M; info.MaxQty2 = 10M; info.MaxQty3 = 0M;
            info.BillingRate2 = 80M; info.BillingRate3 = 60M;

            // For 12 TN, 5 TN at 100, 5 more up to 10 TN at 80 and the last 2 TN at 60 give 1020.
            // MaxTieredPriceApplied counts from 0, so 2 means the third tier.
            TicketChargeInfo charge = _session.RecaculateTotalCharge(NewTicket(12000), info);
            Assert.Equal(5 * 100M + 5 * 80M + 2 * 60M, charge.TotalChargeExcTax);
            Assert.Equal(2, charge.MaxTieredPriceApplied);

            // 3 TN stays inside the first tier: 3 × 100 = 300, at tier index 0.
            charge = _session.RecaculateTotalCharge(NewTicket(3000), info);
            Assert.Equal(300M, charge.TotalChargeExcTax);
            Assert.Equal(0, charge.MaxTieredPriceApplied);

            // Ceilings that do not rise (10, then 5) are not used as tiers, and all 12 TN are
            // billed at rate 1: 1200.
            info.MaxQty1 = 10M; info.MaxQty2 = 5M;
            Assert.Equal(1200M, _session.RecaculateTotalCharge(NewTicket(12000), info).TotalChargeExcTax);
        }

        [Fact]
        public void DownloadedSubTickets_AddToMastersGrandTotals()
        {
            Ticket master = NewTicket(1000);
            master.TotalChargeExcTax = 100M;
            Ticket sub = _session.CreateNewSubTicket(master);
            sub.TicketNumber = "12349999";
            sub.TotalChargeExcTax = 50M;
            sub.TaxRate = 0M;
            master.UpdateTimeStamp = sub.UpdateTimeStamp = DateTime.Now;

            TicketRepository.SaveAndMergeDownloadedTickets(new List<Ticket> { master, sub });

            // The master's 100 is taxed at 0.1 and the sub ticket's 50 at 0. The grand totals are
            // therefore 150 without tax, 110 + 50 = 160 with tax, and 10 tax.
            Ticket loaded = _session.LoadTicketDetail(master.TicketNumber);
            Assert.Equal(50M, loaded.SubTicketsTotalChargeExcTax);
            Assert.Equal(150M, loaded.GrandTotalChargeExcTax);
            Assert.Equal(110M + 50M, loaded.GrandTotalChargeIncTax);
            Assert.Equal(10M, loaded.GrandTax);
        }

        [Fact]
        public void PayAndRefund_RecordAmountsAndLogs()
        {
            Ticket ticket = NewTicket(1000);
            ticket.TotalChargeExcTax = 100M;

            // Pay needs a transaction ID, and a null one is refused.
            Assert.Throws<ArgumentNullException>(() => ticket.Pay(0, false, 110M, 0, null));
            // The ticket owes 100 plus 10% tax, which is 110. The voucher share is expected to be
            // 11, which matches 10 with the 0.1 tax added, and the recorded payment is 110.
            ticket.Pay(10M, true, 50M, 49M, "TID1", "RECEIPT 1");
            Assert.Equal(11M, ticket.VoucherPayment);
            Assert.Equal(110M, ticket.PaymentAmount);
            Assert.True(ticket.Paid);
            Assert.StartsWith("Paid successfully.", ticket.Logs.Last().Message);

            // A refund larger than the 110 paid is refused. A refund of 10 lowers the payment to
            // 100, appends its transaction ID after a comma and keeps both receipts in order.
            Assert.Throws<ArgumentException>(() => ticket.Refund(200M, "TID2"));
            ticket.Refund(10M, "TID2", "RECEIPT 2");
            Assert.Equal(100M, ticket.PaymentAmount);
            Assert.Equal("TID1,TID2", ticket.TransactionIDs);
            Assert.Equal(new[] { "RECEIPT 1", "RECEIPT 2" }, ticket.GetReceipts());
            Assert.StartsWith("Refund successfully.", ticket.Logs.Last().Message);
        }
    }
}
