// Replaces the MonoGame UI library's System.Windows.Controls alignments: where an element sits in the
// area its parent gives it. Stretch fills that area when no size is set.
namespace System.Windows.Controls
{
    public enum HorizontalAlignment
    {
        Left, Right, Stretch
    }

    public enum VerticalAlignment
    {
        Top, Bottom, Stretch
    }
}
