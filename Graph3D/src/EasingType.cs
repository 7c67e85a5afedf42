/*
 * Lists easing curve kinds: step, linear, sine, and polynomial powers from quadratic up to
 * quintic.
 */
namespace Graph3D
{
    public enum EasingType
    {
        Step,
        Linear,
        Sine,
        Quadratic,
        Cubic,
        Quartic,
        Quintic
    }
}
