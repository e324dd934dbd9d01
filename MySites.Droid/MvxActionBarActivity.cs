using Cirrious.MvvmCross.Droid.Views;

namespace MySites.Droid
{
    /// <summary>
    /// The base of the app's activities: an MvvmCross activity with the action bar.
    /// </summary>
    public class MvxActionBarActivity : MvxActivity
    {
    }
}
