/*
 * Holds one weighbridge ticket, stored through SQLite with TicketNumber as primary key and
 * [Ignore] on members that are not columns. Only gross and tare are kept; WeightIn and WeightOut
 * map onto them by ServiceFunction. In puts the in weight on gross and the out weight on tare, Out
 * does the reverse, and other functions map onto neither. Net weight and all money totals are
 * derived on read from stored values through BillingInfo.RoundMoney. Pay and Refund update payment
 * fields, append a log entry and extend the comma-joined transaction IDs and the separator-joined
 * receipts.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using GenLib.Periphery.Scale;
using GenLib.Utils;

using Logger = GenLib.Utils.Logger;

using SQLite;

namespace WeighbridgeModule.Model
{
    [Serializable]
    internal class Ticket
    {
        #region Fields
        private static readonly string LogSource = "Ticket";
        private TicketStatus m_status;
        private List<Ticket> m_subTickets;
        private string m_idFromServer = String.Empty;
        private string m_bookingNum;
        private string m_comment;
        /// <summary>
        /// A new ticket starts with its construction time as the generation time.
        /// </summary>
        private DateTime? m_generationTime = DateTime.Now;
        public string ContainerType { get; set; } = String.Empty;
        public string WasteType { get; set; } = String.Empty;
        public string SubLocationId { get; set; } = String.Empty;
        private List<Photo> m_photos = new List<Photo>();
        private List<LogItem> m_logs = new List<LogItem>();
        /// <summary>
        /// Placed between receipts in Receipts: a form feed with a newline on each side.
        /// </summary>
        private static readonly string ReceitpSeparator = "\n\f\n";
        /// <summary>
        /// Defaults to kilograms, so BillingUnitType is Weight until another unit is set.
        /// </summary>
        private string _billingUnit = "kg";
        public string TransactionIDs { get; set; } = String.Empty;
        public string Receipts { get; set; } = String.Empty;
        #endregion Fields

        #region Public Methods

        public Ticket()
        {
            // Sync starts non-null; it is [Ignore]d, so only SyncInfoId and SyncStatus are stored
            // with the ticket.
            Sync = new SyncInfo();
        }

        public TicketStatus Status
        {
            get
            {
                return m_status;
            }
            set
            {
                m_status = value;
            }
        }
        
        public int RowVersion { get; set; }

        /// <summary>
        /// True for any status other than the four listed, so any status not named here counts as
        /// completed.
        /// </summary>
        public bool HasCompleted { get { 
            return Status != TicketStatus.Open && Status != TicketStatus.New 
                && Status != TicketStatus.AcceptedBySpotter
                && Status != TicketStatus.RejectedBySpotter;
        } }
        #region Others

        public string IdFromServer { get { return m_idFromServer; } set { m_idFromServer = value; } }

        public int ScaleSiteNumber { get; set; }
        
        public int SiteNumber { get; set; }
        
        [PrimaryKey, Unique]
        public string TicketNumber { get; set; }

        public string MasterTicketNumber { get; set; }
        public List<Ticket> SubTickets
        {
            // Created on first access and never null; there is no setter, so callers add to the
            // returned list.
            get { if (m_subTickets == null) m_subTickets = new List<Ticket>(); return m_subTickets; }
        }
        /// <summary>
        /// Both an empty master number and "0" mean no master: "0" gives false, "123" gives true.
        /// </summary>
        public bool IsSubTicket { get { return !String.IsNullOrEmpty(MasterTicketNumber) && MasterTicketNumber != "0"; } }
        public DateTime? GenerationTime
        {
            // EnsureLocalTime is applied both when storing and when reading, so values stored
            // directly in the field are normalised as well.
            get { return m_generationTime.EnsureLocalTime(); }
            set { m_generationTime = value.EnsureLocalTime(); }
        }

        public DateTime? UpdateTimeStamp { get; set; }
        [Ignore]
        public SyncInfo Sync { get; set; }
        public int SyncInfoId { get; set; }
        public SyncStatus SyncStatus { get; set; }
        #endregion Others

        #region Ticket Info
        public string TruckNumber { get; set; }
        public string TruckPlateNumber { get; set; }
        public decimal HaulerNumber { get; set; }
        public TicketServiceFunction ServiceFunction { get; set; }
        public decimal CustomerNumber { get; set; }
        public string CustomerName { get; set; }
        public string CustomerAddress { get; set; }
        public string BookingNum
        {
            get { return m_bookingNum; }
            set { m_bookingNum = value; }
        }

        public string RouteSumId { get; set; }
        public TicketReferenceType ReferenceType { get; set; }
        public string Comment 
        { 
            get {return m_comment; }  
            set { m_comment = value; }
        }
        #endregion Ticket Info

        #region Logs and Files
        #region Image

        [Ignore]
        public List<Photo> Photos
        {
            get { return m_photos; }
            set { m_photos = value; }
        }
        #endregion Image

        #region Logs
        [Ignore]
        public List<LogItem> Logs
        {
            get { return m_logs; }
            set { m_logs = value; }
        }
        
        /// <summary>
        /// A log entry is dropped only when it matches the last entry in type and message and both
        /// GenerationTimeUTC values format to the same local "g" text, which is minute precision.
        /// The same message twice within one minute keeps one entry, but A, B, A keeps all three.
        /// </summary>
        public void AppendLog(LogType type, string message)
        {
            var log = new LogItem
            {
                TicketNumber = TicketNumber,
                LogType = type,
                Message = message,
            };

            //Do not append if duplicated
            if (m_logs.Count > 0)
            {
                var last = m_logs[m_logs.Count - 1];
                if (last.LogType == log.LogType)
                {
                    if (last.GenerationTimeUTC.ToLocalTime().ToString("g") == log.GenerationTimeUTC.ToLocalTime().ToString("g") 
                        && last.Message == log.Message)
                    {
                        return;
                    }
                }
            }

            // The entry records TicketNumber as it is now, so a later change of number does not
            // update earlier entries.
            m_logs.Add(log);

            Logger.Info(LogSource, String.Format("Log appended to ticket {0} ({1}): \"{2}\"",
                TicketNumber, IdFromServer, log.Message));
        }
        #endregion Logs

        #endregion Logs and Files

        #region Weight Infomation
        /// <summary>
        /// Gross is stored through this text because WeightGross is [Ignore]d. The getter converts
        /// to the billing unit, so the saved text follows BillingUnit at save time. The setter
        /// ignores TryParse's result and stores whatever it writes.
        /// </summary>
        public string WeightGrossText
        {
            get { return GetWeightText(WeightGross); }
            set { var w = WeightData.Zero; WeightData.TryParse(value, out w); WeightGross = w; }
        }

        [Ignore]
        public WeightData WeightGross { get; private set; }
        public DateTime? WeightGrossTime { get; private set; }
        
        public string WeightTareText
        {
            get { return GetWeightText(WeightTare); }
            set { var w = WeightData.Zero; WeightData.TryParse(value, out w); WeightTare = w; }
        }

        [Ignore]
        public WeightData WeightTare { get; private set; }
        public DateTime? WeightTareTime { get; private set; }

        /// <summary>
        /// Any function other than Out, not only In, takes the tare source from WeightOutSource;
        /// only Out swaps the two sources.
        /// </summary>
        public TicketWeightSource WeightTareSource { get { return ServiceFunction != TicketServiceFunction.Out ? WeightOutSource : WeightInSource; } }
        public TicketWeightSource WeightGrossSource { get { return ServiceFunction != TicketServiceFunction.Out ? WeightInSource : WeightOutSource; } }

        public WeightData WeightNet
        {
            get
            {
                // A missing gross or tare makes the net zero instead of a partial or negative
                // figure.
                if (WeightGross.IsZero || WeightTare.IsZero)
                {
                    return WeightData.Zero;
                }

                var w = WeightGross - WeightTare;
                // Rounded to three decimals with midpoints away from zero: gross 12.3456 minus
                // tare 4.1 gives 8.2456, stored as 8.246.
                w.Amount = (float)Math.Round(w.Amount, 3, MidpointRounding.AwayFromZero);
                return w;
            }
        }
        
        private string GetWeightText(WeightData w)
        {   
            // Zero shows as empty text rather than as "0".
            if (w.IsZero) return string.Empty;
            return w.ConvertTo(GetBillingUnitForWeight()).ToString();
        }
        #endregion Weight Infomation

        #region Deduced Weight

        /// <summary>
        /// Derived from gross or tare by ServiceFunction: In reads gross, Out reads tare, any other
        /// function reads zero.
        /// </summary>
        [Ignore]
        public WeightData WeightIn
        {
            get
            {
                if (ServiceFunction == TicketServiceFunction.In)
                    return WeightGross;

                if (ServiceFunction == TicketServiceFunction.Out)
                    return WeightTare;

                return WeightData.Zero;
            }
            set
            {
                // For any other function the assigned value is dropped without effect.
                if (ServiceFunction == TicketServiceFunction.In)
                {
                    WeightGross = value;
                }
                else if (ServiceFunction == TicketServiceFunction.Out)
                {
                    WeightTare = value;
                }
            }
        }

        public DateTime? WeightInTime
        {
            get
            {
                if (ServiceFunction == TicketServiceFunction.In)
                    return WeightGrossTime;

                if (ServiceFunction == TicketServiceFunction.Out)
                    return WeightTareTime;

                return null;
            }
            set
            {
                if (ServiceFunction == TicketServiceFunction.In)
                {
                    WeightGrossTime = value.EnsureLocalTime();
                }
                else if (ServiceFunction == TicketServiceFunction.Out)
                {
                    WeightTareTime = value.EnsureLocalTime();
                }
            }
        }

        public TicketWeightSource WeightInSource { get; set; }

        /// <summary>
        /// Clears whichever of gross or tare holds the in weight, with its time, and resets the
        /// source to ScaleIndicator even when the function maps to neither.
        /// </summary>
        public void DiscardWeightIn()
        {
            Logger.Info(LogSource, string.Format("Ticket #{0}: Weight In is discarded.", TicketNumber));

            if (ServiceFunction == TicketServiceFunction.In)
            {
                WeightGross = WeightData.Zero;
                WeightGrossTime = null;
            }
            else if (ServiceFunction == TicketServiceFunction.Out)
            {
                WeightTare = WeightData.Zero;
                WeightTareTime = null;
            }
            WeightInSource = TicketWeightSource.ScaleIndicator;
        }

        /// <summary>
        /// Mirror of WeightIn: Out reads gross, In reads tare, any other function reads zero.
        /// </summary>
        [Ignore]
        public WeightData WeightOut
        {
            get
            {
                if (ServiceFunction == TicketServiceFunction.Out)
                    return WeightGross;

                if (ServiceFunction == TicketServiceFunction.In)
                    return WeightTare;

                return WeightData.Zero;
            }
            set
            {
                if (ServiceFunction == TicketServiceFunction.Out)
                {
                    WeightGross = value;
                }
                else if (ServiceFunction == TicketServiceFunction.In)
                {
                    WeightTare = value;
                }
            }
        }

        public DateTime? WeightOutTime
        {
            get
            {
                if (ServiceFunction == TicketServiceFunction.Out)
                    return WeightGrossTime;

                if (ServiceFunction == TicketServiceFunction.In)
                    return WeightTareTime;

                return null;
            }
            set
            {
                if (ServiceFunction == TicketServiceFunction.Out)
                {
                    WeightGrossTime = value.EnsureLocalTime();
                }
                else if (ServiceFunction == TicketServiceFunction.In)
                {
                    WeightTareTime = value.EnsureLocalTime();
                }
            }
        }

        public TicketWeightSource WeightOutSource { get; set; }
        
        /// <summary>
        /// Mirror of DiscardWeightIn for the out side; the source is reset in every case.
        /// </summary>
        public void DiscardWeightOut()
        {
            Logger.Info(LogSource, string.Format("Ticket #{0}: Weight Out is discarded.", TicketNumber));
            if (ServiceFunction == TicketServiceFunction.Out)
            {
                WeightGross = WeightData.Zero;
                WeightGrossTime = null;
            }
            else if (ServiceFunction == TicketServiceFunction.In)
            {
                WeightTare = WeightData.Zero;
                WeightTareTime = null;
            }
            WeightOutSource = TicketWeightSource.ScaleIndicator;
        }

        #endregion Deduced Weight

        #region Billing

        public int Quantity { get; set; }
        public decimal VolumeAmount { get; set; }
        /// <summary>
        /// Matched case-insensitively: "EA" or "LD" bill by quantity, "M3" or "LT" by volume, and
        /// every other unit, including "kg", by weight.
        /// </summary>
        public TicketBillingType BillingUnitType
        {
            get
            {
                if( BillingUnit.Equals("EA", StringComparison.OrdinalIgnoreCase) ||
                    BillingUnit.Equals("LD", StringComparison.OrdinalIgnoreCase) )
                  return TicketBillingType.Quantity;
                if( BillingUnit.Equals("M3", StringComparison.OrdinalIgnoreCase)  || 
                    BillingUnit.Equals("LT", StringComparison.OrdinalIgnoreCase) )
                  return TicketBillingType.Volume;

                return TicketBillingType.Weight;
            }
        }
        
        public string BillingUnit 
        {
            get
            {
                return _billingUnit;
            }
            set 
            {
                _billingUnit = value;
            }
        }

        /// <summary>
        /// TryParse's result is ignored, so an unparseable unit returns whatever
        /// TryParseUnitOfMeasurement writes to u.
        /// </summary>
        public UnitOfMessure GetBillingUnitForWeight( )
        {
            UnitOfMessure u;
            WeightData.TryParseUnitOfMeasurement( BillingUnit, out u);
            return u;
        }

        public bool BillingRateOverriden { get; set; }

        public decimal BillingRate { get; set; }

        /// <summary>
        /// Minimum weight to be paid for.
        /// </summary>
        public decimal BillingMinWeight { get; set; }

        /// <summary>
        /// Builds a rate from the values already stored on this ticket, tagged with source Ticket
        /// and allowing manual override.
        /// </summary>
        public BillingInfo GetEmbeddedRate()
        {
            return new BillingInfo(BillingInfoSource.Ticket)
            {
                BillingRate1 = BillingRate,
                BillingUnit = BillingUnit,
                MinWeight = BillingMinWeight,
                WasteType = WasteType,
                ServiceFunction = ServiceFunction,
                AllowManualOverride = true,
                TaxRate = TaxRate,
            };
        }

        /// <summary>
        /// Together with SetTicketTotalCharge, copies the same three charge fields out of and back
        /// into the ticket.
        /// </summary>
        public TicketChargeInfo GetTotalChargeInfo()
        {
            return new TicketChargeInfo
            {
                TotalChargeExcTax = TotalChargeExcTax,
                MaxTieredPriceApplied = MaxTieredPriceApplied,
                TieredPriceDetail = TieredPriceDetail,
            };
        }

        public void SetTicketTotalCharge(TicketChargeInfo charge)
        {
            TotalChargeExcTax = charge.TotalChargeExcTax;
            MaxTieredPriceApplied = charge.MaxTieredPriceApplied;
            TieredPriceDetail = charge.TieredPriceDetail;
        }

        public decimal TotalChargeExcTax { get; set; }
        public decimal SubTicketsTotalChargeExcTax { get; set; }
        public decimal SubTicketsTax { get; set; }

        public int MaxTieredPriceApplied { get; set; }
        public string TieredPriceDetail { get; set; }

        public decimal TaxRate { get; set; }  // e.g. 0.1 represents 10%
        /// <summary>
        /// Rounded on read: 100 excluding tax at TaxRate 0.1 gives 10.
        /// </summary>
        public decimal Tax
        {
            get { return BillingInfo.RoundMoney(TotalChargeExcTax * TaxRate); }
        }

        /// <summary>
        /// Rounded once after applying the rate: 100 at 0.1 gives 110.
        /// </summary>
        public decimal TotalChargeIncTax
        {
            get { return BillingInfo.RoundMoney(TotalChargeExcTax * (1 + TaxRate)); }
        }

        public decimal GrandTotalChargeExcTax
        {
            get { return BillingInfo.RoundMoney(TotalChargeExcTax + SubTicketsTotalChargeExcTax); }
        }

        /// <summary>
        /// Own total with tax plus subticket totals and their separately stored tax: own 100 at 0.1
        /// with subtickets at 50 plus 2.5 tax gives 162.5.
        /// </summary>
        public decimal GrandTotalChargeIncTax
        {
            get { return BillingInfo.RoundMoney(
                TotalChargeExcTax * (1 + TaxRate) + SubTicketsTotalChargeExcTax + SubTicketsTax

                // Do not use: SubTicketsTotalChargeExcTax * (1 + TaxRate )
                // It gives wrong sum if differnt ticket have different tax rate
                    
                ); }
        }

        /// <summary>
        /// Adds the already rounded own tax to the subticket tax and rounds the sum again.
        /// </summary>
        public decimal GrandTax
        {
            get { return BillingInfo.RoundMoney(Tax + SubTicketsTax); }
        }
        #endregion Billing

        #region PaymentInformation

        public string PaidBy { get; set; }
        /// <summary>
        /// Payment amount IncTax
        /// </summary>
        public decimal PaymentAmount { get; set; }
        /// <summary>
        /// Voucher amount IncTax
        /// </summary>
        public decimal VoucherPayment { get; set; }
        /// <summary>
        /// Cash IncTax
        /// </summary>
        public decimal CashPayment { get; set; }
        public decimal CardPayment { get; set; }
        /// <summary>
        /// Cash and card are not checked here; they count only through PaymentAmount, which Pay
        /// sets to their sum plus the voucher.
        /// </summary>
        public bool Paid { get { return PaymentAmount > 0 || VoucherPayment > 0; } }

        /// <summary>
        /// Null or empty IDs are skipped; IDs are joined with commas, so "A" then "B" gives "A,B".
        /// </summary>
        public void AppendTransactionIDs(string id)
        {
            if (String.IsNullOrEmpty(id))
            {
                return;
            }

            if (!String.IsNullOrEmpty( TransactionIDs ))
            {
                TransactionIDs += ( "," + id );
            }
            else
            {
                TransactionIDs = id;
            }
        }

        /// <summary>
        /// Null or empty receipts are skipped; others are joined with ReceitpSeparator.
        /// </summary>
        public void AppendReceipt(string receipt)
        {
            if (String.IsNullOrEmpty(receipt))
            {
                return;
            }
            
            if (!String.IsNullOrEmpty(Receipts))
            {
                Receipts += ( ReceitpSeparator + receipt );
            }
            else
            {
                Receipts = receipt;
            }
        }

        /// <summary>
        /// An empty Receipts gives an empty list, and a receipt containing the separator itself
        /// comes back as several entries.
        /// </summary>
        public IList<string> GetReceipts()
        {
            var sep = new string[] {ReceitpSeparator};
            return Receipts.Split(sep, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Replaces, rather than adds to, the earlier payment amounts. A percentage voucher applies
        /// to this ticket's TotalChargeIncTax only: at 110 with 10% the voucher is 11, and cash 50
        /// plus card 49 gives a total of 110.
        /// </summary>
        public void Pay(decimal voucher, bool voucherInPercentage, decimal cash, decimal card, string transactionId, string receipt = null)
        {
            // Checked before any field changes, so a null or empty ID leaves the ticket untouched.
            if (String.IsNullOrEmpty(transactionId))
            {
                throw new ArgumentNullException("transactionId");
            }

            cash = BillingInfo.RoundMoney(cash);
            card = BillingInfo.RoundMoney(card);

            decimal voucherAmount = BillingInfo.RoundMoney(voucherInPercentage ? TotalChargeIncTax * ( voucher / 100m ) : voucher);
            string voucherUnit = "No voucher";
            if (voucherInPercentage)
            {
                // N2 always shows two decimals, as in "10.00% OFF"; the currency form below
                // follows the current culture.
                voucherUnit = (voucher == decimal.Zero ? "None" : String.Format("{0:N2}% OFF", voucher));
            }
            else
            {
                voucherUnit = ( voucher == decimal.Zero ? "None" : String.Format("{0:C} OFF", voucher) );
            }

            decimal totalPayment = BillingInfo.RoundMoney(cash + card + voucherAmount);

            string log = String.Format("Paid successfully. Total: {0:C} (Voucher: {1}, {2:C} in cash, {3:C} by card). TID=\"{4}\". Receipt=\n{5}",
                totalPayment, voucherUnit, cash, card, transactionId, receipt);

            PaymentAmount  = totalPayment;
            CashPayment    = cash;
            CardPayment    = card;
            VoucherPayment = voucherAmount;
            // The log entry goes first, then the transaction ID and receipt are appended.
            AppendLog(LogType.Succ, log);

            AppendTransactionIDs(transactionId);
            AppendReceipt(receipt);
        }

        /// <summary>
        /// Only PaymentAmount is reduced; cash, card and voucher amounts keep their values from
        /// Pay. Refunding the full amount is allowed and leaves zero.
        /// </summary>
        public void Refund(decimal refundAmount, string transactionId, string receipt = null)
        {
            decimal newAmount = PaymentAmount - refundAmount;
            // Throws before any change, so a refund larger than PaymentAmount leaves the ticket as
            // it was.
            if (newAmount < decimal.Zero)
            {
                throw new ArgumentException(string.Format("refundAmount ({0:c}) must be less than PaymentAmount ({1:c})", refundAmount, PaymentAmount));
            }

            PaymentAmount = newAmount;
            var log = string.Format("Refund successfully. Amount: {0:C}. Total Payment after refund: {1:c}. TID=\"{2}\". Receipt=\n{3}", 
                refundAmount, PaymentAmount, transactionId, receipt);
            AppendLog(LogType.Succ, log);

            AppendTransactionIDs(transactionId);
            AppendReceipt(receipt);
        }
        #endregion PaymentInformation

        #region Post Information

        public string WasteFlowNumber { get; set; }

        public string Currency { get; private set; }

        public DateTime? InvoiceDate { get; set; }

        public string InvoiceNumber { get; set; }

        public bool PrintPreviewed { get; set; }

        public string PONumber { get; set; }
        #endregion Post Information

        public override string ToString()
        {
            return string.Format("Ticket [TicketNumber={7}, IdFromServer={0}, Status:{1}, RowVersion:{8}, Truck:{2}, Gross:{3}, Tare:{4}, Net:{5}, Sync:{6}]",
                IdFromServer, Status, TruckNumber, WeightGross, WeightTare, WeightNet, Sync, TicketNumber, RowVersion);
        }

        /// <summary>
        /// A null argument is ignored, and IdFromServer is the only value taken from the other
        /// ticket.
        /// </summary>
        internal void Merge(Ticket another)
        {
            if (another == null)
                return;

            if (String.IsNullOrEmpty(IdFromServer))
            {
                // Only accept "Id" from server while local ticket does not have one.
                IdFromServer = another.IdFromServer;
            }
        }
        #endregion Public Methods
    }
}
