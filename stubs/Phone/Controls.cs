// Stand-in for the Windows Phone 7 SDK (Silverlight controls): System.Windows.Controls and .Primitives as the
// app uses them. Controls keep state and raise events; there is no layout or rendering.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using PhoneStandIn;

namespace System.Windows.Controls
{
    public enum Orientation { Vertical, Horizontal }

    /// <summary>Children of a panel; an element can have only one parent.</summary>
    public class UIElementCollection : Collection<UIElement>
    {
        private readonly UIElement owner;
        internal UIElementCollection(UIElement owner) { this.owner = owner; }
        protected override void InsertItem(int index, UIElement item)
        {
            if (item == null) throw new ArgumentNullException("item");
            if (item.parent != null) throw new InvalidOperationException("Element is already the child of another element.");
            item.parent = owner;
            base.InsertItem(index, item);
            BindingExpr.RefreshTree(item);
        }
        protected override void RemoveItem(int index) { this[index].parent = null; base.RemoveItem(index); }
        protected override void ClearItems() { foreach (var e in this) e.parent = null; base.ClearItems(); }
    }

    public sealed class ItemCollection : Collection<object> { }

    public class RowDefinition { public GridLength Height { get; set; } = new GridLength(1, GridUnitType.Star); }
    public class ColumnDefinition { public GridLength Width { get; set; } = new GridLength(1, GridUnitType.Star); }

    internal static class Tree
    {
        internal static void Adopt(UIElement owner, object child)
        {
            if (child is UIElement e)
            {
                if (e.parent != null && e.parent != owner) throw new InvalidOperationException("Element is already the child of another element.");
                e.parent = owner;
                BindingExpr.RefreshTree(e);
            }
        }
        internal static void Release(object child) { if (child is UIElement e) e.parent = null; }
    }

    public abstract class Panel : FrameworkElement
    {
        protected Panel() { Children = new UIElementCollection(this); }
        public UIElementCollection Children { get; private set; }
        public Brush Background { get; set; }
        internal override IEnumerable<UIElement> Kids(bool all) => Children;
    }

    public class Grid : Panel
    {
        public List<RowDefinition> RowDefinitions { get; } = new List<RowDefinition>();
        public List<ColumnDefinition> ColumnDefinitions { get; } = new List<ColumnDefinition>();
    }

    public class StackPanel : Panel { public Orientation Orientation { get; set; } }

    public class Canvas : Panel
    {
        /// <summary>
        /// Both setters ignore their arguments in this stub, so no Canvas.Top or Canvas.Left is
        /// stored; Silverlight sets these attached properties and positions the element by them.
        /// </summary>
        public static void SetTop(UIElement element, double length) { }
        public static void SetLeft(UIElement element, double length) { }
    }

    public class Border : FrameworkElement
    {
        private UIElement child;
        public UIElement Child { get { return child; } set { Tree.Release(child); child = value; Tree.Adopt(this, value); } }
        public Brush Background { get; set; }
        public Brush BorderBrush { get; set; }
        public Thickness BorderThickness { get; set; }
        internal override IEnumerable<UIElement> Kids(bool all) { return child == null ? Enumerable.Empty<UIElement>() : new[] { child }; }
    }

    public class TextBlock : FrameworkElement
    {
        private string text = "";
        public string Text { get { return text; } set { text = value ?? ""; } }
        public TextWrapping TextWrapping { get; set; }
        public Brush Foreground { get; set; }
        public double FontSize { get; set; } = 20;
    }

    public class Image : FrameworkElement
    {
        public ImageSource Source { get; set; }
        public Stretch Stretch { get; set; } = Stretch.Uniform;
    }

    public abstract class Control : FrameworkElement
    {
        private bool enabled = true;
        public bool IsEnabled { get { return enabled; } set { enabled = value; } }
        public Brush Background { get; set; }
        public Brush Foreground { get; set; }
        public Brush BorderBrush { get; set; }
        public Thickness BorderThickness { get; set; }
        public double FontSize { get; set; } = 20;
        /// <summary>
        /// Returns true even for a disabled or hidden control in this stub, whereas Silverlight's
        /// Focus returns false when the control cannot take focus.
        /// </summary>
        public bool Focus()
        {
            var old = PhoneRuntime.Focused;
            if (old == this) return true;
            PhoneRuntime.Focused = this;
            if (old != null) old.RaiseFocus(false);
            RaiseFocus(true);
            return true;
        }
    }

    public class ContentControl : Control
    {
        private object content;
        public object Content { get { return content; } set { Tree.Release(content); content = value; Tree.Adopt(this, value); } }
        internal override IEnumerable<UIElement> Kids(bool all) { return content is UIElement e ? new[] { e } : Enumerable.Empty<UIElement>(); }
    }

    public class UserControl : Control
    {
        private UIElement content;
        public UIElement Content { get { return content; } set { Tree.Release(content); content = value; Tree.Adopt(this, value); } }
        internal override IEnumerable<UIElement> Kids(bool all) { return content == null ? Enumerable.Empty<UIElement>() : new[] { content }; }
    }

