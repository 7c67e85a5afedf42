// Replaces the MonoGame UI library's System.Windows.Thickness: the four edge widths of a margin,
// padding or border, in pixels.
namespace System.Windows
{
    public struct Thickness
    {
        public Thickness(float uniform) : this(uniform, uniform, uniform, uniform) { }

        public Thickness(float left, float top, float right, float bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public float Left { get; set; }

        public float Top { get; set; }

        public float Right { get; set; }

        public float Bottom { get; set; }
    }
}
