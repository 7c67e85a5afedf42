/*
 * Value type that splits a double into a base and a power-of-ten exponent by reading the E
 * notation of its default string form, or builds one from a given base and exponent.
 */
using System;
using System.Globalization;

namespace Graph3D
{
    public struct ScientificNumber
    {
        /// <summary>
        /// For 1.5E+20 the base is 1.5 and the exponent 20. A value printed without E keeps itself
        /// as base with exponent 0, and NaN or an infinity keeps itself as base with exponent 1.
        /// </summary>
        public ScientificNumber(double value)
        {
            // split value in base and exponent
            var baseValue = double.NaN;
            var exponent = 1;
            SplitNumber(value, out baseValue, out exponent);
            Base = baseValue;
            Exponent = exponent;
            Value = value;
        }

        /// <summary>
        /// Value is computed from the parts, so base 2.5 with exponent 3 gives 2500.
        /// </summary>
        public ScientificNumber(double baseValue, int exponent)
        {
            Base = baseValue;
            Exponent = exponent;
            Value = baseValue * Math.Pow(10, exponent);
        }

        public double Base { get; private set; }

        public int Exponent { get; private set; }

        public double Value { get; private set; }

        /// <summary>
        /// Checks if the nuber is represented as scientific.
        /// </summary>
        /// <param name="value">The value.</param>
        public static bool IsScientificNumber(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                return false;
            }

            // Default double formatting uses E notation only for very large or very small
            // magnitudes; 0.00001, for example, prints as "1E-05".
            return value.ToString(CultureInfo.InvariantCulture).Contains("E");
        }

        private static bool SplitNumber(double value, out double baseValue, out int exponent)
        {
            baseValue = double.NaN;
            exponent = 1;

            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                baseValue = value;
                return false;
            }

            // Formatting here and parsing below both use the current culture, so the base text is
            // read back with the same decimal separator.
            var text = value.ToString();
            int index = text.IndexOf("E");

            if (index >= 0)
            {
                var start = index + 1;
                var length = text.Length - start;
                exponent = int.Parse(text.Substring(start, length));
                baseValue = double.Parse(text.Substring(0, index));
                // Returns true only if the value was in E notation with an exponent other than 1.
                return exponent != 1;
            }
            else
            {
                baseValue = value;
                exponent = 0;
                return false;
            }
        }
    }

}
