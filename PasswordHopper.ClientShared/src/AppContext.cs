using System;
using PasswordHopper.Core;

namespace PasswordHopper.ClientShared.ViewModels
{
    /// <summary>
    /// Contains all the top-level objects and services that the user interface needs to operate.
    /// </summary>
    public static class AppContext
    {
        /// <summary>
        /// Raised to let the View know which password info the user wants to see.
        /// </summary>
        public static event Action<PasswordInfo> PasswordSelected;

        /// <summary>
        /// Called once, when we launch.
        /// </summary>
        public static void Initialize(
            CrossPlatformRuntime.TimeoutHeap timeoutWheel,
            IPasswordService passwordService,
            Action<string> showMessage)
        {
            // Stored before the timers are scheduled, because the timer callbacks and view models
            // read these properties.
            Timer = timeoutWheel;
            PasswordService = passwordService;
            ShowMessage = showMessage;

            // The interval is never cancelled, so syncing repeats every minute for the rest of the
            // app's life.
            Timer.SetInterval(TimeSpan.FromMinutes(1), () => passwordService.Sync());

            // Sync once more a few seconds after startup.
            Timer.SetTimeout(TimeSpan.FromSeconds(5), () => passwordService.Sync());
        }

        public static void RaisePasswordSelected(PasswordInfo info)
        {
            // The snapshot copy protects against a handler removed between these lines.
            var handler = PasswordSelected;
            if (handler != null) handler(info);
        }

        /// <summary>
        /// All three properties stay null until Initialize runs, so anything reading them first
        /// gets null.
        /// </summary>
        public static IPasswordService PasswordService { get; private set; }

        public static Action<string> ShowMessage { get; private set; }

        public static CrossPlatformRuntime.TimeoutHeap Timer { get; private set; }
    }
}