    public class Page : UserControl
    {
        public System.Windows.Navigation.NavigationService NavigationService { get; internal set; }
        public System.Windows.Navigation.NavigationContext NavigationContext { get; internal set; }
        protected virtual void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e) { }
        protected virtual void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e) { }
        internal void CallNavigatedTo(System.Windows.Navigation.NavigationEventArgs e) { OnNavigatedTo(e); }
        internal void CallNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e) { OnNavigatedFrom(e); }
    }

    public class ScrollViewer : ContentControl { }

    public class Button : ButtonBase { }

    public class CheckBox : ToggleButton { }

    public class TextChangedEventArgs : RoutedEventArgs { }
    public delegate void TextChangedEventHandler(object sender, TextChangedEventArgs e);

    public class TextBox : Control
    {
        private string text = "";
        public event TextChangedEventHandler TextChanged;
        public TextWrapping TextWrapping { get; set; }
        public bool AcceptsReturn { get; set; }
        public string Text
        {
            get { return text; }
            set
            {
                value = value ?? "";
                if (value == text) return;
                text = value;
                Changed("Text");
                // As in Silverlight, TextChanged arrives asynchronously; none while the XAML is loading.
                if (XamlLoader.Loading == 0 && Dispatcher != null)
                    Dispatcher.Post(() => { var h = TextChanged; if (h != null) h(this, new TextChangedEventArgs()); });
            }
        }
    }

    public class PasswordBox : Control
    {
        private string password = "";
        public string Password { get { return password; } set { password = value ?? ""; Changed("Password"); } }
    }

    public class ItemsControl : Control
    {
        private IEnumerable itemsSource;
        public ItemCollection Items { get; } = new ItemCollection();
        public IEnumerable ItemsSource
        {
            get { return itemsSource; }
            // The items are copied once here, so later changes to an observable source are not
            // picked up; Silverlight follows INotifyCollectionChanged sources.
            set
            {
                itemsSource = value;
                Items.Clear();
                if (value != null) foreach (var o in value) Items.Add(o);
                OnItemsReset();
            }
        }
        internal virtual void OnItemsReset() { }
        internal override IEnumerable<UIElement> Kids(bool all) => Items.OfType<UIElement>();
    }

    public class ListBox : Selector { }

    public class SelectionChangedEventArgs : RoutedEventArgs
    {
        /// <summary>
        /// Only added items are carried; Silverlight's SelectionChangedEventArgs takes removed and
        /// added lists and also exposes RemovedItems.
        /// </summary>
        public SelectionChangedEventArgs(IList addedItems) { AddedItems = addedItems; }
        public IList AddedItems { get; private set; }
    }
    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);
}

namespace System.Windows.Controls.Primitives
{
    public abstract class ButtonBase : ContentControl
    {
        public event RoutedEventHandler Click;
        internal void RaiseClick() { var h = Click; if (h != null) h(this, new RoutedEventArgs()); }
    }

    public class ToggleButton : ButtonBase
    {
        private bool? isChecked = false;
        public bool? IsChecked
        {
            get { return isChecked; }
            // No Checked or Unchecked event is raised here, unlike Silverlight's ToggleButton.
            set
            {
                if (value == isChecked) return;
                isChecked = value;
                Changed("IsChecked");
            }
        }
    }

    public abstract class Selector : ItemsControl
    {
        private int selectedIndex = -1;
        public event SelectionChangedEventHandler SelectionChanged;
        public int SelectedIndex
        {
            get { return selectedIndex; }
            set
            {
                if (value < -1 || value >= Items.Count) throw new ArgumentOutOfRangeException("value");
                if (value == selectedIndex) return;
                selectedIndex = value;
                var added = value >= 0 ? new List<object> { Items[value] } : new List<object>();
                Changed("SelectedIndex");
                if (XamlLoader.Loading > 0) return;
                var h = SelectionChanged;
                if (h != null) h(this, new SelectionChangedEventArgs(added));
            }
        }
        public object SelectedItem
        {
            get { return selectedIndex >= 0 && selectedIndex < Items.Count ? Items[selectedIndex] : null; }
            set { SelectedIndex = value == null ? -1 : Items.IndexOf(value); }
        }
        /// <summary>
        /// Always the selected item in this stub and read-only; Silverlight applies
        /// SelectedValuePath, and the property can be set there.
        /// </summary>
        public object SelectedValue => SelectedItem;
        internal override void OnItemsReset()
        {
            if (selectedIndex == -1) return;
            selectedIndex = -1;
            var h = SelectionChanged;
            if (h != null && XamlLoader.Loading == 0) h(this, new SelectionChangedEventArgs(new List<object>()));
        }
    }

    /// <summary>Not part of the page tree: an open popup is shown by the host's screen.</summary>
    public sealed class Popup : FrameworkElement
    {
        private UIElement child;
        private bool isOpen;
        public UIElement Child { get { return child; } set { Tree.Release(child); child = value; Tree.Adopt(this, value); } }
        public double HorizontalOffset { get; set; }
        public double VerticalOffset { get; set; }
        public bool IsOpen
        {
            get { return isOpen; }
            // No Opened or Closed event is raised, unlike Silverlight's Popup.
            set
            {
                if (value == isOpen) return;
                isOpen = value;
                lock (PhoneRuntime.OpenPopups) { if (value) PhoneRuntime.OpenPopups.Add(this); else PhoneRuntime.OpenPopups.Remove(this); }
            }
        }
        internal override IEnumerable<UIElement> Kids(bool all) { return child != null && (all || isOpen) ? new[] { child } : Enumerable.Empty<UIElement>(); }
    }
}
