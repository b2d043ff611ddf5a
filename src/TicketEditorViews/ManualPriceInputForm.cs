/*
 * Lets an operator edit a price four ways (unit or total, each excluding or including tax) and
 * change the tax rate. The four amounts live in private decimal fields rounded to four decimal
 * places. Whichever box the operator types into becomes the source: its handler recomputes the
 * other three fields, and UpdateAllFields writes them to the other boxes at two places while
 * change handling is suspended. The caller sets Qty, UnitPriceExcTax, TaxRate, DefaultTaxRate,
 * TaxRateEditable and BillingUnit before showing the form, then reads UnitPriceExcTax or
 * RevertToOriginal afterwards.
 */
using GenLib.Utils;
using System;
using System.Drawing;
using System.Windows.Forms;
using WeighbridgeModule.Model;

namespace WeighbridgeModule.TicketEditorViews
{
    public partial class ManualPriceInputForm : Form
    {
        /// <summary>
        /// Multiplier from unit to total price; at zero or below, the total boxes are disabled and
        /// show N/A.
        /// </summary>
        public decimal Qty { get; set; } = 1M;
        /// <summary>
        /// Working copies of the four prices, rounded to four decimal places while the boxes show
        /// two.
        /// </summary>
        private decimal m_unitExcTax;
        private decimal m_totalExcTax;
        private decimal m_unitIncTax;
        private decimal m_totalIncTax;
        /// <summary>
        /// Set while UpdateAllFields writes the boxes, so the TextChanged handlers this fires only
        /// validate and do not recompute from their own rounded text.
        /// </summary>
        private bool m_suspendTextChangedEvent;
        /// <summary>
        /// False while the tax rate box holds an unusable value; ValidateInputtedPrice then keeps
        /// OK disabled whatever the price box holds.
        /// </summary>
        private bool m_taxRateIsValid = true;

        public ManualPriceInputForm()
        {
            InitializeComponent();

            new TextBoxSelectAllOnFocus(txtTaxRate);
            new TextBoxSelectAllOnFocus(txtUnitExcTax);
            new TextBoxSelectAllOnFocus(txtUnitIncTax);
            new TextBoxSelectAllOnFocus(txtTotalChargeExcTax);
            new TextBoxSelectAllOnFocus(txtTotalChargeIncTax);
        }

        public decimal UnitPriceExcTax { get; set; }
        public string BillingUnit { get; set; }

        // Current tax rate
        public decimal TaxRate { get; set; }

        // The default tax rate in the system
        public decimal DefaultTaxRate { get; set; }

        // When true the operator can change the tax rate
        public bool TaxRateEditable { get; set; }

        /// <summary>
        /// Returns false for text decimal.TryParse rejects, otherwise rounds to two places; the
        /// sign is not checked here, so callers test money &gt;= 0 themselves.
        /// </summary>
        private bool ParseAndRoundInputMoney(string text, out decimal money)
        {
            if (decimal.TryParse(text, out money))
            {
                money = BillingInfo.RoundMoney(money, 2);
                return true;
            }
            return false;
        }

        private string DisplayMoney(decimal money)
        {
            return money.ToString("F2");    // two decimal places
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            string billingUnit = BillingUnit;
            labUnit.Text = labUnit2.Text = (!string.IsNullOrEmpty(billingUnit) ? string.Format("per {0}", billingUnit) : string.Empty);
            // The quantity is shown with one decimal, e.g. Qty 2 shows "x 2.0 =".
            if (Qty > 0)
            {
                labQty.Text = labQty2.Text = string.Format("x {0:N1} =", Qty);
            }
            else
            {
                labQty2.Text = labQty.Text = "N/A";
                // "N/A" fails to parse, so the handlers this fires recompute nothing and never
                // divide by Qty.
                txtTotalChargeExcTax.Text = "N/A";
                txtTotalChargeExcTax.Enabled = false;
                txtTotalChargeIncTax.Text = "N/A";
                txtTotalChargeIncTax.Enabled = false;
                labTaxRateTotalCharge.Text = "N/A";
            }

            if (TaxRate < 0)
            {
                TaxRate = 0;
            }
            // TaxRate is a fraction and the box shows percent, e.g. 0.1 becomes "10.00". Setting
            // Text fires txtTaxRate_TextChanged, which parses this text back into TaxRate, so the
            // rate is kept to two percent decimals. That handler also runs the unit price handler
            // on the box's current text.
            txtTaxRate.Text = (TaxRate * 100).ToString("N2");
            txtTaxRate.Enabled = TaxRateEditable;
            txtTaxRate.ReadOnly = false;
            UpdateTaxRateInputBox();

            // These assignments must come after the tax rate box is set, because its handler
            // reloads m_unitExcTax from the box text. Example: UnitPriceExcTax 12.30, TaxRate 0.10
            // and Qty 2 give 13.53, 24.60 and 27.06.
            m_unitExcTax = UnitPriceExcTax;
            m_unitIncTax = BillingInfo.RoundMoney(m_unitExcTax * (1M + TaxRate), 4);
            m_totalExcTax = BillingInfo.RoundMoney(m_unitExcTax * Qty, 4);
            m_totalIncTax = BillingInfo.RoundMoney(m_totalExcTax * (1M + TaxRate), 4);
            UpdateTaxLabel();
            // Passing null refreshes every box.
            UpdateAllFields(null);

            txtUnitExcTax.Focus();
        }

