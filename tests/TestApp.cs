using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Android.App;
using Android.Views;
using Android.Widget;
using AndroidDevice;
using Cirrious.CrossCore;
using Cirrious.MvvmCross.Droid.Platform;
using MySites.Droid;
using PasswordHopper.ClientShared;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MySites.Tests
{
    /// <summary>
    /// The app on a console device of its own, with a fresh data folder, and the sync server at
    /// the app's server setting, started once for all tests.
    /// </summary>
    public sealed class TestApp : IDisposable
    {
        public static readonly string ServerUrl = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "values", "strings.xml"))
            .Root.Elements("string").Single(e => (string)e.Attribute("name") == "syncServerUrl").Value;

        static TestApp()
        {
            SyncServer.SyncServerApp.Build(new[] { "--urls", ServerUrl, "--Logging:LogLevel:Default=Warning" }).StartAsync().Wait();
        }

        public readonly StringWriter Output = new StringWriter();
        public readonly Device Device;

        public TestApp()
        {
            Device = new Device(typeof(Main).Assembly, NewFolder(), Output);
        }

        public IPasswordService Service
        {
            get { return Mvx.Resolve<IPasswordService>(); }
        }

        public static string NewFolder()
        {
            return Path.Combine(Path.GetTempPath(), "mysites-tests", Guid.NewGuid().ToString("N"));
        }

        /// <summary>
        /// A second device's service, in the same group as this one's.
        /// </summary>
        public static PasswordService OtherDevice(string joinCode)
        {
            var other = new PasswordService(NewFolder(), ServerUrl);
            other.JoinCircleAsync(joinCode).Wait();
            return other;
        }

        /// <summary>
        /// Starts the app at its launcher activity.
        /// </summary>
        public TestApp Start()
        {
            Device.Start();
            Ui(() => { });
            return this;
        }

        /// <summary>
        /// Runs the app's Setup without starting an activity.
        /// </summary>
        public TestApp Setup()
        {
            Ui(() => MvxAndroidSetup.EnsureInitialized(Application.Context, typeof(Main).Assembly));
            return this;
        }

        public void Run(params string[] commands)
        {
            foreach (var command in commands)
            {
                Device.Execute(command);
            }
        }

        public T Ui<T>(Func<T> function)
        {
            var result = default(T);
            Device.MainThread.Invoke(() => result = function());
            return result;
        }

        public void Ui(Action action)
        {
            Device.MainThread.Invoke(action);
        }

        public string Text(int id)
        {
            return Ui(() => Device.Top.FindViewById<TextView>(id).Text);
        }

        public bool Shown(int id)
        {
            return Ui(() => Device.Top.FindViewById<View>(id).Visibility == ViewStates.Visible);
        }

        /// <summary>
        /// Waits up to ten seconds for the condition, checked on the main thread.
        /// </summary>
        public void WaitFor(Func<bool> condition)
        {
            Until(() => Ui(condition), () => "Still waiting. The device printed:\n" + Output);
        }

        public static void Until(Func<bool> condition, Func<string> whatHappened = null)
        {
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline) throw new TimeoutException(whatHappened == null ? null : whatHappened());
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            Device.MainThread.Quit();
        }
    }
}
