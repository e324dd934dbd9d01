// The console "device": plays Android for one app. It has one main thread, an activity stack, the
// app's resources and a clipboard, and takes the user's commands a line at a time:
//   show | tap ID[#N] | type ID[#N] TEXT | menu ID | home | back | wait MS | quit
// Toasts, started intents and the clipboard are printed when they happen.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Support.V4.Widget;
using Android.Views;
using Android.Widget;

namespace AndroidDevice
{
    public class Device
    {
        private readonly List<Activity> stack = new List<Activity>();
        private readonly Assembly app;
        private readonly TextWriter output;

        /// <summary>
        /// Makes the device for the app's assembly, whose Resources folder lies beside it, with
        /// its data in dataFolder.
        /// </summary>
        public Device(Assembly app, string dataFolder, TextWriter output)
        {
            this.app = app;
            this.output = output;
            DataFolder = Path.GetFullPath(dataFolder);
            Directory.CreateDirectory(DataFolder);
            Resources = new ResourceTable(app.GetTypes().First(t => t.Name == "Resource" && !t.IsNested), Path.Combine(Path.GetDirectoryName(app.Location), "Resources"));
            MainThread = new Looper(e => Print("crash: " + e.GetBaseException().GetType().Name + ": " + e.GetBaseException().Message));
            Current = this;
            Application.Context = new Application();
            Application.SynchronizationContext = MainThread;
        }

        public static Device Current { get; private set; }
        public string DataFolder { get; private set; }
        public ResourceTable Resources { get; private set; }
        public Looper MainThread { get; private set; }
        internal ClipData Clip { get; set; }

        public Activity Top
        {
            get { lock (stack) return stack.LastOrDefault(); }
        }

        /// <summary>
        /// Starts the activity marked MainLauncher.
        /// </summary>
        public void Start()
        {
            var launcher = app.GetTypes().First(t => t.GetCustomAttributes<ActivityAttribute>().Any(a => a.MainLauncher));
            StartActivity(new Intent(Application.Context, launcher));
        }

        public void RunConsole(TextReader input, bool echo)
        {
            Start();
            string line;
            while ((line = input.ReadLine()) != null)
            {
                if (echo) Print("> " + line);
                if (!Execute(line)) break;
            }
            MainThread.Quit();
        }

        /// <summary>
        /// Runs one command; false once the user quits or the app has closed.
        /// </summary>
        public bool Execute(string line)
        {
            var words = line.Trim().Split(new[] { ' ' }, 3);
            try
            {
                switch (words[0])
                {
                    case "":
                        return true;
                    case "quit":
                        return false;
                    case "wait":
                        Thread.Sleep(int.Parse(words[1]));
                        return true;
                }
                MainThread.Invoke(() => Command(words));
            }
            catch (Exception e)
            {
                var typo = e is InvalidOperationException || e is FormatException || e is IndexOutOfRangeException;
                Print((typo ? "error: " : "crash: ") + e.Message);
            }
            MainThread.Invoke(() => { });
            return Top != null;
        }

        internal void Print(string line)
        {
            lock (output)
            {
                output.WriteLine(line);
                output.Flush();
            }
        }

        internal void StartActivity(Intent intent)
        {
            // An intent without a component is only printed here, and nothing starts. Android
            // resolves such an implicit intent to an activity that handles its action and data, or
            // throws ActivityNotFoundException when none does.
            if (intent.Component == null)
            {
                Print("intent: " + intent.Action + " " + intent.Data);
                return;
            }
            MainThread.Post(() =>
            {
                var activity = (Activity)Activator.CreateInstance(intent.Component);
                lock (stack) stack.Add(activity);
                activity.Create();
            });
        }

        internal void Finish(Activity activity)
        {
            lock (stack)
            {
                if (stack.Remove(activity)) MainThread.Post(activity.Destroy);
                // When the last activity finishes, Android shows the launcher. Here a line is
                // printed instead, and Execute then returns false because Top is null.
                if (stack.Count == 0) Print("app closed");
            }
        }

