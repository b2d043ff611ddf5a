/*
 * Tests that ManualPriceInputForm recalculates the unit and total prices, with and without tax,
 * from quantity and tax rate whichever price box is edited. It also tests that OK is disabled by
 * unreadable text or a negative tax rate. On OK, the form's properties carry the unit price
 * excluding tax and the rate as a fraction.
 */
using System.Windows.Forms;
using WeighbridgeModule.TicketEditorViews;
using Xunit;

namespace WeighbridgeModule.Tests
{
    /// <summary>
    /// J10: the manual price window keeps its prices consistent whichever box is typed in.
    /// </summary>
    public class ManualPriceInputFormTests
    {
        /// <summary>
        /// Finds a control by name anywhere in the form's control tree. Indexing the empty result
        /// throws if no control has that name.
        /// </summary>
        static TextBox Box(Form form, string name)
        {
            return (TextBox)form.Controls.Find(name, true)[0];
        }

        [Fact]
        public void TypingInAnyBox_KeepsUnitTotalAndTaxPricesConsistent()
        {
            // Quantity 2, unit price 10 and rate 0.1 give a unit price of 11 and a total of 22
            // with tax, shown to two decimals once the form is shown.
            using (var form = new ManualPriceInputForm { Qty = 2M, UnitPriceExcTax = 10M, TaxRate = 0.1M, DefaultTaxRate = 0.1M, TaxRateEditable = true, BillingUnit = "TN" })
            {
                form.Show();
                Assert.Equal("11.00", Box(form, "txtUnitIncTax").Text);
                Assert.Equal("22.00", Box(form, "txtTotalChargeIncTax").Text);

                Box(form, "txtUnitExcTax").Text = "20";
                Assert.Equal("22.00", Box(form, "txtUnitIncTax").Text);
                Assert.Equal("40.00", Box(form, "txtTotalChargeExcTax").Text);
                Assert.Equal("44.00", Box(form, "txtTotalChargeIncTax").Text);

                // Editing the total with tax works backwards: 110 / 1.1 = 100 without tax, which
                // over 2 units is 50 each, or 55 with tax.
                Box(form, "txtTotalChargeIncTax").Text = "110";
                Assert.Equal("50.00", Box(form, "txtUnitExcTax").Text);
                Assert.Equal("55.00", Box(form, "txtUnitIncTax").Text);
                Assert.Equal("100.00", Box(form, "txtTotalChargeExcTax").Text);

                // The rate box takes a percentage, so 15 means 0.15: unit 50 becomes 57.50 and the
                // total becomes 115.
                Box(form, "txtTaxRate").Text = "15";
                Assert.Equal("57.50", Box(form, "txtUnitIncTax").Text);
                Assert.Equal("115.00", Box(form, "txtTotalChargeIncTax").Text);

                var ok = (Button)form.Controls.Find("btnOK", true)[0];
                Box(form, "txtUnitIncTax").Text = "abc";
                Assert.False(ok.Enabled);
                // 23 with 15% tax is 20 without it, which is the unit price read after OK.
                Box(form, "txtUnitIncTax").Text = "23";
                Assert.True(ok.Enabled);
                Box(form, "txtTaxRate").Text = "-1";
                Assert.False(ok.Enabled);
                Box(form, "txtTaxRate").Text = "15";

                ok.PerformClick();
                Assert.Equal(DialogResult.OK, form.DialogResult);
                Assert.Equal(20M, form.UnitPriceExcTax);
                Assert.Equal(0.15M, form.TaxRate);
            }
        }
    }
}
