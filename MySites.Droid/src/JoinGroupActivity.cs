/*
 * Screen for joining a group that closes itself once the password service settings report a circle
 * id. After the layout is set, it subscribes to the settings' property changes. Each change is
 * checked on the UI thread. The first change that shows HasCircleId as true detaches the handler
 * and finishes the activity.
 */
using System.ComponentModel;
using Android.App;
using Android.Content.PM;
using Cirrious.CrossCore;
using PasswordHopper.ClientShared;
using PasswordHopper.ClientShared.ViewModels;

namespace MySites.Droid
{
    [Activity(Label = "Join Group", ScreenOrientation = ScreenOrientation.Portrait)]
    public class JoinGroupActivity : MvxActionBarActivity
    {
        /// <summary>
        /// Kept in a field so OnDestroy can detach from the same settings object the handler was
        /// added to.
        /// </summary>
        private IPasswordServiceSettings settingsService;

        public new JoinGroupViewModel ViewModel
        {
            get { return (JoinGroupViewModel)base.ViewModel; }
            set { base.ViewModel = value; }
        }

        protected override void OnViewModelSet()
        {
            base.OnViewModelSet();

            SetContentView(Resource.Layout.join_group);

            var repository = Mvx.Resolve<IPasswordService>();

            settingsService = repository.Settings;
            settingsService.PropertyChanged += OnSettingChanged;
        }

        /// <summary>
        /// Leaving with back also detaches, so the shared settings do not keep this screen.
        /// </summary>
        protected override void OnDestroy()
        {
            settingsService.PropertyChanged -= OnSettingChanged;
            base.OnDestroy();
        }

        private void OnSettingChanged(object sender, PropertyChangedEventArgs e)
        {
            RunOnUiThread(() =>
                {
                    // Only the HasCircleId change counts, and only when the new value is true;
                    // every other property change is ignored.
                    if (e.PropertyName == "HasCircleId" && settingsService.HasCircleId)
                    {
                        // Detached before Finish so that no later setting change reaches this
                        // handler and calls Finish again while the activity closes.
                        settingsService.PropertyChanged -= OnSettingChanged;
                        Finish();
                    }
                });
        }
    }
}
