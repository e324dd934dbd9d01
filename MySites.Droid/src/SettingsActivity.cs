/*
 * Settings screen that only loads the settings layout once its view model is attached. Its
 * ViewModel property narrows the base view model to SettingsViewModel.
 */
using Android.App;
using Android.Content.PM;
using PasswordHopper.ClientShared.ViewModels;

namespace MySites.Droid
{
    [Activity(Label = "Settings", ScreenOrientation = ScreenOrientation.Portrait)]
    public class SettingsActivity : MvxActionBarActivity
    {
        public new SettingsViewModel ViewModel
        {
            get { return (SettingsViewModel)base.ViewModel; }
            set { base.ViewModel = value; }
        }

        protected override void OnViewModelSet()
        {
            base.OnViewModelSet();

            SetContentView(Resource.Layout.settings);
        }
    }
}
