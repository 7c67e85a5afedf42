/*
 * Value type holding a whole part, numerator and denominator; Value is WholeNumber +
 * Numerator/Denominator. FromNumber turns a double into a fraction through RealToFraction, a
 * continued-fraction approximation that folds the whole part into the numerator and leaves
 * WholeNumber at 0. DoubleToFraction is a second variant, bounded by an iteration count.
 */
using System;

namespace Graph3D
{
    /// <summary>
    /// Represents a fraction.
    /// </summary>
    public struct Fraction
    {
        public Fraction(double wholeNumber, double numerator, double denominator)
        {
            this.WholeNumber = wholeNumber;
            this.Numerator = numerator;
            this.Denominator = denominator;
        }

        public Fraction(double numerator, double denominator) : this(0, numerator, denominator) { }

        public double WholeNumber { get; set; }

        public double Numerator { get; set; }

        public double Denominator { get; set; }

        /// <summary>
        /// A zero Denominator yields infinity or NaN, as double division does.
        /// </summary>
        public double Value => WholeNumber + (Numerator / Denominator);

        public static Fraction? FromNumber(double number)
        {
            // NaN and values beyond the int range have no fraction here.
            if (double.IsNaN(number) || Math.Abs(number) >= int.MaxValue)
                return null;
            return RealToFraction(number);
        }

        public override string ToString()
        {
            return string.Format("[Fraction: WholeNumber={0}, Numerator={1}, Denominator={2}]", WholeNumber, Numerator, Denominator);
        }

        private static Fraction RealToFraction(double value, double accuracy = 1e-10)
        {
            if (accuracy <= 0.0 || accuracy >= 1.0)
            {
                throw new ArgumentOutOfRangeException("accuracy", "Must be > 0 and < 1.");
            }

            // The method works on the absolute value and puts the sign back on the numerator at
            // the end.
            int sign = Math.Sign(value);

            if (sign == -1)
            {
                value = Math.Abs(value);
            }

            // Accuracy is the maximum relative error; convert to absolute maxError
            double maxError = sign == 0 ? accuracy : value * accuracy;

            int n = (int)Math.Floor(value);
            value -= n;

            // Fractional parts within maxError of 0 or of 1 round to a whole number over 1.
            if (value < maxError)
            {
                return new Fraction(sign * n, 1);
            }

            if (1 - maxError < value)
            {
                return new Fraction(sign * (n + 1), 1);
            }

            double z = value;
            int previousDenominator = 0;
            int denominator = 1;
            int numerator;

            // Each pass takes the next continued-fraction term (int)z and builds the denominator
            // by the recurrence d = d·term + previous d. It rounds value·d to get the numerator,
            // and checked makes a denominator too large for int throw OverflowException. It stops
            // when the error is within maxError or z is whole. Tracing -2.5: n = 2, fraction 0.5,
            // z = 2, denominator 2, numerator 1, giving -5/2.
            do
            {
                z = 1.0 / (z - (int)z);
                var temp = denominator;
                denominator = checked(denominator * (int)z + previousDenominator);
                previousDenominator = temp;
                numerator = Convert.ToInt32(value * denominator);
            }
            while (Math.Abs(value - (double)numerator / denominator) > maxError && z != (int)z);

            return new Fraction((n * denominator + numerator) * sign, denominator);
        }

        /// <summary>
        /// ak holds successive denominators, seeded with 0 and 1, and sk holds the numerator of the
        /// fractional part. The loop runs until sk/ak[i] is within epsilon of num or i reaches
        /// maxIterations. A whole part of zero or below is stored as 0.
        /// </summary>
        private static Fraction? DoubleToFraction(double num, double epsilon = 1.0E-4, int maxIterations = 20)
        {
            // Initialize our continued fraction
            double[] ak = new double[2 + maxIterations];

            ak[1] = 1;

            double xk = num;
            double sk = 1;

            int i = 1;

            int whole_number = (int)num;
            double fraction = num - Convert.ToDouble(whole_number);

            while (i < maxIterations && Math.Abs(sk / ak[i] - num) > epsilon)
            {
                i += 1;

                // Build xk = 1 / (x - INT(x))
                xk = 1 / (xk - (int)xk);

                // ak = a[i] = num = INT(x*a[i-1] + a[i-2])
                ak[i] = checked(ak[i - 1] * (int)xk + ak[i - 2]);

                sk = checked((int)(fraction * ak[i] + 0.5));
            }

            return new Fraction { WholeNumber = whole_number > 0 ? whole_number : 0, Numerator = sk, Denominator = ak[i] };
        }
    }
}
