/*
 * Plots an equation as a single curve. It rewrites "left = right" into left minus right and draws
 * the zero contour of that difference with one color.
 */
using System;
using System.Linq;
using Graph3D.Helpers;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using xFunc.Maths;
using xFunc.Maths.Expressions;
using xFunc.Maths.Expressions.Collections;
using Parameter = xFunc.Maths.Expressions.Collections.Parameter;

namespace Graph3D.Graphs
{
    public class Implicit2DGraph : Contour2DGraph
    {
        /// <summary>
        /// Passes one contour level, 0, along with isoLevels 0 and a single color to the contour
        /// graph.
        /// </summary>
        public Implicit2DGraph(Game game, IExpression exp, AngleMeasurement measurement, Color color) : 
            base(game, Transform(exp), measurement, new double[] { 0 }, 0, new Color[] { color })
        {
            
        }


        public override void Initialize()
        {
            base.Initialize();
        }

        /// <summary>
        /// Works on the expression's text form, with ≡ treated as =. For example, "x^2+y^2=4"
        /// becomes "(x^2+y^2)-(4)". Only the first two pieces of the split are used, and an
        /// expression without = is returned unchanged.
        /// </summary>
        private static IExpression Transform(IExpression exp)
        {
            Processor processor = new Processor();
            string eq = exp.ToString();
            eq = eq.Replace("≡", "=");

            if (eq.Contains("="))
            {
                char[] separator = new[] { '=' };

                var pieces = eq.Split(separator, StringSplitOptions.None);

                var left = pieces[0];
                var right = pieces[1];

                return processor.Parse("(" + left + ")-(" + right + ")");
            }

            return exp;
        }
    }
}
