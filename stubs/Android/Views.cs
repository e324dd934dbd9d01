// Stand-in for the Android views, widgets and menus that the app calls (Android.Views,
// Android.Widget, Android.Support.V4): plain objects that hold their state; the console device
// (Device.cs) shows them as text and plays the user's taps and typing on them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Android.Content;
using AndroidDevice;

namespace Android.Views
{
    public enum ViewStates
    {
        Visible = 0,
        Invisible = 4,
        Gone = 8
    }

    [Flags]
    public enum GravityFlags
    {
        Start = 8388611
    }

    public class View
    {
        public View(Context context)
        {
            Context = context;
        }

        public Context Context { get; private set; }
        public int Id { get; set; }
        public ViewStates Visibility { get; set; }

        /// <summary>
        /// android:layout_gravity, which marks a DrawerLayout's drawer.
        /// </summary>
        internal string LayoutGravity { get; set; }

        public event EventHandler Click;

        public virtual IEnumerable<View> Children
        {
            get { return Enumerable.Empty<View>(); }
        }

        public bool PerformClick()
        {
            var handler = Click;
            if (handler != null) handler(this, EventArgs.Empty);
            return handler != null;
        }

        public T FindViewById<T>(int id) where T : View
        {
            return (T)SelfAndDescendants().FirstOrDefault(v => v.Id == id);
        }

        internal IEnumerable<View> SelfAndDescendants()
        {
            return new[] { this }.Concat(Children.SelectMany(c => c.SelfAndDescendants()));
        }

        /// <summary>
        /// What the console shows of the view beside its id.
        /// </summary>
        protected internal virtual string Describe()
        {
            return string.Empty;
        }
    }

    public class ViewGroup : View
    {
        private readonly List<View> children = new List<View>();

        public ViewGroup(Context context) : base(context)
        {
        }

        public override IEnumerable<View> Children
        {
            get { return children; }
        }

        public void AddView(View child)
        {
            // The child is added even if it already sits in another group. Android's AddView
            // throws IllegalStateException for a child that already has a parent.
            children.Add(child);
        }

        public void RemoveAllViews()
        {
            children.Clear();
        }
    }

    public interface IMenu
    {
        IMenuItem FindItem(int id);
    }

    public interface IMenuItem
    {
        int ItemId { get; }
        bool IsVisible { get; }
        IMenuItem SetVisible(bool visible);
        IMenuItem SetTitle(string title);
    }

    /// <summary>
    /// The items of an options menu in order, a submenu's items after their parent.
    /// </summary>
    internal class Menu : IMenu
    {
        internal readonly List<MenuItem> Items = new List<MenuItem>();

        public IMenuItem FindItem(int id)
        {
            return Items.FirstOrDefault(i => i.ItemId == id);
        }
    }

    internal class MenuItem : IMenuItem
    {
        public MenuItem(int itemId, string title, MenuItem parent)
        {
            ItemId = itemId;
            Title = title;
            Parent = parent;
            IsVisible = true;
        }

        public int ItemId { get; private set; }
        public string Title { get; private set; }
        public MenuItem Parent { get; private set; }
        public bool IsVisible { get; private set; }

        /// <summary>
        /// Shown when it and its parent, if any, are visible.
        /// </summary>
        public bool IsShown
        {
            get { return IsVisible && (Parent == null || Parent.IsShown); }
        }

        public IMenuItem SetVisible(bool visible)
        {
            IsVisible = visible;
            return this;
        }

        public IMenuItem SetTitle(string title)
        {
            Title = title;
            return this;
        }
    }

    public class MenuInflater
    {
        private readonly Context context;

        public MenuInflater(Context context)
        {
            this.context = context;
        }

        public void Inflate(int menuRes, IMenu menu)
        {
            Add((Menu)menu, XDocument.Load(Device.Current.Resources.PathOf(menuRes)).Root, null);
        }

        private void Add(Menu menu, XElement parent, MenuItem parentItem)
        {
            // Only item elements directly inside a menu are read, so items wrapped in a group
            // element are skipped. Android's MenuInflater reads those as well.
            foreach (var element in parent.Elements("item"))
            {
                var attributes = new AttributeSet(element);
                var item = new MenuItem(Device.Current.Resources.IdOf(attributes.GetAttributeValue("id")), Device.Current.Resources.Text(attributes.GetAttributeValue("title")), parentItem);
                menu.Items.Add(item);
                foreach (var submenu in element.Elements("menu"))
                {
                    Add(menu, submenu, item);
                }
            }
        }
    }

