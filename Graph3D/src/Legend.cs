/*
 * Holds the graph details shown in the legend for six slots: F, G and H, each on a left and a
 * right side.
 */
using xFunc.Maths;
using xFunc.Maths.Expressions;
using xFunc.Maths.Expressions.Collections;
using Microsoft.Xna.Framework;
using Graph3D.Graphs;
using Graph3D.Helpers;

namespace Graph3D
{
    public class Legend
    {
        public GraphInfo GraphFLeft { get; set; }

        public GraphInfo GraphGLeft { get; set; }

        public GraphInfo GraphHLeft { get; set; }

        public GraphInfo GraphFRight { get; set; }

        public GraphInfo GraphGRight { get; set; }

        public GraphInfo GraphHRight { get; set; }

        /// <summary>
        /// Per-graph legend data: function type, value extremes, ranges, intersections and colors.
        /// DarkMode is true for exactly the five function types listed.
        /// </summary>
        public class GraphInfo
        {
            public FunctionType FnType { get; set; }

            public double MinValue { get; set; }

            public double MaxValue { get; set; }

            public RangeCollection Ranges { get; set; }

            public double[] Intersections { get; set; }

            public Color[] Colors { get; set; }

            public bool DarkMode => FnType == FunctionType.FuncFXY || FnType == FunctionType.Implicit3D || FnType == FunctionType.Vector3D || FnType == FunctionType.Sphere || FnType == FunctionType.FuncUV;
        }
    }

}
