/*
 * Declares matrix operation kinds and callbacks that report a chosen matrix size as columns and
 * rows, or a vector length.
 */
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace Graph3D.Android.Fragments
{
    public enum MatrixType
    {
        Matrix, Inverse, Transpose
    }

    public delegate void MatrixDelegate(int columns, int rows);

    public delegate void VectorDelegate(int size);

}