        /// <summary>
        /// Turns the box pink and disables OK when its text is not a non-negative decimal. An
        /// invalid tax rate keeps OK disabled even when the price is valid. Returns the resulting
        /// OK state.
        /// </summary>
        private bool ValidateInputtedPrice(TextBox textBox)
        {
            decimal money;
            if (decimal.TryParse(textBox.Text, out money) && money >= 0M)
            {
                textBox.BackColor = SystemColors.Window;
                btnOK.Enabled = true;
            }
            else
            {
                textBox.BackColor = Color.Pink;
                btnOK.Enabled = false;
            }
            if (!m_taxRateIsValid)
            {
                btnOK.Enabled = false;
            }
            return btnOK.Enabled;
        }

        /// <summary>
        /// Only the net unit price goes back to the caller; the other amounts follow from it, Qty
        /// and TaxRate.
        /// </summary>
        private void btnOK_Click(object sender, EventArgs e)
        {
            // We already done OnChanged, the prices are consistent, we simply need to
            // return them back to the caller
            UnitPriceExcTax = BillingInfo.RoundMoney(m_unitExcTax, 4);

            DialogResult = DialogResult.OK;
            Close();
        }

        private void txtUnitExcTax_TextChanged(object sender, EventArgs e)
        {
            // Validation runs before the suspend check, so boxes rewritten by UpdateAllFields
            // still get their colour and OK state refreshed.
            ValidateInputtedPrice(txtUnitExcTax);

            if (m_suspendTextChangedEvent)
                return;

            decimal money;
            if (ParseAndRoundInputMoney(txtUnitExcTax.Text, out money) && money >= 0)
            {
                m_unitExcTax = money;

                // Also update the inc tax and total prices
                m_unitIncTax = BillingInfo.RoundMoney(m_unitExcTax * (1M + TaxRate), 4);
                m_totalExcTax = BillingInfo.RoundMoney(m_unitExcTax * Qty, 4);
                // The gross total comes from the rounded net total, not from the gross unit price
                // times Qty.
                m_totalIncTax = BillingInfo.RoundMoney(m_totalExcTax * (1M + TaxRate), 4);
                UpdateAllFields(sender as TextBox);
                UpdateTaxLabel();
            }
        }

        private void txtUnitIncTax_TextChanged(object sender, EventArgs e)
        {
            ValidateInputtedPrice(txtUnitIncTax);

            if (m_suspendTextChangedEvent)
                return;

            decimal money;
            if (ParseAndRoundInputMoney(txtUnitIncTax.Text, out money) && money >= 0)
            {
                m_unitIncTax = money;
                
                // Also update the exc tax and total prices
                m_unitExcTax = BillingInfo.RoundMoney(m_unitIncTax / (1M + TaxRate), 4);
                m_totalExcTax = BillingInfo.RoundMoney(m_unitExcTax * Qty, 4);
                m_totalIncTax = BillingInfo.RoundMoney(m_unitIncTax * Qty, 4);
                UpdateAllFields(sender as TextBox);
                UpdateTaxLabel();
            }
        }

        private void txtTotalExcTax_TextChanged(object sender, EventArgs e)
        {
            ValidateInputtedPrice(txtTotalChargeExcTax);

            if (m_suspendTextChangedEvent)
                return;

            decimal money;
            if (ParseAndRoundInputMoney(txtTotalChargeExcTax.Text, out money) && money >= 0)
            {
                m_totalExcTax = money;

                // Also update the unit prices
                m_totalIncTax = BillingInfo.RoundMoney(m_totalExcTax * (1M + TaxRate), 4);
                m_unitExcTax = BillingInfo.RoundMoney(m_totalExcTax / Qty, 4);
                // Net and gross unit prices are each divided down from their own total, e.g.
                // totals 24.60 and 27.06 with Qty 2 give 12.30 and 13.53.
                m_unitIncTax = BillingInfo.RoundMoney(m_totalIncTax / Qty, 4);
                UpdateAllFields(sender as TextBox);
                UpdateTaxLabel();
            }
        }

