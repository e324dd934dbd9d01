/*
 * Main launcher screen that ties the password and favorites view models to the action bar, a
 * favorites drawer and a set of menu actions. OnViewModelSet loads the layout and wires button,
 * drawer and view-model events, and OnCreate sets up the drawer toggle. OnCreateOptionsMenu caches
 * the menu items, which OnPasswordsPropertyChanged then shows, hides or retitles as the password
 * state changes. Menu picks either call the view model or copy values to the clipboard. OnDestroy
 * removes the app-wide selection handler and detaches the password view model. The file also holds
 * the drawer toggle that retitles the action bar, and the MvvmCross value converters.
 */
using System;
using System.ComponentModel;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.OS;
using Android.Support.V4.App;
using Android.Support.V4.Widget;
using Android.Views;
using Android.Widget;
using Cirrious.CrossCore.Converters;
using Cirrious.MvvmCross.Droid.Views;
using Cirrious.MvvmCross.ViewModels;
using PasswordHopper.ClientShared.ViewModels;
using PasswordHopper.Core;
using System.Globalization;
using AppContext = PasswordHopper.ClientShared.ViewModels.AppContext;

namespace MySites.Droid
{
    [Activity(Label = "My Sites", MainLauncher = true, ScreenOrientation = ScreenOrientation.Portrait)]
    public class Main : MvxActionBarActivity
    {
        private TextView clearFilterText;
        private TextView addDefaultSitesText;
        private FavoritesMenuDrawerToggle drawerToggle;
        private IMenuItem openSiteMenuItem;
        private IMenuItem saveMenuItem;
        private IMenuItem copyPasswordMenuItem;
        private IMenuItem copyUserNameMenuItem;
        private IMenuItem copyMenuItem;
        private IMenuItem toggleShowPasswordMenuItem;
        /// <summary>
        /// Kept in a field because the same delegate instance must be passed when it is removed
        /// from AppContext.PasswordSelected in OnDestroy.
        /// </summary>
        private Action<PasswordInfo> passwordSelectedHandler;

        public new MainViewModel ViewModel
        {
            get { return (MainViewModel)base.ViewModel; }
            set { base.ViewModel = value; }
        }

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            // Starts with the text for opening the favorites menu, which matches a closed drawer;
            // the drawer toggle swaps it on each open and close.
            ActionBar.SetTitle(Resource.String.favoritesMenuOpenText);

            // Looks the drawer up in the content view, so the main layout must already be set by
            // the time base.OnCreate returns.
            var drawer = FindViewById<DrawerLayout>(Resource.Id.drawer_layout);
            drawerToggle = new FavoritesMenuDrawerToggle(
                this,
                drawer,
                Resource.Drawable.ic_drawer,
                Resource.String.favoritesMenuOpenText,
                Resource.String.favoritesMenuCloseText);
            // Aligns the toggle's indicator with the drawer's current open or closed state.
            drawerToggle.SyncState();
            drawer.SetDrawerListener(drawerToggle);

            ActionBar.SetDisplayHomeAsUpEnabled(true);
            ActionBar.SetHomeButtonEnabled(true);

            drawerToggle.DrawerIndicatorEnabled = true;
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            // The found items are kept in fields so that later password changes can update them
            // without a menu reference.
            new MenuInflater(ApplicationContext).Inflate(Resource.Menu.main, menu);

            copyMenuItem = menu.FindItem(Resource.Id.action_copy);
            copyPasswordMenuItem = menu.FindItem(Resource.Id.action_copy_password);
            copyUserNameMenuItem = menu.FindItem(Resource.Id.action_copy_user_name);
            openSiteMenuItem = menu.FindItem(Resource.Id.action_open_site);
            saveMenuItem = menu.FindItem(Resource.Id.action_save);
            toggleShowPasswordMenuItem = menu.FindItem(Resource.Id.action_toggle_show_password);

            // Applies the current password state to the freshly found items; the handler ignores
            // its null arguments.
            OnPasswordsPropertyChanged(null, null);

            return true;
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // The toggle gets the first look, so the home button opens or closes the drawer
            // instead of reaching the switch.
            if (drawerToggle.OnOptionsItemSelected(item))
            {
                return true;
            }

