// Stand-in for Android.Views.Animations (view animations from Resources/anim), Android.Animation
// (ValueAnimator) and Android.Views.InputMethods (the soft keyboard, as state only). Animations
// run on the UI thread without waiting: start, the steps, then the end, each queued in turn.
using System;
using System.Linq;
using System.Xml.Linq;
using Android.Animation;
using Android.Content;
using Android.Content.Res;
using Android.Host;
using Android.OS;

namespace Android.Views.Animations
{
    public class Animation : Java.Lang.Object
    {
        int runs;

        internal Animation(long duration)
        {
            Duration = duration;
        }

        public long Duration { get; set; }
        public bool FillAfter { get; set; }
        public bool FillBefore { get; set; }
        public bool FillEnabled { get; set; }
        public bool HasEnded { get; private set; }

        public event EventHandler AnimationStart;
        public event EventHandler AnimationEnd;

        /// <summary>Raises AnimationStart and then AnimationEnd on the UI thread, as the next frames would.</summary>
        internal void Run()
        {
            HasEnded = false;
            int current = ++runs;
            Device.Post(() =>
            {
                if (current != runs)
                {
                    return;
                }
                AnimationStart?.Invoke(this, EventArgs.Empty);
                Device.Post(() =>
                {
                    if (current == runs)
                    {
                        HasEnded = true;
                        AnimationEnd?.Invoke(this, EventArgs.Empty);
                    }
                });
            });
        }

        /// <summary>Another animation took its view (or it started again): what it had still to raise is dropped.</summary>
        internal void Cancel() => runs++;
    }

    public static class AnimationUtils
    {
        /// <summary>Reads Resources/anim/NAME.xml; its duration is the longest android:startOffset + android:duration in it.</summary>
        public static Animation LoadAnimation(Context context, int id)
        {
            var root = XDocument.Load(Resources.FileOf("anim", id)).Root;
            long duration = root.DescendantsAndSelf().Select(e => Long(e, "startOffset") + Long(e, "duration")).DefaultIfEmpty(0).Max();
            return new Animation(duration);
        }

        static long Long(XElement element, string name) => long.TryParse((string)element.Attribute(LayoutInflater.AndroidNs + name), out var value) ? value : 0;
    }

    public class LinearInterpolator : Java.Lang.Object, ITimeInterpolator
    {
        public float GetInterpolation(float input) => input;
    }
}

namespace Android.Animation
{
    public interface ITimeInterpolator
    {
        float GetInterpolation(float input);
    }

    public abstract class Animator : Java.Lang.Object
    {
        public event EventHandler AnimationStart;
        public event EventHandler AnimationEnd;

        protected void OnAnimationStart() => AnimationStart?.Invoke(this, EventArgs.Empty);

        protected void OnAnimationEnd() => AnimationEnd?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Runs from its first to its last value: AnimationStart at Start, then one Update a 16 ms
    /// frame of its duration and AnimationEnd, each queued on the UI thread.
    /// </summary>
    public class ValueAnimator : Animator
    {
        float[] values;
        long duration = 300;
        ITimeInterpolator interpolator;

        public static ValueAnimator OfFloat(params float[] values) => new ValueAnimator { values = values, AnimatedValue = values[0] };

        public object AnimatedValue { get; private set; }

        public event EventHandler<AnimatorUpdateEventArgs> Update;

        public ValueAnimator SetDuration(long duration)
        {
            this.duration = duration;
            return this;
        }

        public void SetInterpolator(ITimeInterpolator value)
        {
            interpolator = value;
        }

        public void Start()
        {
            OnAnimationStart();
            int frames = (int)Math.Max(1, duration / 16);
            for (int frame = 0; frame <= frames; frame++)
            {
                float fraction = (float)frame / frames;
                Device.Post(() => Step(fraction));
            }
            Device.Post(OnAnimationEnd);
        }

        void Step(float fraction)
        {
            float t = (interpolator?.GetInterpolation(fraction) ?? fraction) * (values.Length - 1);
            int i = Math.Min((int)t, values.Length - 2);
            AnimatedValue = values.Length == 1 ? values[0] : values[i] + (values[i + 1] - values[i]) * (t - i);
            Update?.Invoke(this, new AnimatorUpdateEventArgs(this));
        }

        public class AnimatorUpdateEventArgs : EventArgs
        {
            public AnimatorUpdateEventArgs(ValueAnimator animation)
            {
                Animation = animation;
            }

            public ValueAnimator Animation { get; }
        }
    }
}

namespace Android.Views.InputMethods
{
    public enum HideSoftInputFlags
    {
        None = 0,
        ImplicitOnly = 1,
    }

    public enum ShowFlags
    {
        Implicit = 1,
        Forced = 2,
    }

    public enum ImeAction
    {
        None = 1,
        Go = 2,
        Search = 3,
        Send = 4,
        Next = 5,
        Done = 6,
    }

    /// <summary>The soft keyboard: shown or hidden; a change lays the window out again (GlobalLayout).</summary>
    public class InputMethodManager : Java.Lang.Object
    {
        internal InputMethodManager()
        {
        }

        internal static bool Shown { get; private set; }

        public bool ShowSoftInput(View view, ShowFlags flags) => Set(true);

        public bool HideSoftInputFromWindow(IBinder windowToken, HideSoftInputFlags flags) => Set(false);

        static bool Set(bool shown)
        {
            if (Shown == shown)
            {
                return false;
            }
            Shown = shown;
            Device.Post(ViewTreeObserver.Window.DispatchGlobalLayout);
            return true;
        }
    }
}
