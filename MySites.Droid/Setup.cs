/*
 * Prepares the Android app once MvvmCross setup reaches its last step. It builds a PasswordService
 * from the app's files folder and the sync server string resource, registers it as the
 * IPasswordService singleton, and passes it to AppContext with a new TimeoutHeap and a message
 * callback that shows a long toast.
 */
using System;
using Android.Content;
using Android.Widget;
using Cirrious.CrossCore;
using Cirrious.MvvmCross.Droid.Platform;
using CrossPlatformRuntime;
using PasswordHopper.ClientShared;
using AppContext = PasswordHopper.ClientShared.ViewModels.AppContext;

namespace MySites.Droid
{
    /// <summary>
    /// Builds the password service over the app's database and the sync server setting, and
    /// hands it to the view models.
    /// </summary>
    public class Setup : MvxAndroidSetup
    {
        public Setup(Context applicationContext)
            : base(applicationContext)
        {
        }

        protected override void InitializeLastChance()
        {
            // The files folder and the URL come from the application context, which is available
            // by this late setup step.
            var service = new PasswordService(ApplicationContext.FilesDir.AbsolutePath, ApplicationContext.GetString(Resource.String.syncServerUrl));
            Mvx.RegisterSingleton<IPasswordService>(service);

            Action<string> showMessage = message => Toast.MakeText(ApplicationContext, message, ToastLength.Long).Show();
            // Only failed syncs raise a toast. A successful sync shows nothing.
            service.SyncCompleted += (sender, e) => { if (!e.Succeeded) showMessage(ErrorStrings.Get(ErrorCode.SyncFailed)); };
            AppContext.Initialize(new TimeoutHeap(), service, showMessage);
        }
    }
}