            switch(item.ItemId)
            {
                case Resource.Id.action_copy_password:
                    var clipboardService = (ClipboardManager)GetSystemService(Context.ClipboardService);
                    clipboardService.PrimaryClip = ClipData.NewPlainText("password", ViewModel.Passwords.HashedPassword);
                    break;

                case Resource.Id.action_copy_user_name:
                    var clipboardService2 = (ClipboardManager)GetSystemService(Context.ClipboardService);
                    clipboardService2.PrimaryClip = ClipData.NewPlainText("user name", ViewModel.Passwords.UserName);
                    break;

                case Resource.Id.action_open_site:
                    var intent = new Intent(Intent.ActionView, Android.Net.Uri.Parse("http://" + ViewModel.Passwords.Domain));
                    StartActivity(intent);
                    break;

                case Resource.Id.action_save:
                    ViewModel.Passwords.Save();
                    break;

                case Resource.Id.action_clear:
                    ViewModel.Passwords.Clear();
                    break;

                case Resource.Id.action_settings:
                    ViewModel.NavigateTo<SettingsViewModel>();
                    break;

                case Resource.Id.action_open_favorites:
                    // Opens the same drawer that the home button toggles, sliding it in from the
                    // start edge.
                    FindViewById<DrawerLayout>(Resource.Id.drawer_layout).OpenDrawer((int) GravityFlags.Start);
                    break;

                case Resource.Id.action_toggle_show_password:
                    ViewModel.Passwords.ToggleShowHide();
                    break;
            }

            // Every item, including ids not listed in the switch, is reported as handled.
            return true;
        }

        protected override void OnViewModelSet()
        {
            base.OnViewModelSet();

            SetContentView(Resource.Layout.main);

            var toggleSpecialCharacterRequirementButton = FindViewById<Button>(Resource.Id.toggleSpecialCharacterRequirementButton);
            toggleSpecialCharacterRequirementButton.Click += OnToggleSpecialCharacterRequirement;

            // The handler closes the drawer and empties the filter text after a favorite is
            // picked; because both touch views, the work is posted to the UI thread.
            passwordSelectedHandler = info =>
            {
                RunOnUiThread(() =>
                {
                    var drawer = FindViewById<DrawerLayout>(Resource.Id.drawer_layout);
                    drawer.CloseDrawers();
                    ClearFilter(null, null);
                });
            };
            AppContext.PasswordSelected += passwordSelectedHandler;

            addDefaultSitesText = FindViewById<TextView>(Resource.Id.addDefaultSitesText);
            clearFilterText = FindViewById<TextView>(Resource.Id.clearFilterText);
            addDefaultSitesText.Click += AddDefaultSites;
            clearFilterText.Click += ClearFilter;

            // Listens to the favorites collection itself, so the prompts follow its Count; the
            // direct call after it sets their initial state.
            ViewModel.Favorites.Favorites.PropertyChanged += OnFavoritesCollectionPropertyChanged;
            OnFavoritesCollectionPropertyChanged(null, null);

            // The menu items may not exist yet at this point; OnCreateOptionsMenu runs the same
            // handler once they do.
            ViewModel.Passwords.PropertyChanged += OnPasswordsPropertyChanged;
        }

        /// <summary>
        /// The app-wide event outlives this activity, so its handlers are removed here.
        /// </summary>
        protected override void OnDestroy()
        {
            AppContext.PasswordSelected -= passwordSelectedHandler;
            ViewModel.Passwords.Detach();
            base.OnDestroy();
        }

        private void OnFavoritesCollectionPropertyChanged(object sender, EventArgs e)
        {
            // Both prompts start hidden and at most one is shown: with no favorites and an empty
            // filter the add-default-sites prompt appears, and with no favorites under a non-empty
            // filter the clear-filter prompt appears instead.
            clearFilterText.Visibility = ViewStates.Gone;
            addDefaultSitesText.Visibility = ViewStates.Gone;

            if (ViewModel.Favorites.Favorites.Count == 0)
            {
                if (string.IsNullOrEmpty(ViewModel.Favorites.FilterText))
                {
                    addDefaultSitesText.Visibility = ViewStates.Visible;
                }
                else
                {
                    clearFilterText.Visibility = ViewStates.Visible;
                }
            }
        }

        /// <summary>
        /// Can run before OnCreateOptionsMenu has cached the items, and then they are all null.
        /// </summary>
        private void OnPasswordsPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var passwords = ViewModel.Passwords;
            // A site counts only when the domain is both valid and non-empty; this decides whether
            // save and open are offered.
            var hasSite = passwords.DomainValid && !string.IsNullOrEmpty(passwords.Domain);
            var hasPassword = !string.IsNullOrEmpty(passwords.HashedPassword);
            var hasUserName = !string.IsNullOrEmpty(passwords.UserName);

            // All of these items are assigned together in OnCreateOptionsMenu, so a non-null
            // copyMenuItem stands for the others too.
            if (copyMenuItem != null)
            {
                copyPasswordMenuItem.SetVisible(hasPassword);
                copyUserNameMenuItem.SetVisible(hasUserName);
                // The copy submenu stays visible while either value can be copied.
                copyMenuItem.SetVisible(hasPassword || hasUserName);
                saveMenuItem.SetVisible(hasSite);
                openSiteMenuItem.SetVisible(hasSite);
                if (hasSite)
                {
                    // For example, a Domain of "example.com" gives the title "Go to example.com".
                    openSiteMenuItem.SetTitle("Go to " + passwords.Domain);
                }
            }