        private void txtTotalIncTax_TextChanged(object sender, EventArgs e)
        {
            ValidateInputtedPrice(txtTotalChargeIncTax);

            if (m_suspendTextChangedEvent)
                return;

            decimal money;
            if (ParseAndRoundInputMoney(txtTotalChargeIncTax.Text, out money) && money >= 0)
            {
                m_totalIncTax = money;
                m_totalExcTax = BillingInfo.RoundMoney(m_totalIncTax / (1M + TaxRate), 4);

                // Also update the unit prices
                m_unitExcTax = BillingInfo.RoundMoney(m_totalExcTax / Qty, 4);
                m_unitIncTax = BillingInfo.RoundMoney(m_totalIncTax / Qty, 4);
                UpdateAllFields(sender as TextBox);
                UpdateTaxLabel();
            }
        }

        /// <summary>
        /// Writes the working fields into every box except the one being typed in, so the
        /// operator's own text is left as typed. The total boxes are skipped when Qty is zero or
        /// less.
        /// </summary>
        private void UpdateAllFields(TextBox except)
        {
            m_suspendTextChangedEvent = true;
            if (txtUnitExcTax != except)
            {
                txtUnitExcTax.Text = DisplayMoney(m_unitExcTax);
            }
            if (txtUnitIncTax != except)
            {
                txtUnitIncTax.Text = DisplayMoney(m_unitIncTax);
            }
            if (txtTotalChargeExcTax != except && Qty > 0)  // if disabled then this box will be already filled
            {
                txtTotalChargeExcTax.Text = DisplayMoney(m_totalExcTax);
            }
            if (txtTotalChargeIncTax != except && Qty > 0)  // if disabled then this box will be already filled
            {
                txtTotalChargeIncTax.Text = DisplayMoney(m_totalIncTax);
            }
            m_suspendTextChangedEvent = false;
        }

        /// <summary>
        /// Refreshes both tax labels and the gross group title from TaxRate and the net amounts,
        /// e.g. tax on 12.30 at 0.10 is 1.23. "C" uses the current culture's currency format.
        /// </summary>
        private void UpdateTaxLabel()
        {
            decimal unitTax = BillingInfo.RoundMoney(m_unitExcTax * TaxRate, 4);
            labTaxRate.Text = string.Format("GST ({0}): {1:C}", TaxRate.ToString("P"), unitTax);

            decimal totalTax = BillingInfo.RoundMoney(m_totalExcTax * TaxRate, 4);
            labTaxRateTotalCharge.Text = string.Format("GST ({0}): {1:C}", TaxRate.ToString("P"), totalTax);

            groupBox2.Text = string.Format("Include GST ({0})", TaxRate.ToString("P"), DisplayMoney(unitTax));
        }

        // Set to true if the user reverted the price by "Revert to original" button
        public bool RevertToOriginal { get; set; }

        /// <summary>
        /// Asks for confirmation with No as the default button. On Yes it also closes with OK, so
        /// callers must check RevertToOriginal to tell a revert from a normal OK.
        /// </summary>
        private void btnRevert_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show(this, "Revert to the original price?", "Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;

            RevertToOriginal = true;

            DialogResult = DialogResult.OK;
            Close();
        }

        private void txtTaxRate_TextChanged(object sender, EventArgs e)
        {
            decimal rate = 0;
            // Accepts a percentage from 0 up to, but not including, 1000; anything else leaves
            // TaxRate unchanged and disables OK.
            if (!decimal.TryParse(txtTaxRate.Text, out rate) || rate < 0 || rate >= 1000M)
            {
                m_taxRateIsValid = false;
                btnOK.Enabled = false;
            }
            else
            {
                m_taxRateIsValid = true;
                TaxRate = rate / 100M;
                // Re-runs the net unit price handler so the gross and total amounts are recomputed
                // at the new rate while the net unit price stays fixed.
                txtUnitExcTax_TextChanged(null, null);
            }

            UpdateTaxRateInputBox();
        }

        /// <summary>
        /// Pink for an invalid rate, light yellow when the rate differs from DefaultTaxRate, and
        /// the normal window colour when it matches.
        /// </summary>
        private void UpdateTaxRateInputBox()
        {
            if (!m_taxRateIsValid)
            {
                txtTaxRate.BackColor = Color.Pink;
                return;
            }

            if (TaxRate != DefaultTaxRate)
            {
                txtTaxRate.BackColor = Color.LightYellow;
            }
            else
            {
                txtTaxRate.BackColor = SystemColors.Window;
            }
        }

    }
}
