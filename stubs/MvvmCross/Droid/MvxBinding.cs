// Stand-in for MvvmCross 3's Android binding (Cirrious.MvvmCross.Binding.Droid): layouts inflated
// with their local:MvxBind="Target Source.Path, Converter=Name" bindings (several joined by ';'),
// and the bound list and image views. It applies the bindings the app's layouts use: a view
// property from a source property (both ways where the view has a TargetChanged event and the
// source a public setter), and Click to a command.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Input;
using Android.Content;
using Android.Views;
using Android.Widget;
using AndroidDevice;
using Cirrious.CrossCore;
using Cirrious.CrossCore.Converters;
using Cirrious.MvvmCross.ViewModels;

namespace Cirrious.MvvmCross.Binding.Droid.Views
{
    public static class MvxBindingInflater
    {
        private static Dictionary<string, IMvxValueConverter> converters;

        public static View Inflate(Context context, int layoutResID, object dataContext)
        {
            var inflater = new LayoutInflater(context);
            inflater.Factory = (name, c, attributes) =>
            {
                switch (name)
                {
                    case "MvxListView":
                        return new MvxListView(c) { ItemTemplateId = Device.Current.Resources.IdOf(attributes.GetAttributeValue("MvxItemTemplate")) };
                    case "MvxImageView":
                        return new MvxImageView(c);
                    default:
                        return null;
                }
            };
            inflater.ViewCreated = (view, attributes) =>
            {
                var bindings = attributes.GetAttributeValue("MvxBind");
                if (bindings == null) return;
                foreach (var binding in bindings.Split(';').Where(b => b.Trim().Length > 0))
                {
                    var parts = binding.Trim().Split(new[] { ' ' }, 2);
                    var source = parts[1].Split(',');
                    var converter = source.Skip(1).Select(s => s.Trim()).FirstOrDefault(s => s.StartsWith("Converter="));
                    Bind(view, parts[0], source[0].Trim(), converter == null ? null : Converter(context.GetType().Assembly, converter.Substring(10)));
                }
            };
            return inflater.Inflate(layoutResID);

            void Bind(View view, string target, string path, IMvxValueConverter converter)
            {
                var segments = path.Split('.');
                var source = segments.Take(segments.Length - 1).Aggregate(dataContext, (o, name) => o.GetType().GetProperty(name).GetValue(o));
                var property = source.GetType().GetProperty(segments.Last());
                if (target == "Click")
                {
                    view.Click += (s, e) =>
                    {
                        var command = (ICommand)property.GetValue(source);
                        if (command.CanExecute(null)) command.Execute(null);
                    };
                    return;
                }

                var targetProperty = view.GetType().GetProperty(target);
                var updating = false;
                Action update = () =>
                {
                    var value = property.GetValue(source);
                    if (converter != null) value = converter.Convert(value, targetProperty.PropertyType, null, CultureInfo.CurrentUICulture);
                    if (targetProperty.PropertyType == typeof(string) && value != null) value = value.ToString();
                    updating = true;
                    try { targetProperty.SetValue(view, value); }
                    finally { updating = false; }
                };
                update();

                var notifier = source as INotifyPropertyChanged;
                if (notifier != null)
                {
                    notifier.PropertyChanged += (s, e) =>
                    {
                        if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == property.Name)
                        {
                            Mvx.Resolve<IMvxMainThreadDispatcher>().RequestMainThreadAction(update);
                        }
                    };
                }

                var changed = view.GetType().GetEvent(target + "Changed");
                if (changed != null && property.GetSetMethod() != null)
                {
                    changed.AddEventHandler(view, new EventHandler((s, e) =>
                    {
                        if (updating) return;
                        var value = targetProperty.GetValue(view);
                        if (converter != null) value = converter.ConvertBack(value, property.PropertyType, null, CultureInfo.CurrentUICulture);
                        property.SetValue(source, Convert.ChangeType(value, property.PropertyType, CultureInfo.CurrentUICulture));
                    }));
                }
            }
        }

        /// <summary>
        /// A converter of the app's is named by its class name less its Converter ending.
        /// </summary>
        private static IMvxValueConverter Converter(Assembly app, string name)
        {
            if (converters == null)
            {
                converters = app.GetTypes()
                    .Where(t => typeof(IMvxValueConverter).IsAssignableFrom(t) && !t.IsAbstract && t.Name.EndsWith("Converter"))
                    .ToDictionary(t => t.Name.Substring(0, t.Name.Length - 9), t => (IMvxValueConverter)Activator.CreateInstance(t));
            }
            return converters[name];
        }
    }

    /// <summary>
    /// A list whose items are its ItemTemplate, each bound to one item of ItemsSource; it follows
    /// the source's changes.
    /// </summary>
    public class MvxListView : ViewGroup
    {
        private IEnumerable itemsSource;

        public MvxListView(Context context) : base(context)
        {
        }

        public int ItemTemplateId { get; set; }

        public IEnumerable ItemsSource
        {
            get { return itemsSource; }
            set
            {
                var notifier = itemsSource as INotifyCollectionChanged;
                if (notifier != null) notifier.CollectionChanged -= OnCollectionChanged;
                itemsSource = value;
                notifier = itemsSource as INotifyCollectionChanged;
                if (notifier != null) notifier.CollectionChanged += OnCollectionChanged;
                OnCollectionChanged(null, null);
            }
        }

        /// <summary>
        /// Any change to the source, whatever its kind, clears every row and inflates and binds
        /// each item again. The MvvmCross MvxListView is instead a ListView whose adapter makes the
        /// item views.
        /// </summary>
        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            RemoveAllViews();
            foreach (var item in itemsSource ?? new object[0])
            {
                AddView(MvxBindingInflater.Inflate(Context, ItemTemplateId, item));
            }
        }
    }

    public class MvxImageView : ImageView
    {
        public MvxImageView(Context context) : base(context)
        {
        }

        /// <summary>
        /// Setting ImageUrl here only stores the text, which Describe reports. The MvvmCross
        /// MvxImageView loads the image at that address and shows it.
        /// </summary>
        public string ImageUrl { get; set; }

        protected override string Describe()
        {
            return ImageUrl;
        }
    }
}
