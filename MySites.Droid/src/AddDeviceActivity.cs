/*
 * Screen for adding a device that shows a code from its view model. Once the view model is
 * attached, it loads the add_device layout and requests a code straight away. It requests a new
 * one on each press of the create button, and closes when done is pressed.
 */
using Android.App;
using Android.Content.PM;
using Android.Widget;
using PasswordHopper.ClientShared.ViewModels;
using System;

namespace MySites.Droid
{
    [Activity(Label = "Add Device", ScreenOrientation = ScreenOrientation.Portrait)]
    public class AddDeviceActivity : MvxActionBarActivity
    {
        public new AddDeviceViewModel ViewModel
        {
            get { return (AddDeviceViewModel)base.ViewModel; }
            set { base.ViewModel = value; }
        }

        protected override void OnViewModelSet()
        {
            base.OnViewModelSet();

            SetContentView(Resource.Layout.add_device);

            var createCodeButton = FindViewById<Button>(Resource.Id.createCodeButton);
            createCodeButton.Click += (sender, e) => ViewModel.GetCode();

            // Requested on open as well, so a code is already shown before the user presses
            // anything.
            ViewModel.GetCode();

            var doneButton = FindViewById<Button>(Resource.Id.doneButton);
            doneButton.Click += OnDone;
        }

        private void OnDone(object sender, EventArgs e)
        {
            Finish();
        }
    }
}
