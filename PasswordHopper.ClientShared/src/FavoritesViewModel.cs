using System;
using System.Linq;
using System.Windows.Input;
using CrossPlatformRuntime.DataStore;
using CrossPlatformRuntime.ViewModels;
using CrossPlatformRuntime.ViewModels.Databinding;
using PasswordHopper.Core;

namespace PasswordHopper.ClientShared.ViewModels
{
    /// <summary>
    /// Exposes the list of all websites stored in the password list.  Each website is a
    /// possibly-expandable item; when expanded, it will show details of all the passwords
    /// stored for that website.
    /// </summary>
    public class FavoritesViewModel : BaseViewModel
    {
        /// <summary>
        /// Typing faster than one key per 200 ms keeps pushing the refresh back, so one refresh
        /// runs after the last keystroke.
        /// </summary>
        private static readonly TimeSpan FilterRefreshTimeout = TimeSpan.FromMilliseconds(200);

        /// <summary>
        /// Holds the pending filter refresh; it is null when none is pending and is cleared by the
        /// callback when it fires.
        /// </summary>
        private IDisposable refreshTimeoutCallback;

        private readonly ObservableList<Favorite> _favorites;
        private string _filter;

        /// <summary>
        /// Initializes a FavoritesViewModel, using the password service specified.  It's possible
        /// to create multiple instances of this class.
        /// </summary>
        public FavoritesViewModel(IPasswordService service)
            : base(service)
        {
            // These handlers are never removed, so the service keeps every instance alive and
            // refreshing.
            passwordService.DataChanged += (sender, e) => RefreshFavorites();
            passwordService.SyncCompleted += (s, e) => { if (e.Succeeded) RefreshFavorites(); };

            // A null filter means every non-deleted password is listed.
            _filter = null;
            _favorites = new ObservableList<Favorite>();

            // Fills the list once at construction, without waiting for a data change or sync.
            RefreshFavorites();
            AfterInitialize();
        }

        /// <summary>
        /// Holds the list of all unique websites represented in our passwords.
        /// </summary>
        [BoundMember(BindingMode = BindingMode.OneWay)]
        public ObservableList<Favorite> Favorites { get { return _favorites; } }

        /// <summary>
        /// Work around for testing in the emulator.
        /// </summary>
        public ICommand AddPopularSitesCommand { get { return new RelayCommand(AddPopularSites); } }

        /// <summary>
        /// The user sets this to whatever they like and the website list is filtered by it.
        /// When the user sets this, we don't respond for several milliseconds so that we
        /// don't to do a whole lot of filtering while the user is still typing.
        /// </summary>
        [BoundMember]
        public string FilterText
        {
            get { return _filter; }
            set
            {
                // Is the new filter different from the current filter?  
                if (_filter != value)
                {
                    {
                        _filter = value;

                        if (refreshTimeoutCallback != null)
                        {
                            // Cancels the pending refresh so only the latest filter value triggers
                            // one.
                            refreshTimeoutCallback.Dispose();
                            refreshTimeoutCallback = null;
                        }
                        
                        refreshTimeoutCallback = AppContext.Timer.SetTimeout(FilterRefreshTimeout, () =>
                        {
                            // Cleared before refreshing so a later keystroke does not dispose a
                            // callback that has already fired.
                            refreshTimeoutCallback = null;
                            RefreshFavorites();
                        });

                        RaisePropertyChanged(() => FilterText);
                    }
                }
            }
        }

        [BoundMember]
        public void AddPopularSites()
        {
            // Only the domain is set on each entry; the service decides how these merge with
            // existing ones.
            var sites = new[] { "google.com", "facebook.com", "microsoft.com", "linkedin.com", "twitter.com", "reddit.com", "yahoo.com", "amazon.com" };
            passwordService.SavePassword(sites.Select(str => new PasswordInfo { Domain = str }).ToArray());
        }

        /// <summary>
        /// Forces the view model to refill the Favorites list, based on the
        /// contents of our service object.
        /// </summary>
        private void RefreshFavorites()
        {
            // Favorites is bound to the view, so edits are made on the main thread.
            RequestMainThreadAction(async () =>
            {
                // Figure out which items are new, and which need to be 
                // deleted, given the new list of items to display.
                var filters = (Filter[])null;
                if (!string.IsNullOrEmpty(FilterText))
                    filters = new[] { Filter.ContainsIgnoreCase(PasswordInfoColumns.Domain, FilterText) };

                // The merge below needs the service results sorted case-insensitively in this same
                // order.
                var compare = new Func<string, string, int>((a, b) => string.Compare(a, b, StringComparison.OrdinalIgnoreCase));

                var index = 0;
                foreach (var info in await passwordService.ReadAllNonDeletedPasswords(filters))
                {
                    // Drops existing favorites that sort before the incoming domain, since they
                    // are no longer in the results.
                    while (index < Favorites.Count && compare(info.Domain, Favorites[index].Domain) > 0)
                        Favorites.RemoveAt(index);
                    // When the domains compare equal, the existing item is kept, so its expanded
                    // state survives the refresh.
                    if (index < Favorites.Count && compare(info.Domain, Favorites[index].Domain) < 0)
                        Favorites.Insert(index, new Favorite(info.Domain, passwordService));
                    else if (index == Favorites.Count)
                        Favorites.Add(new Favorite(info.Domain, passwordService));
                    index += 1;
                }

                // Whatever remains past the last result was filtered out or deleted.
                while (index < Favorites.Count)
                    Favorites.RemoveAt(index);
            });
        }

        /// <summary>
        /// Does the same as the inline callback in FilterText.
        /// </summary>
        private void RefreshTimeout_Elapsed()
        {
            refreshTimeoutCallback = null;
            RefreshFavorites();
        }
    }
}
