/*
 * Chooses rectangular or polar form for complex numbers.
 */
namespace Graph3D.ViewModels
{
    public enum ComplexMode
    {
        Rectangle,
        Polar
    }
}