    public interface IAttributeSet
    {
        string GetAttributeValue(string name);
    }

    internal class AttributeSet : IAttributeSet
    {
        private readonly XElement element;

        public AttributeSet(XElement element)
        {
            this.element = element;
        }

        /// <summary>
        /// The attribute of that name in any XML namespace, or null.
        /// </summary>
        public string GetAttributeValue(string name)
        {
            var attribute = element.Attributes().FirstOrDefault(a => a.Name.LocalName == name);
            return attribute == null ? null : attribute.Value;
        }
    }

    /// <summary>
    /// Builds views from a layout of the app's Resources/layout. A factory may build the views of
    /// names it knows, and is told of each view built.
    /// </summary>
    public class LayoutInflater
    {
        private readonly Context context;

        public LayoutInflater(Context context)
        {
            this.context = context;
        }

        public Func<string, Context, IAttributeSet, View> Factory { get; set; }
        public Action<View, IAttributeSet> ViewCreated { get; set; }

        public View Inflate(int layoutResID)
        {
            return Create(XDocument.Load(Device.Current.Resources.PathOf(layoutResID)).Root);
        }

        private View Create(XElement element)
        {
            var name = element.Name.LocalName.Split('.').Last();
            var attributes = new AttributeSet(element);
            var view = (Factory == null ? null : Factory(name, context, attributes)) ?? CreateView(name);
            var resources = Device.Current.Resources;
            var id = attributes.GetAttributeValue("id");
            if (id != null) view.Id = resources.IdOf(id);
            var visibility = attributes.GetAttributeValue("visibility");
            if (visibility != null) view.Visibility = (ViewStates)Enum.Parse(typeof(ViewStates), visibility, true);
            view.LayoutGravity = attributes.GetAttributeValue("layout_gravity");
            var textView = view as Android.Widget.TextView;
            if (textView != null)
            {
                textView.Text = resources.Text(attributes.GetAttributeValue("text"));
                textView.Hint = resources.Text(attributes.GetAttributeValue("hint"));
            }
            var seekBar = view as Android.Widget.SeekBar;
            if (seekBar != null && attributes.GetAttributeValue("max") != null)
            {
                seekBar.Max = int.Parse(attributes.GetAttributeValue("max"));
            }
            var group = view as ViewGroup;
            foreach (var child in element.Elements())
            {
                group.AddView(Create(child));
            }
            if (ViewCreated != null) ViewCreated(view, attributes);
            return view;
        }

        private View CreateView(string name)
        {
            switch (name)
            {
                case "TextView": return new Android.Widget.TextView(context);
                case "EditText": return new Android.Widget.EditText(context);
                case "Button": return new Android.Widget.Button(context);
                case "ImageView": return new Android.Widget.ImageView(context);
                case "SeekBar": return new Android.Widget.SeekBar(context);
                case "DrawerLayout": return new Android.Support.V4.Widget.DrawerLayout(context);
                case "LinearLayout":
                // ScrollView and FrameLayout become plain LinearLayouts here, with no scrolling or
                // stacking. Android builds the real classes.
                case "ScrollView":
                case "FrameLayout": return new Android.Widget.LinearLayout(context);
                // Android's inflater throws InflateException for a tag it cannot build, not
                // InvalidOperationException.
                default: throw new InvalidOperationException("No view is named " + name);
            }
        }
    }
}