            // The title names the action a tap will take, so while passwords are showing it offers
            // to mask them.
            if (passwords.IsShowingPassword)
            {
                toggleShowPasswordMenuItem?.SetTitle("Mask passwords");
            }
            else
            {
                toggleShowPasswordMenuItem?.SetTitle("Unmask passwords");
            }
        }

        private void OnToggleSpecialCharacterRequirement(object sender, EventArgs e)
        {
            SpecialCharacterRequirement newRequirement;

            // Cycles None to One to Symbol and back to None; any other value throws.
            switch (ViewModel.Passwords.SpecialCharacterRequirement)
            {
                case SpecialCharacterRequirement.None:
                    newRequirement = SpecialCharacterRequirement.One;
                    break;
                case SpecialCharacterRequirement.Symbol:
                    newRequirement = SpecialCharacterRequirement.None;
                    break;
                case SpecialCharacterRequirement.One:
                    newRequirement = SpecialCharacterRequirement.Symbol;
                    break;
                default:
                    throw new Exception();
            }

            ViewModel.Passwords.SpecialCharacterRequirement = newRequirement;
        }

        /// <summary>
        /// Also called by the PasswordSelected handler with null arguments, which it does not use.
        /// </summary>
        private void ClearFilter(object sender, EventArgs e)
        {
            ViewModel.Favorites.FilterText = string.Empty;
        }

        private void AddDefaultSites(object sender, EventArgs e)
        {
            ViewModel.Favorites.AddPopularSites();
        }
    }

    /// <summary>
    /// Drawer toggle that keeps the action bar title in step with the drawer: it shows the open
    /// text while closed and the close text while open.
    /// </summary>
    public class FavoritesMenuDrawerToggle : ActionBarDrawerToggle
    {
        private readonly ActionBar actionBar;

        public FavoritesMenuDrawerToggle(
            Activity activity, 
            DrawerLayout drawer, 
            int imageResource, 
            int openResource, 
            int closeResource)
            : base(activity, drawer, imageResource, openResource, closeResource)
        {
            // Keeps the activity's action bar so the drawer callbacks can retitle it.
            actionBar = activity.ActionBar;
        }

        public override void OnDrawerClosed(View drawerView)
        {
            base.OnDrawerClosed(drawerView);
            actionBar.SetTitle(Resource.String.favoritesMenuOpenText);
        }

        public override void OnDrawerOpened(View drawerView)
        {
            base.OnDrawerOpened(drawerView);
            actionBar.SetTitle(Resource.String.favoritesMenuCloseText);
        }
    }

    /// <summary>
    /// Offsets lengths by 6 for the bound control: a length of 12 shows as 6, and 6 converts back
    /// to 12, so a control value of 0 stands for length 6.
    /// </summary>
    public class PasswordLengthConverter : MvxValueConverter<int, int>
    {
        protected override int Convert(int value, Type targetType, object parameter, CultureInfo cultureInfo)
        {
            return value - 6;
        }

        protected override int ConvertBack(int value, Type targetType, object parameter, CultureInfo culture)
        {
            return value + 6;
        }
    }

    /// <summary>
    /// Builds a favicon request address by appending the domain to a fixed query string; a null
    /// value leaves only the fixed part, since concatenating null adds nothing.
    /// </summary>
    public class DomainUrlConverter : MvxValueConverter<string, string>
    {
        protected override string Convert(string value, Type targetType, object parameter, CultureInfo cultureInfo)
        {
            return "http://api.sites.example/favicon?foreground=light&domain=" + value;
        }
    }

    /// <summary>
    /// Maps true to Visible and false to Gone, so hidden views take no layout space.
    /// </summary>
    public class BooleanToVisibilityConverter : MvxValueConverter<bool, ViewStates>
    {
        protected override ViewStates Convert(bool value, Type targetType, object parameter, CultureInfo culture)
        {
            return value ? ViewStates.Visible : ViewStates.Gone;
        }
    }

    /// <summary>
    /// Negates the input and reuses the base mapping, so true gives Gone and false gives Visible.
    /// </summary>
    public class InverseBooleanToVisibilityConverter : BooleanToVisibilityConverter
    {
        protected override ViewStates Convert(bool value, Type targetType, object parameter, CultureInfo culture)
        {
            return base.Convert(!value, targetType, parameter, culture);
        }
    }
}
