// Stand-in for the maker's GenLib library (GenLib.Periphery.Scale): written from its callers in src/.
using System;
using System.Globalization;

namespace GenLib.Periphery.Scale
{
    /// <summary>
    /// A weight: amount and unit. default(WeightData) is zero kilograms.
    /// Text form (ToString / TryParse): "12345.6 kg", "12.3456 t", "10 lb", invariant culture.
    /// </summary>
    public struct WeightData
    {
        private const decimal KilogramsPerTonne = 1000m;
        private const decimal KilogramsPerPound = 0.45359237m;

        public WeightData(float amount, UnitOfMessure unit)
        {
            Amount = amount;
            Unit = unit;
        }

        public float Amount { get; set; }

        public UnitOfMessure Unit { get; set; }

        public static WeightData Zero
        {
            get { return new WeightData(0f, UnitOfMessure.Kilogram); }
        }

        public bool IsZero
        {
            get { return Amount == 0f; }
        }

        #region Arithmetic and conversion

        /// <summary>a - b, in a's unit.</summary>
        public static WeightData operator -(WeightData a, WeightData b)
        {
            return new WeightData(a.Amount - b.ConvertTo(a.Unit).Amount, a.Unit);
        }

        public WeightData ConvertTo(UnitOfMessure unit)
        {
            if (unit == Unit)
                return this;

            // Work on the decimal value the amount shows (12.3456 t is 12345.6 kg, not 12345.6006 kg);
            // amounts too large for decimal fall back to double.
            decimal amount;
            if (Math.Abs(Amount) < 1e20f
                && decimal.TryParse(Amount.ToString("R", CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out amount))
                return new WeightData((float)(amount * KilogramsPer(Unit) / KilogramsPer(unit)), unit);

            double kilograms = Amount * (double)KilogramsPer(Unit);
            return new WeightData((float)(kilograms / (double)KilogramsPer(unit)), unit);
        }

        private static decimal KilogramsPer(UnitOfMessure unit)
        {
            switch (unit)
            {
                case UnitOfMessure.Kilogram: return 1m;
                case UnitOfMessure.Tonne: return KilogramsPerTonne;
                case UnitOfMessure.Pound: return KilogramsPerPound;
                default: throw new ArgumentOutOfRangeException("unit", unit, "Unknown unit of measurement.");
            }
        }

        #endregion

        #region Text

        /// <summary>e.g. "1234.5 kg": the amount with round-trip precision and the unit's symbol.</summary>
        public override string ToString()
        {
            return Amount.ToString("R", CultureInfo.InvariantCulture) + " " + Symbol(Unit);
        }

        private static string Symbol(UnitOfMessure unit)
        {
            switch (unit)
            {
                case UnitOfMessure.Tonne: return "t";
                case UnitOfMessure.Pound: return "lb";
                default: return "kg";
            }
        }

        /// <summary>
        /// Reads what ToString writes ("1234.5 kg"; the space may be missing). A bare number is
        /// taken as kilograms. False, with w = Zero, for null, empty or anything else.
        /// </summary>
        public static bool TryParse(string text, out WeightData w)
        {
            w = Zero;
            if (string.IsNullOrWhiteSpace(text))
                return false;

            text = text.Trim();
            int split = text.Length;
            while (split > 0 && char.IsLetter(text[split - 1]))
                split--;

            string amount = text.Substring(0, split).Trim();
            string uom = text.Substring(split);
            if (uom.Length == 0)
                uom = "kg";

            return TryParse(amount, uom, out w);
        }

        /// <summary>An amount (invariant culture, else current culture) and a unit of measurement.</summary>
        public static bool TryParse(string amount, string uom, out WeightData w)
        {
            w = Zero;
            if (string.IsNullOrWhiteSpace(amount))
                return false;

            UnitOfMessure unit;
            if (!TryParseUnitOfMeasurement(uom, out unit))
                return false;

            float value;
            if (!float.TryParse(amount.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                && !float.TryParse(amount.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out value))
                return false;

            w = new WeightData(value, unit);
            return true;
        }

        /// <summary>
        /// "kg"/"kgs"/"kilogram", "t"/"tn"/"tonne"/"tonnes"/"ton", "lb"/"lbs"/"pound" (any case).
        /// False, with u = Kilogram, for anything else (e.g. "EA", "M3", null).
        /// </summary>
        public static bool TryParseUnitOfMeasurement(string text, out UnitOfMessure u)
        {
            u = UnitOfMessure.Kilogram;
            if (string.IsNullOrWhiteSpace(text))
                return false;

            switch (text.Trim().ToLowerInvariant())
            {
                case "kg":
                case "kgs":
                case "kilogram":
                    u = UnitOfMessure.Kilogram;
                    return true;
                case "t":
                case "tn":
                case "tonne":
                case "tonnes":
                case "ton":
                    u = UnitOfMessure.Tonne;
                    return true;
                case "lb":
                case "lbs":
                case "pound":
                    u = UnitOfMessure.Pound;
                    return true;
                default:
                    return false;
            }
        }

        #endregion
    }
}
