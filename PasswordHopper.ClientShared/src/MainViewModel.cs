/*
 * Exposes three child view models (favorites, passwords and settings) through one parent, each
 * built on first read from the same passwordService that the constructor hands to the base class.
 * The public constructor always runs AfterInitialize at the end of construction, while the
 * protected one lets a subclass skip that call.
 */
using CrossPlatformRuntime.ViewModels.Databinding;
using PasswordHopper.Core;

namespace PasswordHopper.ClientShared.ViewModels
{
    public class MainViewModel : BaseViewModel
    {
        private FavoritesViewModel _favorites;
        private PasswordViewModel _passwords;
        private SettingsViewModel _settings;

        public MainViewModel(IPasswordService passwordService)
            : this(passwordService, false)
        {
        }

        /// <summary>
        /// Passing true skips AfterInitialize here; the public constructor passes false, so it runs
        /// right after the base constructor.
        /// </summary>
        protected MainViewModel(IPasswordService passwordService, bool deferAfterInitialize)
            : base(passwordService)
        {
            if (!deferAfterInitialize)
            {
                AfterInitialize();
            }
        }

        [BoundMember(BindingMode = BindingMode.OneTime)]
        public FavoritesViewModel Favorites
        {
            get
            {
                // Built on first read and kept in the field, so every later read returns this same
                // instance.
                if (_favorites == null)
                {
                    _favorites = new FavoritesViewModel(passwordService);
                }

                return _favorites;
            }
        }

        [BoundMember(BindingMode = BindingMode.OneTime)]
        public PasswordViewModel Passwords
        {
            get
            {
                if (_passwords == null)
                {
                    // Same lazy pattern as Favorites; until Passwords is read, no
                    // PasswordViewModel exists.
                    _passwords = new PasswordViewModel(passwordService);
                }

                return _passwords;
            }
        }

        [BoundMember(BindingMode = BindingMode.OneTime)]
        public SettingsViewModel Settings
        {
            get
            {
                if (_settings == null)
                {
                    _settings = new SettingsViewModel(passwordService);
                }

                return _settings;
            }
        }
    }
}
