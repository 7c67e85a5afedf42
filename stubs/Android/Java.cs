// Stand-in for the Java side of Xamarin.Android: Java.Lang.Object, ICharSequence, Java.IO.File and
// the Java.Interop namespace.
using System;
using Android.Runtime;

namespace Java.Lang
{
    /// <summary>The base of objects handed to Android; here a plain .NET object.</summary>
    public class Object : IDisposable
    {
        public Object()
        {
        }

        public Object(IntPtr handle, JniHandleOwnership transfer)
        {
        }

        public void Dispose()
        {
        }
    }

    public interface ICharSequence
    {
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string path)
        {
            AbsolutePath = System.IO.Path.GetFullPath(path);
        }

        public string AbsolutePath { get; }

        public override string ToString() => AbsolutePath;
    }
}
