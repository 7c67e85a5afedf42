using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Android.Host;
using Android.Runtime;
using Android.Views;
using Graph3D.Android;
using Graph3D.Graphs;
using Graph3D.ViewModels;
using Xunit;

namespace Graph3D.Tests
{
    /// <summary>
    /// Starts the app as the host does: App, then MainActivity, whose OnCreate runs the game on its
    /// own thread; the tests act on the views on the Android UI thread, as the host's commands do.
    /// </summary>
    public sealed class AppFixture : IDisposable
    {
        private readonly Thread thread;
        private readonly StringWriter output = new StringWriter();

        public AppFixture()
        {
            // Settings and the review prompt's counts go to a folder of the test run.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "graph3d-tests-" + Guid.NewGuid()));
            Device.Out = TextWriter.Synchronized(output);
            Device.Register(typeof(Resource));
            new App(IntPtr.Zero, JniHandleOwnership.DoNotTransfer).OnCreate();
            Device.Start();
            thread = new Thread(() => new MainActivity().PerformCreate(null));
            thread.Start();
            while (Graph3DGame.Current == null)
            {
                Thread.Sleep(10);
            }
            var started = new ManualResetEventSlim();
            Game.Initialized += (s, e) => started.Set();
            Assert.True(started.Wait(TimeSpan.FromMinutes(2)));
            Settle();
        }

        public Graph3DGame Game => Graph3DGame.Current;

        /// <summary>The graph of f, which the game keeps to itself.</summary>
        public BaseGraph GraphF => ((BaseGraph[])typeof(Graph3DGame).GetField("graphs", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Game))[0];

        public MainViewModel Main => ViewModelLocator.SharedLocator.Main;

        /// <summary>What the stand-in printed (dialogs, menus, intents) since the last call.</summary>
        public string TakeOutput()
        {
            lock (output)
            {
                string text = output.ToString();
                output.GetStringBuilder().Clear();
                return text;
            }
        }

        /// <summary>Runs an action on the views of the screen, as the host runs a command.</summary>
        public void Act(Action action)
        {
            Settle();
            Device.Run(action);
            Settle();
        }

        public T View<T>(string id) where T : View
        {
            T view = null;
            Act(() => view = (T)Device.FindVisible(id));
            Assert.True(view != null, id + " is not on screen");
            return view;
        }

        public void Tap(params string[] ids)
        {
            foreach (var id in ids)
            {
                var view = View<View>(id);
                Act(() => Assert.True(view.PerformClick(), id + " did not take the tap"));
            }
        }

        public static void Settle()
        {
            Assert.True(Task.Run(() =>
            {
                Device.WaitIdle();
                Thread.Sleep(100);
                Device.WaitIdle();
            }).Wait(TimeSpan.FromMinutes(1)), "the UI thread never idles");
        }

        public void Dispose()
        {
            Game.GameThreadContext.Post(_ => Game.Exit(), null);
            thread.Join(TimeSpan.FromSeconds(30));
        }
    }

    [CollectionDefinition("App")]
    public class AppCollection : ICollectionFixture<AppFixture>
    {
    }
}