        private void Command(string[] words)
        {
            var top = Top;
            if (top == null) throw new InvalidOperationException("no screen is open");
            var argument = words.Length > 1 ? words[1] : string.Empty;
            switch (words[0])
            {
                case "show":
                    Show(top);
                    break;
                case "tap":
                    FindView(top, argument).PerformClick();
                    break;
                case "type":
                    var view = FindView(top, argument);
                    var text = words.Length > 2 ? words[2] : string.Empty;
                    if (view is SeekBar) ((SeekBar)view).Progress = int.Parse(text);
                    else ((TextView)view).Text = text;
                    break;
                case "menu":
                    var item = Items(top).FirstOrDefault(i => i.IsShown && i.ItemId == Resources.IdOf(argument));
                    if (item == null) throw new InvalidOperationException("no menu item " + argument + " is shown");
                    top.OnOptionsItemSelected(item);
                    break;
                case "home":
                    if (!top.ActionBar.HomeButtonEnabled) throw new InvalidOperationException("this screen has no home button");
                    top.OnOptionsItemSelected(new Android.Views.MenuItem(Android.Resource.Id.Home, "home", null));
                    break;
                case "back":
                    var drawer = top.ContentView == null ? null : top.ContentView.SelfAndDescendants().OfType<DrawerLayout>().FirstOrDefault(d => d.IsOpen);
                    if (drawer != null) drawer.CloseDrawers();
                    else top.Finish();
                    break;
                default:
                    throw new InvalidOperationException("unknown command " + words[0]);
            }
        }

        private void Show(Activity top)
        {
            Print("[" + top.ActionBar.Title + "]");
            foreach (var shown in Walk(top.ContentView, 0).Where(s => s.Item1.Id != 0))
            {
                var view = shown.Item1;
                var state = view.Visibility == ViewStates.Visible ? string.Empty : " (" + view.Visibility.ToString().ToLowerInvariant() + ")";
                Print(new string(' ', 2 * shown.Item2) + Resources.NameOf(view.Id) + ": " + view.Describe() + state);
            }
            var items = Items(top).Where(i => i.IsShown).Select(i => Resources.NameOf(i.ItemId) + " \"" + i.Title + "\"");
            if (top.OptionsMenu != null) Print("menu: " + string.Join(", ", items));
        }

        private IEnumerable<Android.Views.MenuItem> Items(Activity top)
        {
            var menu = top.OptionsMenu as Android.Views.Menu;
            return menu == null ? Enumerable.Empty<Android.Views.MenuItem>() : menu.Items;
        }

        /// <summary>
        /// ID or ID#N: the Nth shown and visible view with that id, counted from 1.
        /// </summary>
        private View FindView(Activity top, string reference)
        {
            var parts = reference.Split('#');
            var id = Resources.IdOf(parts[0]);
            var view = Walk(top.ContentView, 0).Select(s => s.Item1)
                .Where(v => v.Id == id && v.Visibility == ViewStates.Visible)
                .ElementAtOrDefault(parts.Length > 1 ? int.Parse(parts[1]) - 1 : 0);
            if (view == null) throw new InvalidOperationException("no view " + reference + " is shown");
            return view;
        }

        /// <summary>
        /// The views as the screen shows them: not inside a hidden view, nor in a closed drawer.
        /// </summary>
        private static IEnumerable<Tuple<View, int>> Walk(View view, int depth)
        {
            if (view == null) yield break;
            yield return Tuple.Create(view, depth);
            if (view.Visibility != ViewStates.Visible) yield break;
            var drawer = view as DrawerLayout;
            foreach (var child in view.Children.ToList())
            {
                if (drawer != null && !drawer.IsOpen && child == drawer.DrawerView) continue;
                foreach (var shown in Walk(child, depth + 1)) yield return shown;
            }
        }
    }

    /// <summary>
    /// The main thread: runs posted actions one at a time, and is their SynchronizationContext,
    /// so awaits on it resume there.
    /// </summary>
    public class Looper : SynchronizationContext
    {
        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        private readonly Thread thread;
        private readonly Action<Exception> crashed;

