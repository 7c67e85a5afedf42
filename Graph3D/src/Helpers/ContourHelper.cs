/*
 * Turns a grid of heights, either given or sampled from a function, into contour line segments and
 * then into vertex data for drawing them. Contour walks the grid cell by cell and reports each
 * segment through a callback, and its array overload collects the segments per level.
 * CreateContourLines picks, dedupes and sorts the levels before contouring. CreateContourVertices
 * turns the segments of each level into either line pairs or thick quads made of two triangles,
 * coloured per level through ColorHelper.BlendColor, and writes them into a caller-owned buffer
 * that only grows. Both vertex overloads hold a lock on the ContourHelper type and check the
 * cancellation token between levels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Graph3D.Helpers
{
    public class ContourHelper
    {
        #region - ContourHelper -

        /// <summary>
        /// Up vector given as the normal of every vertex built here, both for lines and for quads.
        /// </summary>
        static readonly Vector3 NORMAL = new Vector3(0, 1, 0);

        #region - Delegates -
        /// <summary>
        /// Receives one segment from Contour: its two endpoints in grid coordinates, the contour
        /// level it belongs to, and that level's index in the level array.
        /// </summary>
        public delegate void RendererDelegate(double x1, double y1, double x2, double y2, double z, int index);
        /// <summary>
        /// Height function sampled at each grid point by GenerateValues.
        /// </summary>
        public delegate double FunctionDelegate(double x, double y);
        /// <summary>
        /// Applied to both endpoints of each segment, given as (x, y, level), just before vertices
        /// are built; null leaves the points unchanged.
        /// </summary>
        public delegate Vector3 MapDelegate(Vector3 v);
        #endregion

        #region - Implementation -
        /// <summary>
        /// Splits each grid cell into four triangles around its centre and, for every level inside
        /// the cell's height range, emits the segments where the linearly interpolated surface
        /// crosses that level. d[i, j] is the height at (x[i], y[j]), so x must cover d's first
        /// dimension and y its second. z must be ascending, because a cell is skipped only by
        /// comparing it against z[0] and the last entry. A cell yields up to four segments per
        /// level, one per triangle, each reported separately and not joined into polylines.
        /// </summary>
        public static void Contour(
            double[,] d,
            double[] x,
            double[] y,
            double[] z,
            RendererDelegate renderer
            )
        {
            // Endpoints of the current segment, set by the switch below before each renderer call.
            double x1 = 0.0;
            double x2 = 0.0;
            double y1 = 0.0;
            double y2 = 0.0;
            // Index 0 is the cell centre and 1 to 4 are the corners: f holds the height minus the
            // level, ind its sign (-1, 0 or 1), and xh and yh the position.
            var f = new double[5];
            var ind = new int[5];
            var xh = new double[5];
            var yh = new double[5];

            // Bounds are read from d itself, and x and y are indexed with the same i and j, so
            // they must share d's index ranges.
            int d_min1 = d.GetLowerBound(0);
            int d_max1 = d.GetUpperBound(0);
            int d_min2 = d.GetLowerBound(1);
            int d_max2 = d.GetUpperBound(1);
            int level_num = z.Length;
            // Corner offsets for m = 1 to 4: (i, j), (i + 1, j), (i + 1, j + 1), (i, j + 1), going
            // round the cell.
            var ish = new int[] { 0, 1, 1, 0 };
            var jsh = new int[] { 0, 0, 1, 1 };

            // Indexed by the signs of a first corner, the centre and the next corner, each shifted
            // by one into 0 to 2; the value picks one of the switch cases below, and 0 draws
            // nothing.
            var iedg = new int[,,]
            {
                    { { 0, 0, 8 }, { 0, 2, 5 }, { 7, 6, 9 } },
                    { { 0, 3, 4 }, { 1, 3, 1 }, { 4, 3, 0 } },
                    { { 9, 6, 7 }, { 5, 2, 0 }, { 8, 0, 0 } }
            };


            // X where the level is crossed between points p1 and p2, by linear interpolation of f:
            // with f = -1 at x = 0 and f = 3 at x = 4 this gives (3·0 + 1·4) / 4 = 1.
            Func<int, int, double> XINTSECT = (p1, p2) =>
            {
                return (f[p2] * xh[p1] - f[p1] * xh[p2]) /
                    (f[p2] - f[p1]);
            };
            // Same interpolation for the y coordinate.
            Func<int, int, double> YINTSECT = (p1, p2) =>
            {
                return (f[p2] * yh[p1] - f[p1] * yh[p2]) /
                    (f[p2] - f[p1]);
            };

            // Rows run from the top down and columns left to right; each (i, j) is the lower-left
            // corner of a cell, so both loops stop one short of the upper bound.
            for (int j = d_max2 - 1; j >= d_min2; --j)
            {
                for (int i = d_min1; i <= d_max1 - 1; ++i)
                {
                    // Height range of the cell's four corners.
                    var zmin = Math.Min(d[i, j], d[i, j + 1]);
                    zmin = Math.Min(zmin, Math.Min(d[i + 1, j], d[i + 1, j + 1]));
                    var zmax = Math.Max(d[i, j], d[i, j + 1]);
                    zmax = Math.Max(zmax, Math.Max(d[i + 1, j], d[i + 1, j + 1]));

                    // Skips a cell lying wholly below the lowest level or wholly above the
                    // highest; this test relies on z being sorted.
                    if (!(zmax < z[0] || zmin > z[level_num - 1]))
                    {
                        for (int k = 0; k < level_num; ++k)
                        {
                            // Only levels within the cell's range can cross it; a level equal to a
                            // corner height still passes.
                            if (!(z[k] < zmin || z[k] > zmax))
                            {
                                // Counts down so the four corners are filled before m = 0 averages
                                // them for the centre.
                                for (int m = 4; m >= 0; --m)
                                {
                                    if (m > 0)
                                    {
                                        f[m] = d[i + ish[m - 1], j + jsh[m - 1]] - z[k];
                                        xh[m] = x[i + ish[m - 1]];
                                        yh[m] = y[j + jsh[m - 1]];
                                    }
                                    else
                                    {
                                        // The centre value is the mean of the corner values,
                                        // placed at the cell's midpoint; for example corner
                                        // offsets 1, 2, 3 and 6 give 3.
                                        f[0] = 0.25 * (f[1] + f[2] + f[3] + f[4]);
                                        xh[0] = 0.5 * (x[i] + x[i + 1]);
                                        yh[0] = 0.5 * (y[j] + y[j + 1]);
                                    }

                                    // Sign of the offset from the level; an exact zero gets 0, so
                                    // a vertex lying on the level can itself be an endpoint.
                                    if (f[m] > 0.0)
                                    {
                                        ind[m] = 1;
                                    }
                                    else if (f[m] < 0.0)
                                    {
                                        ind[m] = -1;
                                    }
                                    else
                                    {
                                        ind[m] = 0;
                                    }
                                }
                                
                                // Visits the four triangles formed by the centre (m2 = 0) and two
                                // neighbouring corners m1 and m3.
                                for (int m = 1; m <= 4; ++m)
                                {
                                    int m1 = m;
                                    int m2 = 0;
                                    int m3;
                                    // The fourth triangle wraps back to corner 1.
                                    if (m != 4)
                                    {
                                        m3 = m + 1;
                                    }
                                    else
                                    {
                                        m3 = 1;
                                    }

                                    // Adding 1 shifts each sign into an array index.
                                    switch (iedg[ind[m1] + 1, ind[m2] + 1, ind[m3] + 1])
                                    {
                                        // Cases 1 to 3 use two triangle vertices as endpoints, 4
                                        // to 6 use one vertex and a crossing on the opposite edge,
                                        // and 7 to 9 use crossings on two edges.
                                        case 0:
                                            // continue skips the renderer call, so a triangle
                                            // without a segment reports nothing.
                                            continue;
                                        case 1:
                                            x1 = xh[m1];
                                            y1 = yh[m1];
                                            x2 = xh[m2];
                                            y2 = yh[m2];
                                            break;
                                        case 2:
                                            x1 = xh[m2];
                                            y1 = yh[m2];
                                            x2 = xh[m3];
                                            y2 = yh[m3];
                                            break;
                                        case 3:
                                            x1 = xh[m3];
                                            y1 = yh[m3];
                                            x2 = xh[m1];
                                            y2 = yh[m1];
                                            break;
                                        case 4:
                                            x1 = xh[m1];
                                            y1 = yh[m1];
                                            x2 = XINTSECT(m2, m3);
                                            y2 = YINTSECT(m2, m3);
                                            break;
                                        case 5:
                                            x1 = xh[m2];
                                            y1 = yh[m2];
                                            x2 = XINTSECT(m3, m1);
                                            y2 = YINTSECT(m3, m1);
                                            break;
                                        case 6:
                                            x1 = xh[m3];
                                            y1 = yh[m3];
                                            x2 = XINTSECT(m1, m2);
                                            y2 = YINTSECT(m1, m2);
                                            break;
                                        case 7:
                                            x1 = XINTSECT(m1, m2);
                                            y1 = YINTSECT(m1, m2);
                                            x2 = XINTSECT(m2, m3);
                                            y2 = YINTSECT(m2, m3);
                                            break;
                                        case 8:
                                            x1 = XINTSECT(m2, m3);
                                            y1 = YINTSECT(m2, m3);
                                            x2 = XINTSECT(m3, m1);
                                            y2 = YINTSECT(m3, m1);
                                            break;
                                        case 9:
                                            x1 = XINTSECT(m3, m1);
                                            y1 = YINTSECT(m3, m1);
                                            x2 = XINTSECT(m1, m2);
                                            y2 = YINTSECT(m1, m2);
                                            break;
                                    }

                                    // Called once per segment found; both endpoints share the
                                    // level z[k].
                                    renderer(x1, y1, x2, y2, z[k], k);
                                }
                            }
                        }
                    }
                }
            } 
        }

        /// <summary>
        /// Collects Contour's segments into one array per level, in the order of zValues, as Line
        /// values with both Z coordinates set to the level.
        /// </summary>
        public static void Contour(
            double[,] d,
            double[] xValues,
            double[] yValues,
            double[] zValues,
            out Line[][] lines
            )
        {
            var levels = zValues.Length;
            // A list is created only for a level that receives a segment.
            var lineList = new List<Line>[levels];

            Contour(d, xValues, yValues, zValues, (x1, y1, x2, y2, z, index) =>
            {
                if (lineList[index] == null)
                {
                    lineList[index] = new List<Line>();
                }
                // The level is stored as Z on both ends, and the vertex builders later read it
                // back from Z1.
                lineList[index].Add(
                    new Line((float)x1, (float)y1, (float)z, (float)x2, (float)y2, (float)z)
                );
            });

            // convert to array
            lines = new Line[levels][];
            for (int i = 0; i < lineList.Length; i++)
            {
                // A level without segments gets an empty array, so every slot of lines is
                // non-null.
                lines[i] = lineList[i]?.ToArray() ?? new Line[0];
            }
        }

        /// <summary>
        /// Samples func on a regular grid over the two ranges and reports the smallest and largest
        /// sample. zValues[xi, yi] holds func(xValues[xi], yValues[yi]), the layout Contour
        /// expects.
        /// </summary>
        static void GenerateValues(
            double minX, double maxX,
            double minY, double maxY,
            int steps,
            FunctionDelegate func,
            MapDelegate map,
            out double[] xValues,
            out double[] yValues,
            out double[,] zValues,
            out double min,
            out double max
            )
        {
            // NaN marks that nothing has been seen yet; a NaN sample never replaces a real one
            // because comparisons with NaN are false, so min and max stay NaN only if every sample
            // is NaN.
            var sampledMin = double.NaN;
            var sampledMax = double.NaN;

            var xRange = new Range(minX, maxX, 100);
            var yRange = new Range(minY, maxY, 100);
            xRange.Steps = steps;
            yRange.Steps = steps;
            // The arrays hold Steps + 1 samples per axis, so both ends are included.
            zValues = new double[xRange.Steps + 1, yRange.Steps + 1];
            xValues = new double[xRange.Steps + 1];
            yValues = new double[yRange.Steps + 1];
            int xIndex = 0, yIndex = 0;
            // Adding half a step to the bound still admits the last sample near To when the
            // repeated additions of Step round slightly past it.
            for (double y = yRange.From; y <= yRange.To + yRange.Step / 2; y += yRange.Step)
            {
                yValues[yIndex] = y;
                xIndex = 0; // first value of x-coordinate array
                for (double x = xRange.From; x <= xRange.To + xRange.Step / 2; x += xRange.Step)
                {
                    var value = func(x, y);
                    if (double.IsNaN(sampledMin) || value < sampledMin)
                        sampledMin = value;
                    if (double.IsNaN(sampledMax) || value > sampledMax)
                        sampledMax = value;

                    // X coordinates are the same for every row, so only the first row records
                    // them.
                    if (yIndex == 0) // first iteration
                        xValues[xIndex] = x;

                    zValues[xIndex, yIndex] = value;
                    xIndex++;
                }
                yIndex++;
            }
            min = sampledMin;
            max = sampledMax;
        }

        /// <summary>
        /// Contours a grid whose values are already known; when no levels are given, isoLevels
        /// evenly spaced levels between min and max are used.
        /// </summary>
        public static Line[][] CreateContourLines(
            double[] xValues,
            double[] yValues,
            double[,] zValues,
            int isoLevels,
            double[] contourLevels,
            double min,
            double max
            )
        {
            if (contourLevels == null ||
                    contourLevels.Length == 0)
            {
                contourLevels = GetContourLevels(min, max, isoLevels);
            }

            // Duplicates are removed and the levels sorted ascending, as Contour's cell test
            // needs; for example { 5, 1, 5 } becomes { 1, 5 }, and the result then has one array
            // per distinct level.
            contourLevels = contourLevels
                .Distinct()
                .OrderBy(x => x).ToArray();

            var lines = new Line[contourLevels.Length][];
            Contour(zValues, xValues, yValues, contourLevels, out lines);
            return lines;
        }

        /// <summary>
        /// Samples func with GenerateValues and contours the result; min and max return the sampled
        /// extremes, which also set the spacing of automatic levels.
        /// </summary>
        public static Line[][] CreateContourLines(
            double minX, double maxX,
            double minY, double maxY,
            int steps,
            FunctionDelegate func,
            MapDelegate map,
            int isoLevels,
            double[] contourLevels,
            out double min,
            out double max
            )
        {
            var sampledMin = double.NaN;
            var sampledMax = double.NaN;
            double[] xValues = null;
            double[] yValues = null;
            double[,] zValues = null;
            GenerateValues(
                minX, maxX,
                minY, maxY,
                steps,
                func,
                map,
                out xValues,
                out yValues,
                out zValues,
                out sampledMin,
                out sampledMax
            );
            min = sampledMin;
            max = sampledMax;
            return CreateContourLines(
                xValues, yValues, zValues,
                isoLevels, contourLevels,
                sampledMin, sampledMax);
        }

        /// <summary>
        /// Overwrites every slot from startIndex to the end with value; a null array or a
        /// startIndex at or past the end leaves nothing to do.
        /// </summary>
        static void ClearVertices(ref VertexPositionNormalColor[] vertices, VertexPositionNormalColor value, int startIndex = 0)
        {
            for (int i = startIndex; i < vertices?.Length; i++)
            {
                vertices[i] = value;
            }
        }

        /// <summary>
        /// Builds drawable vertices for the contours of a known grid into the caller's buffer and
        /// returns the number of primitives written: one per segment for LineList, two triangles
        /// per segment for TriangleList. A segment with a NaN endpoint is skipped, and every slot
        /// after the last written vertex is overwritten with a NaN-positioned transparent vertex,
        /// so stale data from an earlier, larger result does not remain.
        /// </summary>
        public static int CreateContourVertices(
            double[] xValues,
            double[] yValues,
            double[,] zValues,
            double min,
            double max,
            MapDelegate map,
            double[] contourLevels,
            int isoLevels,
            Color[] colors,
            float thickness,
            bool enableZValues,
            bool swapYZValue,
            Vector3 offset,
            PrimitiveType primitiveType,
            ref VertexPositionNormalColor[] vertices,
            CancellationToken token)
        {
            // Cancellation is checked here and again before each level; a cancel part way through
            // throws after the buffer may already have been resized and partly written.
            token.ThrowIfCancellationRequested();

            // Both vertex overloads lock the same object, so calls to them run one at a time.
            lock (typeof(ContourHelper))
            {

                var lines = CreateContourLines(
                    xValues,
                    yValues,
                    zValues,
                    isoLevels, contourLevels,
                    min, max);

                #region - resize vertices -
                // Worst-case size that counts every segment, even those skipped later: 10 segments
                // need 20 vertices as lines or 60 as quads.
                var primitiveCount = lines.Sum(l => l.Length);
                var vertexCount = primitiveType == PrimitiveType.LineList
                    ? primitiveCount * 2 /* 1 Line - 2 Vertices */
                    : primitiveCount * 6; // 1 Quad - 6 Vertices

                // The buffer only grows; when it is already large enough it is reused as is, and
                // its tail is cleared at the end.
                if (vertices == null)
                {
                    vertices = new VertexPositionNormalColor[vertexCount];
                }
                else if (vertexCount > vertices.Length)
                {
                    Array.Resize(ref vertices, vertexCount);
                }
                #endregion

                #region - get contour levels -
                // Recovers each level from the Z of its first segment; a level without segments
                // yields the default Line, whose Z1 is 0.
                contourLevels = new double[lines.Length];
                for (int i = 0; i < contourLevels.Length; i++)
                {
                    contourLevels[i] = lines[i].FirstOrDefault().Z1;
                }
                contourLevels = contourLevels
                    .OrderBy(x => x).ToArray();
                #endregion

                #region - declarations -
                var primitiveIndex = 0; // primitive index counter
                var vertexIndex = 0; // vertex index counter
                // The lambda writes through this local, which refers to the same array as vertices
                // after any resize above.
                var elements = vertices; // reference to contour vertices
                // Four quad corners, reused for every segment.
                var lineVertices = new VertexPositionNormalColor[4]; // used as temp variable to prevent to many allocs
                #endregion

                #region - function declarations -
                // Appends one segment at vertexIndex, advancing both vertexIndex and
                // primitiveIndex; the layout depends on primitiveType.
                Action<Vector3, Vector3, Color, int> addContourLine = (p1, p2, color, level) =>
                {
                    // ignore this line already
                    if (p1.ContainsNaN() || p2.ContainsNaN())
                        return;

                    // map receives (x, y, level) and may move the point before the primitive type
                    // decides its layout.
                    if (map != null)
                    {
                        p1 = map(p1);
                        p2 = map(p2);
                    }
                    var col3 = color.ToVector3();
                    if (primitiveType == PrimitiveType.LineList)
                    {
                        // Grid x goes to X and grid y to Z, with the level as height on Y only
                        // when enableZValues is set, otherwise 0.
                        elements[vertexIndex++] = new VertexPositionNormalColor(
                            new Vector3(p1.X, enableZValues ? p1.Z : 0, p1.Y),
                            NORMAL,
                            col3);
                        elements[vertexIndex++] = new VertexPositionNormalColor(
                            new Vector3(p2.X, enableZValues ? p2.Z : 0, p2.Y),
                            NORMAL,
                            col3);
                        primitiveIndex++;
                    }
                    else if (primitiveType == PrimitiveType.TriangleList)
                    {
                        // Clears leftovers from the previous segment before GetLineVertices fills
                        // the corners.
                        ResetVertex(ref lineVertices[0]);
                        ResetVertex(ref lineVertices[1]);
                        ResetVertex(ref lineVertices[2]);
                        ResetVertex(ref lineVertices[3]);
                        // Only x and y are passed, so at this point the quad lies in the z = 0
                        // plane whatever the level.
                        GetLineVertices(
                            new Vector2(p1.X, p1.Y), new Vector2(p2.X, p2.Y),
                            color, thickness, ref lineVertices);
                        // Swapping moves the quad from the XY plane into the XZ plane, the same
                        // layout the line branch uses.
                        if (swapYZValue)
                        {
                            SwapYZValue(ref lineVertices[0].Position);
                            SwapYZValue(ref lineVertices[1].Position);
                            SwapYZValue(ref lineVertices[2].Position);
                            SwapYZValue(ref lineVertices[3].Position);
                        }
                        // offset is added after the swap, so it is given in the final axes.
                        lineVertices[0].Position += offset;
                        lineVertices[1].Position += offset;
                        lineVertices[2].Position += offset;
                        lineVertices[3].Position += offset;
                        // Corners 0-1-2 and 0-3-2 split the quad along its diagonal into two
                        // triangles.
                        VertexPositionNormalColor v1 = lineVertices[0];
                        VertexPositionNormalColor v2 = lineVertices[1];
                        VertexPositionNormalColor v3 = lineVertices[2];
                        VertexPositionNormalColor v4 = lineVertices[0];
                        VertexPositionNormalColor v5 = lineVertices[3];
                        VertexPositionNormalColor v6 = lineVertices[2];
                        elements[vertexIndex++] = v1;
                        elements[vertexIndex++] = v2;
                        elements[vertexIndex++] = v3;
                        primitiveIndex++;
                        elements[vertexIndex++] = v4;
                        elements[vertexIndex++] = v5;
                        elements[vertexIndex++] = v6;
                        primitiveIndex++;
                    }
                    else
                    {
                        // Any other primitive type fails here, at the first segment drawn, after
                        // the buffer has been sized.
                        throw new NotSupportedException("The primitive type is not supported.");
                    }
                };
                #endregion

                #region - create primitive data -

                // Levels are processed in the order of lines, which is ascending.
                for (int i = 0; i < lines.Length; i++)
                {
                    token.ThrowIfCancellationRequested();

                    var l = lines[i];
                    var length = l.Length;
                    if (length > 0)
                    {
                        // One colour per level: its Z is passed with min, max and the target range
                        // 0 to 1 to Helper.MapRange, and BlendColor interpolates between
                        // neighbouring colours, returning the first colour at 0 and the last at 1
                        // or above, and throwing on an empty colors array.
                        var col = ColorHelper.BlendColor(colors, (float)Helper.MapRange(l[0].Z1, min, max, 0, 1));

                        for (int j = 0; j < length; j++)
                        {
                            var line = l[j];
                            addContourLine(
                                new Vector3(line.X1, line.Y1, line.Z1),
                                new Vector3(line.X2, line.Y2, line.Z2),
                                col,
                                i
                                );
                        }
                    }
                }
                #endregion

                #region - clear unused vertices -
                // Marks every unwritten slot with a NaN position and a transparent colour,
                // covering both the tail of a larger old buffer and room reserved for skipped
                // segments.
                ClearVertices(ref vertices, new VertexPositionNormalColor
                {
                    Color = Color.Transparent.ToVector3(),
                    Normal = NORMAL,
                    Position = new Vector3(float.NaN, float.NaN, float.NaN)
                }, vertexIndex);
                #endregion

                // Number of lines or triangles written, which can be fewer than the buffer has
                // room for.
                return primitiveIndex;
            }
        }

        /// <summary>
        /// Works like the grid overload but first samples func over the given ranges using steps;
        /// the min and max used for colouring come from those samples.
        /// </summary>
        public static int CreateContourVertices(
            double minX, double maxX,
            double minY, double maxY,
            int steps,
            FunctionDelegate func,
            MapDelegate map,
            double[] contourLevels,
            int isoLevels,
            Color[] colors,
            float thickness,
            bool enableZValues,
            bool swapYZValue,
            Vector3 offset,
            PrimitiveType primitiveType,
            ref VertexPositionNormalColor[] vertices,
            CancellationToken token)
        {
            token.ThrowIfCancellationRequested();

            lock (typeof(ContourHelper))
            {
                var min = double.NaN;
                var max = double.NaN;
                // Sampling happens inside the lock, so func is never called by two of these calls
                // at once.
                var lines = CreateContourLines(
                    minX, maxX, minY, maxY, 
                    steps, func, map,
                    isoLevels, contourLevels,
                    out min, out max
                );

                #region - resize vertices -
                var primitiveCount = lines.Sum(l => l.Length);
                var vertexCount = primitiveType == PrimitiveType.LineList
                    ? primitiveCount * 2 /* 1 Line - 2 Vertices */
                    : primitiveCount * 6; // 1 Quad - 6 Vertices

                if (vertices == null)
                {
                    vertices = new VertexPositionNormalColor[vertexCount];
                }
                else if (vertexCount > vertices.Length)
                {
                    Array.Resize(ref vertices, vertexCount);
                }
                #endregion

                #region - get contour levels -
                contourLevels = new double[lines.Length];
                for (int i = 0; i < contourLevels.Length; i++)
                {
                    contourLevels[i] = lines[i].FirstOrDefault().Z1;
                }
                contourLevels = contourLevels
                    .OrderBy(x => x).ToArray();
                #endregion

                #region - declarations -
                var primitiveIndex = 0; // primitive index counter
                var vertexIndex = 0; // vertex index counter
                var elements = vertices; // reference to contour vertices
                var lineVertices = new VertexPositionNormalColor[4]; // used as temp variable to prevent to many allocs
                #endregion

                #region - function declarations -
                Action<Vector3, Vector3, Color, int> addContourLine = (p1, p2, color, level) =>
                {
                    // ignore this line already
                    if (p1.ContainsNaN() || p2.ContainsNaN())
                        return;

                    if (map != null)
                    {
                        p1 = map(p1);
                        p2 = map(p2);
                    }
                    var col3 = color.ToVector3();
                    if (primitiveType == PrimitiveType.LineList)
                    {
                        elements[vertexIndex++] = new VertexPositionNormalColor(
                            new Vector3(p1.X, enableZValues ? p1.Z : 0, p1.Y),
                            NORMAL,
                            col3);
                        elements[vertexIndex++] = new VertexPositionNormalColor(
                            new Vector3(p2.X, enableZValues ? p2.Z : 0, p2.Y),
                            NORMAL,
                            col3);
                        primitiveIndex++;
                    }
                    else if (primitiveType == PrimitiveType.TriangleList)
                    {
                        ResetVertex(ref lineVertices[0]);
                        ResetVertex(ref lineVertices[1]);
                        ResetVertex(ref lineVertices[2]);
                        ResetVertex(ref lineVertices[3]);
                        GetLineVertices(
                            new Vector2(p1.X, p1.Y), new Vector2(p2.X, p2.Y),
                            color, thickness, ref lineVertices);
                        if (swapYZValue)
                        {
                            SwapYZValue(ref lineVertices[0].Position);
                            SwapYZValue(ref lineVertices[1].Position);
                            SwapYZValue(ref lineVertices[2].Position);
                            SwapYZValue(ref lineVertices[3].Position);
                        }
                        lineVertices[0].Position += offset;
                        lineVertices[1].Position += offset;
                        lineVertices[2].Position += offset;
                        lineVertices[3].Position += offset;
                        VertexPositionNormalColor v1 = lineVertices[0];
                        VertexPositionNormalColor v2 = lineVertices[1];
                        VertexPositionNormalColor v3 = lineVertices[2];
                        VertexPositionNormalColor v4 = lineVertices[0];
                        VertexPositionNormalColor v5 = lineVertices[3];
                        VertexPositionNormalColor v6 = lineVertices[2];
                        elements[vertexIndex++] = v1;
                        elements[vertexIndex++] = v2;
                        elements[vertexIndex++] = v3;
                        primitiveIndex++;
                        elements[vertexIndex++] = v4;
                        elements[vertexIndex++] = v5;
                        elements[vertexIndex++] = v6;
                        primitiveIndex++;
                    }
                    else
                    {
                        throw new NotSupportedException("The primitive type is not supported.");
                    }
                };
                #endregion

                #region - create primitive data -

                for (int i = 0; i < lines.Length; i++)
                {
                    token.ThrowIfCancellationRequested();

                    var l = lines[i];
                    var length = l.Length;
                    if (length > 0)
                    {
                        // Colours are scaled against the sampled extremes returned above.
                        var col = ColorHelper.BlendColor(colors, (float)Helper.MapRange(l[0].Z1, min, max, 0, 1));

                        for (int j = 0; j < length; j++)
                        {
                            var line = l[j];
                            addContourLine(
                                new Vector3(line.X1, line.Y1, line.Z1),
                                new Vector3(line.X2, line.Y2, line.Z2),
                                col,
                                i
                                );
                        }
                    }
                }
                #endregion

                #region - clear unused vertices -
                ClearVertices(ref vertices, new VertexPositionNormalColor
                {
                    Color = Color.Transparent.ToVector3(),
                    Normal = NORMAL,
                    Position = new Vector3(float.NaN, float.NaN, float.NaN)
                },
                vertexIndex);
                #endregion

                return primitiveIndex;
            }
        }


        /// <summary>
        /// Returns a vertex to a NaN position and a transparent colour; its normal is left
        /// unchanged.
        /// </summary>
        static void ResetVertex(ref VertexPositionNormalColor vertex)
        {
            vertex.Color = Color.Transparent.ToVector3();
            vertex.Position = new Vector3(float.NaN, float.NaN, float.NaN);
        }

        /// <summary>
        /// Swaps Y and Z in place.
        /// </summary>
        static void SwapYZValue(ref Vector3 vec)
        {
            float val = vec.Z;
            vec.Z = vec.Y;
            vec.Y = val;
        }

        /// <summary>
        /// Builds the four corners of a rectangle around the segment, reaching thickness / 2 to
        /// each side in the z = 0 plane: for (0, 0) to (4, 0) with thickness 2 the corners are (0,
        /// 1), (4, 1), (4, -1), (0, -1). The array must hold at least four vertices.
        /// </summary>
        public static void GetLineVertices(Vector2 point1, Vector2 point2,
            Color color, float thickness, ref VertexPositionNormalColor[] vertices)
        {
            var lineVector = point2 - point1;
            var dirVector = lineVector / lineVector.Length();
            // The unit direction turned 90 degrees counter-clockwise gives the sideways offset.
            var normLineVector = new Vector2(-dirVector.Y, dirVector.X);
            var thicknessVector = (thickness / 2) * normLineVector;
            vertices[0].Position = new Vector3(point1 + thicknessVector, 0);
            vertices[1].Position = new Vector3(point2 + thicknessVector, 0);
            vertices[2].Position = new Vector3(point2 - thicknessVector, 0);
            vertices[3].Position = new Vector3(point1 - thicknessVector, 0);

            var col3 = color.ToVector3();
            for (int i = 0; i < 4; i++)
            {
                vertices[i].Color = col3;
                vertices[i].Normal = NORMAL;
            }
        }
        #endregion

        /// <summary>
        /// Returns amount levels spaced evenly and strictly inside min and max: min 0, max 10 and
        /// amount 4 give a step of 10 / 5 = 2 and levels 2, 4, 6, 8. When min equals max all levels
        /// coincide and Distinct keeps one, so the result can be shorter than amount.
        /// </summary>
        public static double[] GetContourLevels(double min, double max, int amount)
        {
            if (amount < 1)
                throw new ArgumentOutOfRangeException(nameof(amount));
            var levels = new double[amount];
            var range = max - min;
            var step = range / (amount + 1);
            var current = min;
            for (int i = 0; i < amount; i++)
            {
                current += step;
                levels[i] = current;
            }
            return levels.Distinct().ToArray();
        }

        #endregion
    }
}
