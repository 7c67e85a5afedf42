/*
 * Turns doubles, complex numbers and other values into display strings, formatting numbers with
 * the invariant culture. FormatRectangular and FormatPolar build complex text from FormatNumber,
 * and the GetFormattedValue overloads put a variable name, '=' or '≈' and optionally '±' in front.
 * GetSubscript maps digits to subscript characters. GetMultiplier and FormatMultiplier show a
 * value as a whole multiple of a constant such as π when it is close to one.
 */
using System;
using System.Globalization;
using System.Numerics;
using Graph3D.Helpers;

namespace Graph3D
{
    public class FormatHelper
    {
        /// <summary>
        /// NaN and the infinities get fixed symbols. Any other value uses a pattern of
        /// decimalPlaces optional '#' digits, so trailing zeros are dropped: 2.50 with 3 places
        /// gives "2.5", and 1/3 gives "0.333".
        /// </summary>
        public static string FormatNumber(double value, int decimalPlaces, int maxLength)
        {
            if (double.IsNaN(value))
            {
                return NOT_DEFINED;
            }
            else if (double.IsPositiveInfinity(value))
            {
                return "+∞";
            }
            else if (double.IsNegativeInfinity(value))
            {
                return "-∞";
            }
            else
            {
                string formatString = string.Empty;
                for (int i = 0; i < decimalPlaces; i++)
                {
                    formatString += "#";
                }
                return string.Format(CultureInfo.InvariantCulture, "{0:0." + formatString + "}", value);
            }
        }

        public static readonly string NOT_DEFINED = "n.def.";

        /// <summary>
        /// AreEqual's 1e-13 tolerance decides which parts count as zero. A purely imaginary value
        /// gives "i", "-i" or "bi". A zero imaginary part, including the value 0, gives just the
        /// real part. Otherwise the parts are joined, and a negative imaginary part's own minus
        /// sign serves as the operator, so 3-2i yields "3-2i".
        /// </summary>
        public static string FormatRectangular(Complex complex, int longDecimalPlaces = 10, int maxLength = 17, int shortDecimalPlaces = 7)
        {
            if (AreEqual(complex.Real, 0) && !AreEqual(complex.Imaginary, 0))
            {
                if (AreEqual(complex.Imaginary, 1))
                {
                    return "i";
                }
                else if (AreEqual(complex.Imaginary, -1))
                {
                    return "-i";
                }
                else
                {
                    return FormatNumber(complex.Imaginary, longDecimalPlaces, maxLength) + "i";
                }
            }
            else if (AreEqual(complex.Imaginary, 0))
            {
                return FormatNumber(complex.Real, longDecimalPlaces, maxLength);
            }
            else if (complex.Imaginary > 0)
            {
                return string.Format("{0}+{1}i", FormatNumber(complex.Real, shortDecimalPlaces, 12), FormatNumber(complex.Imaginary, shortDecimalPlaces, 12));
            }
            else
            {
                return string.Format("{0}{1}i", FormatNumber(complex.Real, shortDecimalPlaces, 12), FormatNumber(complex.Imaginary, shortDecimalPlaces, 12));
            }
        }

        /// <summary>
        /// The phase is converted from radians to degrees, so i gives "1∠90°" and -1 gives
        /// "1∠180°".
        /// </summary>
        public static string FormatPolar(Complex complex, int magnitudeDecimalPlaces = 7, int phaseDecimalPlaces = 5)
        {
            return FormatNumber(complex.Magnitude, magnitudeDecimalPlaces, 12) + "∠" + FormatNumber(RadianToDegree(complex.Phase), phaseDecimalPlaces, 12) + "°";
        }

        private static bool AreEqual(double x, double y)
        {
            const double EPSILON = 0.0000000000001;
            return Math.Abs(x - y) <= EPSILON;
        }

        private static double RadianToDegree(double radian)
        {
            return radian * 57.29577951308232;
        }

        private static double DegreeToRadian(double angle)
        {
            return Math.PI * angle / 180.0;
        }

        /// <summary>
        /// The value counts as approximated unless it is a double with no fractional part, so 2.0
        /// gives "=2" and 2.5 gives "≈2.5"; any non-double value gets '≈'.
        /// </summary>
        public static string GetFormattedValue(object value)
        {
            return GetFormattedValue(value, null, !(value is double d) || d != Math.Round(d));
        }

        public static string GetFormattedValue(object value, string variable)
        {
            return GetFormattedValue(value, variable, !(value is double d) || d != Math.Round(d));
        }

        public static string GetFormattedValue(object value, bool approximated)
        {
            return GetFormattedValue(value, null, approximated);
        }

        public static readonly char AlmostEqual = '≈';

