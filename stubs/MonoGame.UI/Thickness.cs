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

        public float Left { get; }

        public float Top { get; }

        public float Right { get; }

        public float Bottom { get; }
    }
}
