/*
 * Declares the keypad's submenu kinds and a callback type that passes a single constant character.
 */
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using static Graph3D.ViewModels.ViewModelLocator;

namespace Graph3D.Android.Fragments
{
    public enum SubMenu
    {
        Sigma, Trigonometrical, Rounding, Logarithmic, MatrixAndVectors, ComplexNumbers, Variables, Operators
    }

    public delegate void ConstantDelegate(char constant);

}
