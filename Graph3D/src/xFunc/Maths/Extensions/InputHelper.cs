/*
 * Maps keyboard keys and characters to the categories an expression editor uses. Digit keys become
 * numbers, binary expression nodes become a display character, and single characters are sorted
 * into operator, variable, constant, bracket, factorial or decimal-point classes. Every method is
 * stateless and reads only the two fixed character tables, so they can be called in any order.
 */
using Microsoft.Xna.Framework.Input;
using System;
using System.Linq;
using xFunc.Maths.Expressions;
using xFunc.Maths.Expressions.LogicalAndBitwise;
using Equal = xFunc.Maths.Expressions.Programming.Equal;
using NotEqual = xFunc.Maths.Expressions.Programming.NotEqual;
using LessOrEqual = xFunc.Maths.Expressions.Programming.LessOrEqual;
using GreaterOrEqual = xFunc.Maths.Expressions.Programming.GreaterOrEqual;
using GreaterThan = xFunc.Maths.Expressions.Programming.GreaterThan;
using LessThan = xFunc.Maths.Expressions.Programming.LessThan;
using LAnd = xFunc.Maths.Expressions.Programming.And;
using LOr = xFunc.Maths.Expressions.Programming.Or;

namespace xFunc.Maths.Extensions
{
    public static class InputHelper
    {
        /// <summary>
        /// Thirteen characters are treated as constants. PI here is the const declared below, which
        /// C# allows because const values are fixed at compile time. IsConst matches against this
        /// list by exact character.
        /// </summary>
        private static readonly char[] CONSTANTS = new[] { PI, 'e', 'F', 'ε', 'µ', 'c', 'g', 'G', 'h', 'α', 'σ', 'γ', 'i' };
        /// <summary>
        /// Sixteen single-letter variable names, including the Greek THETA and PHI. Letters outside
        /// this list, such as 'c' or 'g' from CONSTANTS, are not variables.
        /// </summary>
        private static readonly char[] VARIABLES = new[] { 'x', 'y', 'z', 'a', 'b', 'd', 'j', 'k', 'l', 'm', 'n', THETA, PHI, 't', 'u', 'v' };
        private const char THETA = '\u03B8';
        private const char PHI = '\u03C6';
        private const char PI = '\u03C0';

        public static bool IsDigit(Keys key)
        {
            return (key >= Keys.D0 && key <= Keys.D9)
                || (key >= Keys.NumPad0 && key <= Keys.NumPad9);
        }

        public static int? GetNumber(Keys key)
        {
            // Checks the Keys ranges tested in IsDigit: D0..D9 and NumPad0..NumPad9. The digit is
            // the key's distance from the range's start, so NumPad7 gives 7. Any other key returns
            // null instead of throwing.
            if (key >= Keys.D0 && key <= Keys.D9) return key - Keys.D0;
            else if (key >= Keys.NumPad0 && key <= Keys.NumPad9) return key - Keys.NumPad0;
            return null;
        }

        /// <summary>
        /// Tests the node's runtime type in order and returns the first match. The bitwise And/Or
        /// and the programming And/Or share '&amp;' and '|'. A null node or any other type falls
        /// through to the throw.
        /// </summary>
        public static char GetOperatorChar(BinaryExpression binary)
        {
            if (binary is Add) return '+';
            if (binary is Sub) return '-';
            if (binary is Mul) return '*';
            if (binary is Div) return '/';
            if (binary is Equal) return '\u2261';
            if (binary is NotEqual) return '\u2260';
            if (binary is LessOrEqual) return '\u2264';
            if (binary is LessThan) return '<';
            if (binary is GreaterOrEqual) return '\u2265';
            if (binary is GreaterThan) return '>';
            if (binary is And || binary is LAnd) return '&';
            if (binary is Or || binary is LOr) return '|';
            if (binary is NAnd) return '\u22BC';
            if (binary is NOr) return '\u22BD';
            if (binary is XOr) return '\u2295';
            throw new InvalidOperationException();
        }

        public static bool IsOperator(char c)
        {
            switch (c)
            {
                case '+':
                case '-':
                case '*':
                case '/':
                    return true;
            }
            return false;
        }

        public static bool IsVariable(char c)
        {
            return VARIABLES.Contains(c);
        }

        /// <summary>
        /// char.IsNumber accepts any Unicode numeric character, so superscript and fraction
        /// characters pass as well as '0' to '9'.
        /// </summary>
        public static bool IsNumber(char c)
        {
            return char.IsNumber(c);
        }

        /// <summary>
        /// Only the period counts as the decimal separator, so ',' returns false.
        /// </summary>
        public static bool IsComma(char c)
        {
            return c == '.';
        }

        public static bool IsConst(char c)
        {
            return CONSTANTS.Contains(c);
        }

        public static bool IsBracket(char c)
        {
            return c == '(' || c == ')';
        }

        public static bool IsFact(char c)
        {
            return c == '!';
        }
    }
}
