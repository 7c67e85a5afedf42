/*
 * Delegate type for events that carry RangeChangedEventArgs when a range changes.
 */
namespace Graph3D
{
    public delegate void RangeChangedEventHandler(object sender, RangeChangedEventArgs e);
}
