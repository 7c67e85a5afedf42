// Stand-in for the Android system's side of the platform: the UI thread's looper, the screen, the
// resource ids, and what the device shows (dialogs, popup menus, intents), for the host program.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Android.App;
using Android.Views;
using Android.Widget;

namespace Android.Host
{
    /// <summary>
    /// The device as the host sees it. The UI thread is a looper thread with its own
    /// SynchronizationContext; every view, fragment and dialog is touched there.
    /// </summary>
    public static class Device
    {
        /// <summary>A phone in portrait: 540x960 px at 240 dpi (4.6 inches).</summary>
        public const int WidthPixels = 540;
        public const int HeightPixels = 960;
        public const float Density = 1.5f;
        public const int DensityDpi = 240;

        static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        static Thread thread;
        static int pending;

        /// <summary>Where shown dialogs, menus, toasts and intents are printed (standard output).</summary>
        public static TextWriter Out { get; set; } = Console.Out;

        /// <summary>The activity created last.</summary>
        public static Activity CurrentActivity { get; internal set; }

        /// <summary>The dialog on screen, or null.</summary>
        public static AlertDialog Dialog { get; internal set; }

        /// <summary>The popup menu on screen, or null.</summary>
        public static PopupMenu Menu { get; internal set; }

        public static SynchronizationContext UiContext { get; } = new LooperContext();

        public static bool IsUiThread => Thread.CurrentThread == thread;

        /// <summary>Starts the UI thread (once).</summary>
        public static void Start()
        {
            lock (queue)
            {
                if (thread != null)
                {
                    return;
                }
                thread = new Thread(Loop) { IsBackground = true, Name = "Android UI" };
                thread.Start();
            }
        }

        static void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(UiContext);
            foreach (var action in queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Out.WriteLine("[error] " + ex);
                }
                finally
                {
                    Interlocked.Decrement(ref pending);
                }
            }
        }

        /// <summary>Queues work for the UI thread.</summary>
        public static void Post(Action action)
        {
            Start();
            Interlocked.Increment(ref pending);
            queue.Add(action);
        }

        /// <summary>Runs work on the UI thread and waits for it; its exception is thrown here.</summary>
        public static void Run(Action action)
        {
            if (IsUiThread)
            {
                action();
                return;
            }
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Post(() =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                done.Wait();
            }
            if (error != null)
            {
                throw new TargetInvocationException(error.Message, error);
            }
        }

        /// <summary>Waits until the UI queue is empty, including work queued by the work it ran.</summary>
        public static void WaitIdle()
        {
            if (IsUiThread)
            {
                throw new InvalidOperationException("WaitIdle on the UI thread");
            }
            while (Volatile.Read(ref pending) > 0)
            {
                Thread.Sleep(5);
            }
        }

        /// <summary>Prints one line of what the device shows.</summary>
        public static void Print(string line)
        {
            lock (Out)
            {
                Out.WriteLine(line);
                Out.Flush();
            }
        }

        /// <summary>
        /// Gives the app's generated resource class (e.g. Graph3D.Android.Resource) to the
        /// inflaters: its nested classes' const ints map ids to names and back.
        /// </summary>
        public static void Register(Type resourceClass) => ResourceNames.Register(resourceClass);

        /// <summary>The name of a resource id (e.g. "button_save"), or null.</summary>
        public static string IdName(int id) => ResourceNames.Name(id);

        /// <summary>The value of a Resource.Id name, or 0.</summary>
        public static int Id(string name) => ResourceNames.Id(name);

        /// <summary>Every view on screen, depth first: shown, with shown parents, on the pager's current page.</summary>
        public static IEnumerable<View> VisibleViews()
        {
            var root = CurrentActivity?.Window.DecorView;
            return root == null ? Array.Empty<View>() : root.VisibleTree();
        }

        /// <summary>The first view on screen with this id (a Resource.Id name), or null.</summary>
        public static View FindVisible(string idName)
        {
            int id = Id(idName);
            foreach (var view in VisibleViews())
            {
                if (id != 0 && view.Id == id)
                {
                    return view;
                }
            }
            return null;
        }

        sealed class LooperContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => Device.Post(() => d(state));

            public override void Send(SendOrPostCallback d, object state) => Device.Run(() => d(state));

            public override SynchronizationContext CreateCopy() => this;
        }
    }

    /// <summary>
    /// Resource ids and names, from the app's resource class (Register) or, if none was given, from
    /// the first loaded type named "Resource" with nested classes Id and Layout.
    /// </summary>
    static class ResourceNames
    {
        static readonly Dictionary<int, string> names = new Dictionary<int, string>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static int nextId = 0x7f7f0000;

        public static void Register(Type resourceClass)
        {
            lock (names)
            {
                foreach (var kind in resourceClass.GetNestedTypes())
                {
                    foreach (var field in kind.GetFields(BindingFlags.Public | BindingFlags.Static))
                    {
                        if (field.IsLiteral && field.FieldType == typeof(int))
                        {
                            int value = (int)field.GetRawConstantValue();
                            names[value] = field.Name;
                            if (kind.Name == "Id")
                            {
                                ids[field.Name] = value;
                            }
                        }
                    }
                }
            }
        }

        public static string Name(int id)
        {
            lock (names)
            {
                return names.TryGetValue(id, out var name) ? name : null;
            }
        }

        public static int Id(string name)
        {
            lock (names)
            {
                return ids.TryGetValue(name, out var id) ? id : 0;
            }
        }

        /// <summary>The id of "@+id/name": the registered one, or a new one for ids the app does not name.</summary>
        public static int IdOrNew(string name)
        {
            lock (names)
            {
                if (!ids.TryGetValue(name, out var id))
                {
                    id = nextId++;
                    ids[name] = id;
                    names[id] = name;
                }
                return id;
            }
        }
    }
}
