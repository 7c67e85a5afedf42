// Stand-in for the Android system: starts the app as Android would (App, then MainActivity, whose
// OnCreate runs the MonoGame window on the main thread), and acts as a finger on the screen from the
// commands read on standard input, one a line, on the Android UI thread (the stand-in's looper).
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Android.Host;
using Android.Runtime;
using Android.Support.Design.Widget;
using Android.Support.V4.View;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using Graph3D;
using Graph3D.Android;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input.Touch;
using Xamarin.RangeSlider;

namespace AndroidHost
{
    public static class Program
    {
        static readonly string[] Commands = { "tap", "press", "release", "touch", "text", "ime", "select", "progress", "value", "range", "menu" };

        static MainActivity activity;
        static MouseFinger finger;

        public static void Main()
        {
            Device.Register(typeof(Resource));
            new App(IntPtr.Zero, JniHandleOwnership.DoNotTransfer).OnCreate();
            Device.Start();
            new Thread(ReadCommands) { IsBackground = true, Name = "Host input" }.Start();
            activity = new MainActivity();
            activity.PerformCreate(null);
        }

        static void ReadCommands()
        {
            using (var ready = new ManualResetEventSlim())
            {
                while (Graph3DGame.Current == null)
                {
                    Thread.Sleep(10);
                }
                Graph3DGame.Current.Initialized += (s, e) => ready.Set();
                ready.Wait();
            }
            Graph3DGame.Current.GameThreadContext.Send(_ => Graph3DGame.Current.Components.Add(finger = new MouseFinger(Graph3DGame.Current)), null);
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                Settle();
                if (line.Trim().Length > 0)
                {
                    try
                    {
                        Device.Run(() => Execute(line.Trim().Split(' ', 3)));
                    }
                    catch (Exception ex)
                    {
                        Device.Print("[error] " + (ex.InnerException ?? ex).Message);
                    }
                }
            }
            Settle();
            var game = Graph3DGame.Current;
            game.GameThreadContext.Post(_ => game.Exit(), null);
        }

        /// <summary>Waits until the UI thread has run what was queued, also what background work queues soon after.</summary>
        static void Settle()
        {
            Device.WaitIdle();
            Thread.Sleep(100);
            Device.WaitIdle();
        }

        static void Execute(string[] words)
        {
            string command = words[0];
            if (command == "back")
            {
                activity.OnBackPressed();
                return;
            }
            if (command == "dump")
            {
                Dump();
                return;
            }
            if (command == "pinch")
            {
                // pinch X Y FROM TO: two fingers on the game view around (X, Y), FROM apart, then TO.
                var p = string.Join(" ", words.Skip(1)).Split(' ').Select(float.Parse).ToArray();
                finger.Pinch(new Vector2(p[0], p[1]), p[2], p[3]).Wait();
                return;
            }
            if (command == "dialog")
            {
                if (Device.Dialog == null || !Device.Dialog.PerformButton(words.ElementAtOrDefault(1)))
                {
                    Device.Print("[error] no dialog with that button");
                }
                return;
            }
            if (!Commands.Contains(command))
            {
                Device.Print("[error] unknown command: " + command);
                return;
            }
            string id = words.ElementAtOrDefault(1) ?? "";
            string rest = words.ElementAtOrDefault(2) ?? "";
            if (command == "menu" && Device.Menu != null)
            {
                if (!Device.Menu.PerformMenuItemClick(Device.Id(id)))
                {
                    Device.Print("[error] no such item in the menu: " + id);
                }
                return;
            }
            // A touch elsewhere closes an open popup menu.
            Device.Menu?.Dismiss();
            var view = Device.FindVisible(id);
            if (view == null)
            {
                Device.Print(Device.Id(id) == 0 ? "[error] unknown id: " + id : "[error] not on screen: " + id);
                return;
            }
            var args = rest.Split(' ');
            bool done;
            switch (command)
            {
                case "tap":
                case "menu":
                    done = view.PerformClick();
                    break;
                case "press":
                    done = view.PerformTouch(MotionEventActions.Down, 0, 0);
                    break;
                case "release":
                    done = view.PerformTouch(MotionEventActions.Up, 0, 0);
                    break;
                case "touch":
                    done = args.Length == 3 && Enum.TryParse(args[0], true, out MotionEventActions action) && view.PerformTouch(action, float.Parse(args[1]), float.Parse(args[2]));
                    break;
                case "text":
                    done = view is TextView;
                    if (done)
                    {
                        ((TextView)view).Text = rest;
                    }
                    break;
                case "ime":
                    done = view is TextView text && text.OnEditorAction(ImeAction.Done);
                    break;
                case "progress":
                    done = view is SeekBar seekBar;
                    (view as SeekBar)?.PerformProgressChange(int.Parse(rest));
                    break;
                case "value":
                    done = view is NumberPicker;
                    (view as NumberPicker)?.PerformValueChange(int.Parse(rest));
                    break;
                case "range":
                    done = view is RangeSliderControl && args.Length == 2;
                    if (done)
                    {
                        ((RangeSliderControl)view).PerformRangeChange(float.Parse(args[0]), float.Parse(args[1]));
                    }
                    break;
                default:
                    done = Select(view, int.Parse(rest));
                    break;
            }
            if (!done)
            {
                Device.Print("[error] " + view + " did not take: " + string.Join(" ", words));
            }
        }

