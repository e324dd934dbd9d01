using Cirrious.MvvmCross.ViewModels;

namespace PasswordHopper.ClientShared.ViewModels
{
    /// <summary>
    /// The base of the app's view models: it holds the password service.
    /// </summary>
    public abstract class BaseViewModel : MvxViewModel
    {
        protected readonly IPasswordService passwordService;

        protected BaseViewModel(IPasswordService passwordService)
        {
            this.passwordService = passwordService;
        }

        /// <summary>
        /// Called last in each constructor, once the view model is fully built.
        /// </summary>
        protected virtual void AfterInitialize()
        {
        }

        public void NavigateTo<T>() where T : IMvxViewModel
        {
            ShowViewModel<T>();
        }
    }
}
