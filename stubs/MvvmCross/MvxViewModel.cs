// Stand-in for MvvmCross 3's view model base (Cirrious.MvvmCross.ViewModels): property change
// notices raised on the main thread, main-thread dispatch and navigation to another view model.
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using Cirrious.CrossCore;

namespace Cirrious.MvvmCross.ViewModels
{
    public interface IMvxViewModel : INotifyPropertyChanged
    {
    }

    public interface IMvxMainThreadDispatcher
    {
        bool RequestMainThreadAction(Action action);
    }

    /// <summary>
    /// Shows the view of a view model type.
    /// </summary>
    public interface IMvxViewDispatcher
    {
        bool ShowViewModel(Type viewModelType);
    }

    public abstract class MvxViewModel : IMvxViewModel
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Runs the action on the main thread: at once when called there, or with no dispatcher
        /// registered; otherwise it is queued.
        /// </summary>
        protected void RequestMainThreadAction(Action action)
        {
            IMvxMainThreadDispatcher dispatcher;
            if (Mvx.TryResolve(out dispatcher))
            {
                dispatcher.RequestMainThreadAction(action);
            }
            else
            {
                action();
            }
        }

        protected bool ShowViewModel<TViewModel>() where TViewModel : IMvxViewModel
        {
            return Mvx.Resolve<IMvxViewDispatcher>().ShowViewModel(typeof(TViewModel));
        }

        protected void RaisePropertyChanged<T>(Expression<Func<T>> property)
        {
            RaisePropertyChanged(((MemberExpression)property.Body).Member.Name);
        }

        protected void RaisePropertyChanged(string propertyName)
        {
            RaisePropertyChanged(new PropertyChangedEventArgs(propertyName));
        }

        protected void RaisePropertyChanged(PropertyChangedEventArgs args)
        {
            RequestMainThreadAction(() =>
            {
                var handler = PropertyChanged;
                if (handler != null) handler(this, args);
            });
        }
    }
}