        public Looper(Action<Exception> crashed)
        {
            this.crashed = crashed;
            thread = new Thread(Loop) { IsBackground = true, Name = "main" };
            thread.Start();
        }

        public bool IsCurrent
        {
            get { return Thread.CurrentThread == thread; }
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            Post(() => d(state));
        }

        public void Post(Action action)
        {
            try
            {
                queue.Add(action);
            }
            catch (InvalidOperationException)
            {
                // The device has quit: nothing runs any more.
            }
        }

        public void Run(Action action)
        {
            if (IsCurrent) action();
            else Post(action);
        }

        /// <summary>
        /// Runs the action on the main thread and waits for it; its exception is thrown here.
        /// </summary>
        public void Invoke(Action action)
        {
            if (IsCurrent)
            {
                action();
                return;
            }
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Post(() =>
                {
                    try { action(); }
                    catch (Exception e) { error = e; }
                    finally { done.Set(); }
                });
                if (!done.Wait(TimeSpan.FromSeconds(30))) throw new TimeoutException("The main thread did not answer.");
            }
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        public void Quit()
        {
            queue.CompleteAdding();
        }

        private void Loop()
        {
            SetSynchronizationContext(this);
            foreach (var action in queue.GetConsumingEnumerable())
            {
                // An exception from a posted action goes to the crashed callback, and the loop
                // goes on with the next action. On Android, an uncaught exception on the main
                // thread ends the app's process.
                try { action(); }
                catch (Exception e) { crashed(e); }
            }
        }
    }

    /// <summary>
    /// The app's resources: ids from its Resource class, files from its Resources folder.
    /// </summary>
    public class ResourceTable
    {
        private readonly string folder;
        private readonly Dictionary<int, string> paths = new Dictionary<int, string>();
        private readonly Dictionary<int, string> names = new Dictionary<int, string>();
        private readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        private readonly Dictionary<string, string> strings;

        public ResourceTable(Type resourceClass, string folder)
        {
            this.folder = folder;
            foreach (var kind in resourceClass.GetNestedTypes())
            {
                foreach (var field in kind.GetFields().Where(f => f.IsLiteral))
                {
                    var id = (int)field.GetValue(null);
                    var kindName = kind.Name.ToLowerInvariant();
                    paths[id] = Path.Combine(folder, kindName, field.Name + ".xml");
                    names[id] = field.Name;
                    ids[kindName + "/" + field.Name] = id;
                }
            }
            // Only Resources/values/strings.xml is read, with no configuration qualifiers. Android
            // merges every file in the values folders and picks the variant for the device's
            // locale and configuration.
            strings = XDocument.Load(Path.Combine(folder, "values", "strings.xml")).Root.Elements("string")
                .ToDictionary(e => (string)e.Attribute("name"), e => e.Value);
        }

        public string PathOf(int id)
        {
            return paths[id];
        }

        public string NameOf(int id)
        {
            string name;
            return names.TryGetValue(id, out name) ? name : id.ToString();
        }

        public string GetString(int id)
        {
            // A name with no string gives a KeyNotFoundException here. Android's
            // Resources.GetString throws Resources.NotFoundException instead.
            return strings[names[id]];
        }

        /// <summary>
        /// The id of "@+id/name", "@id/name", "@layout/name" and so on; a bare name is a view's.
        /// </summary>
        public int IdOf(string reference)
        {
            int id;
            var key = reference.TrimStart('@', '+');
            if (!ids.TryGetValue(key.Contains("/") ? key : "id/" + key, out id))
            {
                throw new InvalidOperationException("no id is named " + reference);
            }
            return id;
        }

        /// <summary>
        /// "@string/name" is that string; any other text stands for itself.
        /// </summary>
        public string Text(string value)
        {
            return value != null && value.StartsWith("@string/") ? strings[value.Substring(8)] : value;
        }
    }
}
