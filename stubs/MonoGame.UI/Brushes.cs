// Replaces the MonoGame UI library's System.Windows.Media brushes: a solid colour to fill or stroke with.
using Microsoft.Xna.Framework;

namespace System.Windows.Media
{
    public class Brush
    {
        public Brush(Color color)
        {
            Color = color;
        }

        public Color Color { get; }
    }

    public static class Brushes
    {
        public static readonly Brush Red = new Brush(Color.Red);

        public static readonly Brush White = new Brush(Color.White);
    }
}
