using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Graph3D.Primitives
{
    /// <summary>
    /// Marching cubes over a (size+1)³ grid of samples laid out [x, z, y]. The surface is emitted in
    /// grid-index space: X = x index, Y = z index, Z = size - y index (y runs toward the viewer,
    /// as BaseGraph.MapRange places it).
    /// </summary>
    public class Poligonizator
    {
        /// <summary>
        /// Corner c of a cell sits at (c &amp; 1, c &gt;&gt; 1 &amp; 1, c &gt;&gt; 2 &amp; 1) in data indices.
        /// Edges join corners that differ in one bit.
        /// </summary>
        private static readonly int[][] Edges = BuildEdges();

        /// <summary>
        /// For each set of corners below the iso level, the edges of the triangles, three a triangle.
        /// </summary>
        private static readonly int[][] Triangles = BuildTriangles();

        private readonly int size;
        private readonly double[,,] data;

        public Poligonizator(GraphicsDevice device, int size, double[,,] data)
        {
            this.size = size;
            this.data = data;
        }

        /// <summary>
        /// Builds the surface where the samples equal isoLevel. Its colour is the level's place
        /// between min and max on a blue-to-red scale, shaded by how the surface faces a light
        /// (the primitive draws unlit). Cells with a NaN sample are skipped.
        /// </summary>
        public MarchingCubesPrimitive Process(double isoLevel, double min, double max)
        {
            var primitive = new MarchingCubesPrimitive();
            var shared = new Dictionary<int, int>();
            Vector3 color = Color.Lerp(Color.Blue, Color.Red, max > min ? (float)((isoLevel - min) / (max - min)) : 0.5f).ToVector3();
            Vector3 light = Vector3.Normalize(new Vector3(1, 2, 1));
            var values = new double[8];

            for (int x = 0; x < size; x++)
            for (int z = 0; z < size; z++)
            for (int y = 0; y < size; y++)
            {
                int index = 0;
                bool valid = true;
                for (int c = 0; c < 8; c++)
                {
                    values[c] = data[x + (c & 1), z + (c >> 1 & 1), y + (c >> 2 & 1)];
                    valid &= !double.IsNaN(values[c]);
                    if (values[c] < isoLevel)
                    {
                        index |= 1 << c;
                    }
                }

                // Indices are 16-bit, so the surface stops growing once a cell might overflow them.
                if (!valid || primitive.CurrentVertex > ushort.MaxValue - 12)
                {
                    continue;
                }

                foreach (int e in Triangles[index])
                {
                    int a = Edges[e][0], b = Edges[e][1];
                    int axis = b - a == 1 ? 0 : b - a == 2 ? 1 : 2;
                    int key = (((x + (a & 1)) * (size + 1) + z + (a >> 1 & 1)) * (size + 1) + y + (a >> 2 & 1)) * 3 + axis;

                    if (!shared.TryGetValue(key, out int vertex))
                    {
                        double t = (isoLevel - values[a]) / (values[b] - values[a]);
                        Vector3 pa = Corner(x, z, y, a), pb = Corner(x, z, y, b);
                        Vector3 normal = Vector3.Lerp(Gradient(pa), Gradient(pb), (float)t);
                        normal = normal == Vector3.Zero ? Vector3.Up : Vector3.Normalize(normal);
                        float shade = 0.35f + 0.65f * Math.Abs(Vector3.Dot(normal, light));

                        vertex = primitive.CurrentVertex;
                        shared[key] = vertex;
                        primitive.AddVertex(Vector3.Lerp(pa, pb, (float)t), normal, color * shade);
                    }
                    primitive.AddIndex(vertex);
                }
            }

            primitive.IsDrawable = primitive.VertexCount > 2;
            return primitive;
        }

        /// <summary>
        /// Corner c of cell (x, z, y), in output space.
        /// </summary>
        private Vector3 Corner(int x, int z, int y, int c)
        {
            return new Vector3(x + (c & 1), z + (c >> 1 & 1), size - (y + (c >> 2 & 1)));
        }

        /// <summary>
        /// Central differences of the samples at a grid point given in output space.
        /// </summary>
        private Vector3 Gradient(Vector3 p)
        {
            int x = (int)p.X, z = (int)p.Y, y = size - (int)p.Z;
            return new Vector3(
                (float)(Sample(x + 1, z, y) - Sample(x - 1, z, y)),
                (float)(Sample(x, z + 1, y) - Sample(x, z - 1, y)),
                (float)(Sample(x, z, y - 1) - Sample(x, z, y + 1)));
        }

        private double Sample(int x, int z, int y)
        {
            double v = data[Math.Clamp(x, 0, size), Math.Clamp(z, 0, size), Math.Clamp(y, 0, size)];
            return double.IsNaN(v) ? 0 : v;
        }

        private static int[][] BuildEdges()
        {
            var edges = new List<int[]>();
            for (int a = 0; a < 8; a++)
            {
                for (int bit = 1; bit < 8; bit <<= 1)
                {
                    if ((a & bit) == 0)
                    {
                        edges.Add(new[] { a, a | bit });
                    }
                }
            }
            return edges.ToArray();
        }

        private static int EdgeOf(int a, int b)
        {
            return Array.FindIndex(Edges, e => e[0] == Math.Min(a, b) && e[1] == Math.Max(a, b));
        }

        /// <summary>
        /// On each face of the cell the cut edges pair up into segments (two inside corners
        /// diagonal to each other are each cut off alone, so neighbouring cells agree). Every cut
        /// edge lies on two faces, so the segments close into loops, which are split into fans.
        /// </summary>
        private static int[][] BuildTriangles()
        {
            var table = new int[256][];
            for (int inside = 0; inside < 256; inside++)
            {
                var links = new List<int>[12];
                for (int e = 0; e < 12; e++)
                {
                    links[e] = new List<int>();
                }

                for (int bit = 1; bit < 8; bit <<= 1)
                {
                    int u = bit == 1 ? 2 : 1, v = bit == 4 ? 2 : 4;
                    for (int side = 0; side <= bit; side += bit)
                    {
                        int[] q = { side, side | u, side | u | v, side | v };
                        var cuts = new List<int>();
                        for (int k = 0; k < 4; k++)
                        {
                            if ((inside >> q[k] & 1) != (inside >> q[(k + 1) % 4] & 1))
                            {
                                cuts.Add(EdgeOf(q[k], q[(k + 1) % 4]));
                            }
                        }

                        if (cuts.Count == 2)
                        {
                            Link(links, cuts[0], cuts[1]);
                        }
                        else if (cuts.Count == 4)
                        {
                            for (int k = 0; k < 4; k++)
                            {
                                if ((inside >> q[k] & 1) == 1)
                                {
                                    Link(links, EdgeOf(q[(k + 3) % 4], q[k]), EdgeOf(q[k], q[(k + 1) % 4]));
                                }
                            }
                        }
                    }
                }

                var triangles = new List<int>();
                var done = new bool[12];
                for (int start = 0; start < 12; start++)
                {
                    if (done[start] || links[start].Count == 0)
                    {
                        continue;
                    }

                    var loop = new List<int>();
                    for (int previous = -1, current = start; !done[current];)
                    {
                        done[current] = true;
                        loop.Add(current);
                        int next = links[current][0] != previous ? links[current][0] : links[current][1];
                        previous = current;
                        current = next;
                    }

                    for (int i = 1; i + 1 < loop.Count; i++)
                    {
                        triangles.AddRange(new[] { loop[0], loop[i], loop[i + 1] });
                    }
                }
                table[inside] = triangles.ToArray();
            }
            return table;
        }

        private static void Link(List<int>[] links, int a, int b)
        {
            links[a].Add(b);
            links[b].Add(a);
        }
    }
}