namespace Android.Widget
{
    using Android.Views;

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context)
        {
        }
    }

    public class TextView : View
    {
        private string text = string.Empty;

        public TextView(Context context) : base(context)
        {
        }

        public event EventHandler TextChanged;

        public string Hint { get; set; }

        public string Text
        {
            get { return text; }
            set
            {
                value = value ?? string.Empty;
                // TextChanged is raised only when the text really changes. Android notifies its
                // text watchers on every assignment, even of the same text.
                if (value != text)
                {
                    text = value;
                    var handler = TextChanged;
                    if (handler != null) handler(this, EventArgs.Empty);
                }
            }
        }

        protected internal override string Describe()
        {
            return text.Length == 0 && Hint != null ? "(" + Hint + ")" : "\"" + text + "\"";
        }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context)
        {
        }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context)
        {
        }
    }

    public class ImageView : View
    {
        public ImageView(Context context) : base(context)
        {
        }
    }

    public class SeekBar : View
    {
        private int progress;

        public SeekBar(Context context) : base(context)
        {
            Max = 100;
        }

        public event EventHandler ProgressChanged;

        public int Max { get; set; }

        /// <summary>
        /// Kept between 0 and Max, as a seek bar does.
        /// </summary>
        public int Progress
        {
            get { return progress; }
            set
            {
                value = Math.Max(0, Math.Min(Max, value));
                if (value != progress)
                {
                    progress = value;
                    var handler = ProgressChanged;
                    if (handler != null) handler(this, EventArgs.Empty);
                }
            }
        }

        protected internal override string Describe()
        {
            return progress + " of " + Max;
        }
    }

    public enum ToastLength
    {
        Short,
        Long
    }

    /// <summary>
    /// A toast is printed on the console when shown.
    /// </summary>
    public class Toast
    {
        private readonly string text;

        private Toast(string text)
        {
            this.text = text;
        }

        public static Toast MakeText(Context context, string text, ToastLength duration)
        {
            // The duration and context are ignored: Show prints the text once. Android displays
            // the toast for a short or long time.
            return new Toast(text);
        }

        public void Show()
        {
            Device.Current.Print("toast: " + text);
        }
    }
}

namespace Android.Support.V4.Widget
{
    using Android.Views;

    public class DrawerLayout : ViewGroup
    {
        private IDrawerListener listener;

        public DrawerLayout(Context context) : base(context)
        {
        }

        public interface IDrawerListener
        {
            void OnDrawerOpened(View drawerView);
            void OnDrawerClosed(View drawerView);
        }

        public bool IsOpen { get; private set; }

        /// <summary>
        /// The child whose layout_gravity is start.
        /// </summary>
        public View DrawerView
        {
            get { return Children.FirstOrDefault(c => c.LayoutGravity == "start"); }
        }

        protected internal override string Describe()
        {
            return IsOpen ? "drawer open" : "drawer closed";
        }

        public void SetDrawerListener(IDrawerListener drawerListener)
        {
            listener = drawerListener;
        }

        public void OpenDrawer(int gravity)
        {
            // The gravity argument is ignored, and the listener hears of the opening at once.
            // Android slides the drawer in from that edge and calls OnDrawerOpened only once the
            // drawer has settled fully open.
            if (!IsOpen)
            {
                IsOpen = true;
                if (listener != null) listener.OnDrawerOpened(DrawerView);
            }
        }

        public void CloseDrawers()
        {
            if (IsOpen)
            {
                IsOpen = false;
                if (listener != null) listener.OnDrawerClosed(DrawerView);
            }
        }
    }
}

namespace Android.Support.V4.App
{
    using Android.App;
    using Android.Support.V4.Widget;
    using Android.Views;

    /// <summary>
    /// Opens and closes the drawer from the action bar's home button.
    /// </summary>
    public class ActionBarDrawerToggle : DrawerLayout.IDrawerListener
    {
        private readonly DrawerLayout drawerLayout;

        public ActionBarDrawerToggle(Activity activity, DrawerLayout drawerLayout, int drawerImageRes, int openDrawerContentDescRes, int closeDrawerContentDescRes)
        {
            // The drawer image and the two content-description resources are ignored. Android uses
            // them to draw the indicator and describe it for accessibility.
            this.drawerLayout = drawerLayout;
        }

        /// <summary>
        /// This starts false, unlike Android's toggle, whose indicator is enabled by default. Until
        /// the app sets it to true, OnOptionsItemSelected ignores the home item.
        /// </summary>
        public bool DrawerIndicatorEnabled { get; set; }

        /// <summary>
        /// Android draws the indicator for the drawer's state here; the console draws none.
        /// </summary>
        public void SyncState()
        {
        }

        public bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item == null || item.ItemId != Android.Resource.Id.Home || !DrawerIndicatorEnabled)
            {
                return false;
            }
            if (drawerLayout.IsOpen)
            {
                drawerLayout.CloseDrawers();
            }
            else
            {
                drawerLayout.OpenDrawer((int)GravityFlags.Start);
            }
            return true;
        }

        public virtual void OnDrawerOpened(View drawerView)
        {
        }

        public virtual void OnDrawerClosed(View drawerView)
        {
        }
    }
}
