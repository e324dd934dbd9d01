// Stand-in for MvvmCross 3's Android part (Cirrious.MvvmCross.Droid): an activity that gets its
// view model and binds its layouts, and the app's setup, run once before the first activity.
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.App;
using Android.Content;
using Android.OS;
using Cirrious.CrossCore;
using Cirrious.MvvmCross.Binding.Droid.Views;
using Cirrious.MvvmCross.Droid.Platform;
using Cirrious.MvvmCross.ViewModels;

namespace Cirrious.MvvmCross.Droid.Views
{
    public class MvxActivity : Activity
    {
        public IMvxViewModel ViewModel { get; set; }

        /// <summary>
        /// Runs the app's setup once, then builds the view model: the type of the activity's own
        /// ViewModel property, with its constructor's services from Mvx.
        /// </summary>
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            MvxAndroidSetup.EnsureInitialized(ApplicationContext, GetType().Assembly);
            ViewModel = (IMvxViewModel)Mvx.IocConstruct(ViewModelTypeOf(GetType()));
            OnViewModelSet();
        }

        protected virtual void OnViewModelSet()
        {
        }

        /// <summary>
        /// Inflates the layout with its MvxBind bindings to the view model.
        /// </summary>
        public override void SetContentView(int layoutResID)
        {
            SetContentView(MvxBindingInflater.Inflate(this, layoutResID, ViewModel));
        }

        internal static Type ViewModelTypeOf(Type activityType)
        {
            for (var type = activityType; type != null; type = type.BaseType)
            {
                var property = type.GetProperty("ViewModel", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (property != null) return property.PropertyType;
            }
            return null;
        }
    }
}

namespace Cirrious.MvvmCross.Droid.Platform
{
    using Cirrious.MvvmCross.Droid.Views;

    public abstract class MvxAndroidSetup
    {
        private static Context initializedFor;

        protected MvxAndroidSetup(Context applicationContext)
        {
            ApplicationContext = applicationContext;
        }

        protected Context ApplicationContext { get; private set; }

        public virtual void Initialize()
        {
            Mvx.RegisterSingleton<IMvxMainThreadDispatcher>(new MvxAndroidMainThreadDispatcher());
            Mvx.RegisterSingleton<IMvxViewDispatcher>(new MvxAndroidViewDispatcher(ApplicationContext, GetType().Assembly));
            InitializeLastChance();
        }

        protected virtual void InitializeLastChance()
        {
        }

        /// <summary>
        /// Runs the Setup of the app's assembly once for the application.
        /// </summary>
        public static void EnsureInitialized(Context applicationContext, Assembly app)
        {
            if (initializedFor == applicationContext) return;
            var setupType = app.GetTypes().First(t => typeof(MvxAndroidSetup).IsAssignableFrom(t) && !t.IsAbstract);
            ((MvxAndroidSetup)Activator.CreateInstance(setupType, applicationContext)).Initialize();
            initializedFor = applicationContext;
        }
    }

    /// <summary>
    /// Runs actions on Android's main thread: at once when already there.
    /// </summary>
    public class MvxAndroidMainThreadDispatcher : IMvxMainThreadDispatcher
    {
        public bool RequestMainThreadAction(Action action)
        {
            var mainThread = Application.SynchronizationContext;
            if (SynchronizationContext.Current == mainThread) action();
            else mainThread.Post(_ => action(), null);
            return true;
        }
    }

    /// <summary>
    /// Shows a view model by starting the activity whose ViewModel property is of its type.
    /// </summary>
    public class MvxAndroidViewDispatcher : IMvxViewDispatcher
    {
        private readonly Context context;
        private readonly Assembly views;

        public MvxAndroidViewDispatcher(Context context, Assembly views)
        {
            this.context = context;
            this.views = views;
        }

        public bool ShowViewModel(Type viewModelType)
        {
            var activity = views.GetTypes().FirstOrDefault(t => typeof(MvxActivity).IsAssignableFrom(t) && MvxActivity.ViewModelTypeOf(t) == viewModelType);
            if (activity == null) return false;
            context.StartActivity(new Intent(context, activity));
            return true;
        }
    }
}