        /// <summary>
        /// Uses the same approximation rule as the single-argument overload and places '±' right
        /// after the equals sign.
        /// </summary>
        public static string GetFormattedValueWithPlusMinus(object value, string variable)
        {
            return GetFormattedValue(value, variable, !(value is double d) || d != Math.Round(d), true);
        }

        /// <summary>
        /// A null variable becomes empty. NaN and infinities always use '=' and never '±', whatever
        /// approximated says. Doubles show at most five decimals, complex values go through
        /// FormatRectangular with five places, and strings are appended as given. Any other type
        /// yields "n.A.".
        /// </summary>
        public static string GetFormattedValue(object value, string variable, bool approximated, bool plusMinus = false)
        {
            char equal = approximated ? AlmostEqual : '=';

            if (variable == null)
            {
                variable = string.Empty;
            }

            var pm = plusMinus ? "±" : string.Empty;

            if (value is double doubleValue)
            {
                if (double.IsNaN(doubleValue))
                {
                    return variable + "=" + NOT_DEFINED;
                }
                else if (double.IsPositiveInfinity(doubleValue))
                {
                    return variable + "=∞";
                }
                else if (double.IsNegativeInfinity(doubleValue))
                {
                    return variable + "=-∞";
                }
                return variable +
                    (equal) +
                    pm +
                    string.Format(CultureInfo.InvariantCulture, "{0:0.#####}", doubleValue);
            }
            else if (value is Complex complexValue)
            {
                return variable + (equal) + pm + FormatRectangular(complexValue, shortDecimalPlaces: 5, maxLength: 15, longDecimalPlaces: 5);
            }
            else if (value is string stringValue)
            {
                return variable + (equal) + pm + stringValue ?? string.Empty;
            }
            else
            {
                return variable + "=n.A.";
            }
        }

        public static char GetSubscript(char c)
        {
            // Digits map to U+2080 to U+2089; every other character is kept.
            if ((c >= '0') && (c <= '9'))
            {
                return (char)(0x2080 + (c - '0'));
            }
            else
            {
                return (c);
            }
        }

        /// <summary>
        /// Converts the string one character at a time through GetSubscript, so "x12" becomes
        /// "x₁₂".
        /// </summary>
        public static string GetSubscriptString(string valueString)
        {
            string result = string.Empty;
            foreach (var ch in valueString)
            {
                result += GetSubscript(ch);
            }

            return result;
        }

        /// <summary>
        /// The remainder counts as a whole multiple when it is within delta of 0 or ±constantValue.
        /// The ± cases catch values just below a multiple, including negative ones, since the
        /// remainder keeps value's sign. The quotient is rounded to -log10(delta) digits, which is
        /// 4 by default, then cast to int, so 6.2832 with π gives 2. Anything else returns null.
        /// </summary>
        public static int? GetMultiplier(double value, double constantValue, double delta = 0.0001)
        {
            var modulo = value % constantValue;

            if (MathHelper.AreEqual(0, modulo, delta) || MathHelper.AreEqual(constantValue, modulo, delta) || MathHelper.AreEqual(-constantValue, modulo, delta))
            {
                return (int)Math.Round(value / constantValue, (int)(-Math.Log10(delta)));
            }

            return null;
        }

        /// <summary>
        /// With the default delta, decimalPlaces is 4 minus 1, which is 3. A multiplier of 0 prints
        /// the value as a number, ±1 prints the bare constant or its negation, and others print as
        /// "2π" or "-3π". A value that is not a multiple, such as 1, prints "1.000".
        /// </summary>
        public static string FormatMultiplier(double value, double constantValue = Math.PI, char constantChar = 'π', double delta = 0.0001)
        {
            var decimalPlaces = (int)(-Math.Log10(delta));

            decimalPlaces--;

            if (double.IsNegativeInfinity(value))
            {
                return "-∞";
            }
            else if (double.IsPositiveInfinity(value))
            {
                return "∞";
            }

            var multiplier = GetMultiplier(value, constantValue, delta);

            if (multiplier != null)
            {
                switch (multiplier)
                {
                    case 0:
                        return FormatNumber(value, decimalPlaces);
                    case -1:
                        return "-" + constantChar;
                    case 1:
                        return constantChar.ToString();
                    default:
                        return multiplier + constantChar.ToString();
                }
            }
            return FormatNumber(value, decimalPlaces);
        }

        /// <summary>
        /// Unlike the three-argument overload, this pads with '0' placeholders, so the number of
        /// decimals is fixed: 2.5 with 3 places gives "2.500".
        /// </summary>
        public static string FormatNumber
            (double value, int decimalPlaces)
        {
            string formatString = string.Empty;
            for (int i = 0; i < decimalPlaces; ++i)
            {
                formatString += "0";
            }

            return string.Format(CultureInfo.InvariantCulture, "{0:0." + formatString + "}", value);
        }
    }

}
