// Stand-in for the Xamarin.Android members the app calls (Android.App, Android.Content, Android.OS,
// Android.Net, Java.IO): there is no Android here. Activities run on the console device
// (Device.cs), which plays Android for one app.
using System;
using System.Threading;
using AndroidDevice;

namespace Android
{
    public static class Resource
    {
        public static class Id
        {
            public const int Home = 16908332;
        }
    }
}

namespace Java.IO
{
    public class File
    {
        public File(string path)
        {
            // The path is kept as given; Java's getAbsolutePath would resolve a relative path
            // against the current directory.
            AbsolutePath = path;
        }

        public string AbsolutePath { get; private set; }
    }
}

namespace Android.OS
{
    public class Bundle
    {
    }
}

namespace Android.Net
{
    public class Uri
    {
        private readonly string text;

        private Uri(string text)
        {
            this.text = text;
        }

        public static Uri Parse(string uriString)
        {
            return new Uri(uriString);
        }

        public override string ToString()
        {
            return text;
        }
    }
}

namespace Android.Content.PM
{
    public enum ScreenOrientation
    {
        Unspecified = -1,
        Landscape = 0,
        Portrait = 1
    }
}

namespace Android.Content
{
    public class Context
    {
        public const string ClipboardService = "clipboard";

        public Context ApplicationContext
        {
            get { return Android.App.Application.Context; }
        }

        /// <summary>
        /// The device's data folder, named on its command line.
        /// </summary>
        public Java.IO.File FilesDir
        {
            get { return new Java.IO.File(Device.Current.DataFolder); }
        }

        public object GetSystemService(string name)
        {
            // Only the clipboard is offered: any other name gives null here, while Android returns
            // the matching service for known names such as connectivity.
            return name == ClipboardService ? new ClipboardManager() : null;
        }

        public void StartActivity(Intent intent)
        {
            Device.Current.StartActivity(intent);
        }

        public string GetString(int resId)
        {
            return Device.Current.Resources.GetString(resId);
        }
    }

    public class Intent
    {
        public const string ActionView = "android.intent.action.VIEW";

        public Intent(string action, Android.Net.Uri uri)
        {
            Action = action;
            Data = uri;
        }

        public Intent(Context packageContext, Type type)
        {
            // The package context is ignored and Action stays null; Android builds the component
            // from the context's package and the class.
            Component = type;
        }

        public string Action { get; private set; }
        public Android.Net.Uri Data { get; private set; }
        public Type Component { get; private set; }
    }

    public class ClipData
    {
        private ClipData(string label, string text)
        {
            Label = label;
            Text = text;
        }

        public string Label { get; private set; }
        public string Text { get; private set; }

        public static ClipData NewPlainText(string label, string text)
        {
            return new ClipData(label, text);
        }
    }

    /// <summary>
    /// The device's one clipboard; what is put there is printed.
    /// </summary>
    public class ClipboardManager
    {
        public ClipData PrimaryClip
        {
            get { return Device.Current.Clip; }
            set
            {
                Device.Current.Clip = value;
                Device.Current.Print("clipboard: " + value.Label + ": " + value.Text);
            }
        }
    }
}

namespace Android.App
{
    using Android.Content;
    using Android.Content.PM;
    using Android.OS;
    using Android.Views;

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
    }

    public class Application : Context
    {
        public static Context Context { get; internal set; }

        /// <summary>
        /// The main thread's context: posting to it runs code on the main thread.
        /// </summary>
        public static SynchronizationContext SynchronizationContext { get; internal set; }
    }

    public class ActionBar
    {
        private readonly Context context;

        internal ActionBar(Context context)
        {
            this.context = context;
        }

        public string Title { get; set; }
        internal bool HomeButtonEnabled { get; private set; }

        public void SetTitle(int resId)
        {
            Title = context.GetString(resId);
        }

        /// <summary>
        /// Ignores its argument; on Android it shows the up arrow beside the action bar's home
        /// icon.
        /// </summary>
        public void SetDisplayHomeAsUpEnabled(bool showHomeAsUp)
        {
        }

        public void SetHomeButtonEnabled(bool enabled)
        {
            HomeButtonEnabled = enabled;
        }
    }

    public class Activity : Context
    {
        private View contentView;

        public Activity()
        {
            ActionBar = new ActionBar(this);
        }

        public ActionBar ActionBar { get; private set; }
        internal IMenu OptionsMenu { get; set; }

        internal View ContentView
        {
            get { return contentView; }
        }

        /// <summary>
        /// What Android does to start an activity: OnCreate, then the options menu.
        /// </summary>
        internal void Create()
        {
            var label = (ActivityAttribute)Attribute.GetCustomAttribute(GetType(), typeof(ActivityAttribute));
            ActionBar.Title = label == null ? GetType().Name : label.Label;
            OnCreate(null);
            var menu = new Menu();
            OptionsMenu = OnCreateOptionsMenu(menu) ? menu : null;
        }

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        /// <summary>
        /// What Android does once a finished activity has left the stack.
        /// </summary>
        internal void Destroy()
        {
            OnDestroy();
        }

        protected virtual void OnDestroy()
        {
        }

        public virtual bool OnCreateOptionsMenu(IMenu menu)
        {
            return false;
        }

        public virtual bool OnOptionsItemSelected(IMenuItem item)
        {
            return false;
        }

        public virtual void SetContentView(int layoutResID)
        {
            SetContentView(new LayoutInflater(this).Inflate(layoutResID));
        }

        public void SetContentView(View view)
        {
            contentView = view;
        }

        public T FindViewById<T>(int id) where T : View
        {
            return contentView == null ? null : contentView.FindViewById<T>(id);
        }

        /// <summary>
        /// Runs at once on the main thread; from another thread it is queued there.
        /// </summary>
        public void RunOnUiThread(Action action)
        {
            Device.Current.MainThread.Run(action);
        }

        public void Finish()
        {
            Device.Current.Finish(this);
        }
    }
}