        static bool Select(View view, int position)
        {
            switch (view)
            {
                case Spinner spinner:
                    spinner.SetSelection(position);
                    return spinner.SelectedItemPosition == position;
                case ListView list:
                    return list.PerformItemClick(position);
                case TabLayout tabs:
                    tabs.GetTabAt(position)?.Select();
                    return tabs.SelectedTabPosition == position;
                case ViewPager pager:
                    pager.CurrentItem = position;
                    return pager.CurrentItem == position;
                default:
                    return false;
            }
        }

        /// <summary>Every view on screen, indented by depth: id, type, text and state.</summary>
        static void Dump()
        {
            foreach (var view in Device.VisibleViews())
            {
                var parent = view.Parent;
                bool row = parent is AdapterView;
                if (view.Id == 0 && !row && !(view is TextView text && text.Text.Length > 0))
                {
                    continue;
                }
                int depth = 0;
                for (; parent != null; parent = parent.Parent)
                {
                    depth++;
                }
                string line = new string(' ', depth) + (row ? "row " : "") + (view.Id == 0 ? "-" : Device.IdName(view.Id) ?? view.Id.ToString()) + " " + view.GetType().Name;
                switch (view)
                {
                    case TextView t when t.Text.Length > 0:
                        line += " \"" + t.Text.Replace("\n", "\\n") + "\"";
                        break;
                    case ProgressBar p:
                        line += " progress=" + p.Progress;
                        break;
                    case Spinner s:
                        line += " selected=" + s.SelectedItemPosition;
                        break;
                    case NumberPicker n:
                        line += " value=" + n.Value;
                        break;
                    case RangeSliderControl r:
                        line += " range=" + r.GetSelectedMinValue() + ".." + r.GetSelectedMaxValue();
                        break;
                    case ListView l:
                        line += " rows=" + l.ChildCount;
                        break;
                    case TabLayout tabs:
                        line += " tabs=" + string.Join("|", Enumerable.Range(0, tabs.TabCount).Select(i => tabs.GetTabAt(i).Text)) + " selected=" + tabs.SelectedTabPosition;
                        break;
                }
                if (view is CompoundButton c && c.Checked || view is CheckableImageButton b && b.Checked)
                {
                    line += " checked";
                }
                Device.Print(view.Enabled ? line : line + " disabled");
            }
        }
    }

    /// <summary>
    /// The touch screen: MonoGame's desktop window does not turn the mouse into touches itself, so
    /// in each game update the left button and the pointer go to the TouchPanel as a mouse touch
    /// (which it takes since EnableMouseTouchPoint is set), before the game reads the TouchPanel.
    /// Fingers given to Play go there too, one frame of them each update.
    /// </summary>
    public sealed class MouseFinger : GameComponent
    {
        static readonly MethodInfo AddEvent = typeof(TouchPanel).GetMethod("AddEvent", BindingFlags.NonPublic | BindingFlags.Static, new[] { typeof(int), typeof(TouchLocationState), typeof(Vector2), typeof(bool) });

        readonly ConcurrentQueue<Action> frames = new ConcurrentQueue<Action>();
        bool down;

        public MouseFinger(Game game) : base(game)
        {
            // The screen the touches are scaled to: the phone's, as big as the window.
            TouchPanel.DisplayWidth = Device.WidthPixels;
            TouchPanel.DisplayHeight = Device.HeightPixels;
            TouchPanel.EnableMouseTouchPoint = true;
        }

        public override void Update(GameTime gameTime)
        {
            bool pressed = (SDL_GetMouseState(out int x, out int y) & 1) != 0;
            if (pressed || down)
            {
                var state = !down ? TouchLocationState.Pressed : pressed ? TouchLocationState.Moved : TouchLocationState.Released;
                AddEvent.Invoke(null, new object[] { 1, state, new Vector2(x, y), true });
            }
            down = pressed;
            if (frames.TryDequeue(out var frame))
            {
                frame();
            }
        }

        /// <summary>
        /// Plays touches (id, state, position in screen pixels), one frame of them each update; the
        /// task ends an update after the last frame, once the game has read it.
        /// </summary>
        public Task Play(params (int Id, TouchLocationState State, Vector2 Position)[][] touches)
        {
            var played = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            foreach (var frame in touches)
            {
                frames.Enqueue(() => Array.ForEach(frame, t => AddEvent.Invoke(null, new object[] { t.Id, t.State, t.Position, false })));
            }
            frames.Enqueue(played.SetResult);
            return played.Task;
        }

        /// <summary>Two fingers level with <paramref name="centre"/>, pressed <paramref name="from"/> pixels apart, moved over ten frames until <paramref name="to"/> apart, then lifted.</summary>
        public Task Pinch(Vector2 centre, float from, float to)
        {
            return Play(Enumerable.Range(0, 12).Select(i =>
            {
                var state = i == 0 ? TouchLocationState.Pressed : i == 11 ? TouchLocationState.Released : TouchLocationState.Moved;
                var half = new Vector2(MathHelper.Lerp(from, to, Math.Min(i, 10) / 10f) / 2, 0);
                return new[] { (2, state, centre - half), (3, state, centre + half) };
            }).ToArray());
        }

        // The pointer in the window, from SDL's events (MonoGame's Mouse asks X for the global
        // pointer, which XTest input, as from xdotool or a VNC server, does not move under Xvfb).
        [DllImport("libSDL2-2.0.so.0")]
        static extern uint SDL_GetMouseState(out int x, out int y);
    }
}
