// Stand-in for the Windows Phone 7 SDK (Silverlight core): System.Windows elements, application, resources,
// input, threading (one UI thread with a queue), media and imaging types that the app calls. No rendering.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Resources;
using System.Windows.Threading;
using PhoneStandIn;

namespace System.Windows
{
    /// <summary>
    /// Imitates the Silverlight classes the app uses on the phone, backed by PhoneRuntime. Objects
    /// take the shared UI Dispatcher from PhoneRuntime when they are created. That Dispatcher runs
    /// one background thread, which dequeues posted actions in order and reports their exceptions
    /// through PhoneRuntime.ReportUnhandled. DispatcherTimer posts its Tick to that queue with at
    /// most one tick waiting at a time, and it stays in PhoneRuntime.Timers while running.
    /// DataContext is inherited from the parent until it is set, and setting it refreshes bindings
    /// through BindingExpr. LoadComponent hands parsed XAML to XamlLoader, and MessageBox defers to
    /// PhoneRuntime.Screen.
    /// </summary>
    public class DependencyObject
    {
        private readonly Dispatcher dispatcher = PhoneRuntime.Dispatcher;
        public Dispatcher Dispatcher => dispatcher ?? PhoneRuntime.Dispatcher;
    }

    public enum Visibility { Visible, Collapsed }
    public enum HorizontalAlignment { Left, Center, Right, Stretch }
    public enum VerticalAlignment { Top, Center, Bottom, Stretch }
    public enum TextWrapping { NoWrap, Wrap }
    public enum GridUnitType { Auto, Pixel, Star }
    public enum MessageBoxButton { OK, OKCancel }
    public enum MessageBoxResult { None = 0, OK = 1, Cancel = 2 }

    public struct Point
    {
        public Point(double x, double y) : this() { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
    }

    public struct Thickness
    {
        public Thickness(double all) : this(all, all, all, all) { }
        public Thickness(double left, double top, double right, double bottom) : this() { Left = left; Top = top; Right = right; Bottom = bottom; }
        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
    }

    public struct GridLength
    {
        public GridLength(double value, GridUnitType type) : this() { Value = value; GridUnitType = type; }
        public double Value { get; private set; }
        public GridUnitType GridUnitType { get; private set; }
        public static GridLength Auto => new GridLength(1, GridUnitType.Auto);
    }

    public class RoutedEventArgs : EventArgs { }
    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class UIElement : DependencyObject
    {
        internal UIElement parent;
        internal List<BindingExpr> Bindings;
        public Visibility Visibility { get; set; }
        public double Opacity { get; set; } = 1.0;
        public Transform RenderTransform { get; set; }
        public event MouseButtonEventHandler MouseLeftButtonDown;
        public event MouseButtonEventHandler MouseLeftButtonUp;
        public event RoutedEventHandler GotFocus;
        public event RoutedEventHandler LostFocus;
        public event KeyEventHandler KeyUp;

        internal virtual IEnumerable<UIElement> Kids(bool all) => Enumerable.Empty<UIElement>();
        internal void RaiseMouse(bool down, MouseButtonEventArgs e)
        {
            var h = down ? MouseLeftButtonDown : MouseLeftButtonUp;
            if (h != null) h(this, e);
        }
        internal void RaiseFocus(bool got) { var h = got ? GotFocus : LostFocus; if (h != null) h(this, new RoutedEventArgs()); }
        // Notifies two-way bindings that a target property changed.
        internal void Changed(string property)
        {
            if (Bindings != null) foreach (var b in Bindings.ToArray()) b.TargetChanged(property);
        }
    }

    public class FrameworkElement : UIElement
    {
        private object dataContext;
        private bool dataContextSet;
        internal Dictionary<string, object> NameScope;
        public string Name { get; set; }
        public object Tag { get; set; }
        public double Width { get; set; } = double.NaN;
        public double Height { get; set; } = double.NaN;
        public Thickness Margin { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; } = HorizontalAlignment.Stretch;
        public VerticalAlignment VerticalAlignment { get; set; } = VerticalAlignment.Stretch;
        public event RoutedEventHandler Loaded;

        public object DataContext
        {
            get { return dataContextSet ? dataContext : (parent is FrameworkElement p ? p.DataContext : null); }
            set { dataContext = value; dataContextSet = true; BindingExpr.RefreshTree(this); }
        }

        public object FindName(string name)
        {
            for (UIElement e = this; e != null; e = e.parent)
            {
                var scope = (e as FrameworkElement)?.NameScope;
                if (scope != null) { object o; return scope.TryGetValue(name, out o) ? o : null; }
            }
            return null;
        }

        internal void RaiseLoaded() { var h = Loaded; if (h != null) h(this, new RoutedEventArgs()); }
    }

    public abstract class Application
    {
        private static Application current;
        private readonly List<object> lifetimeObjects = new List<object>();
        protected Application() { current = this; }
        public static Application Current { get { return current; } internal set { current = value; } }
        public UIElement RootVisual { get; set; }
        public System.Collections.IList ApplicationLifetimeObjects => lifetimeObjects;

        public static void LoadComponent(object component, Uri resourceLocator)
        {
            using (var s = PhoneRuntime.OpenResource(resourceLocator, component.GetType().Assembly))
            {
                if (s == null) throw new InvalidOperationException("XAML resource not found: " + resourceLocator);
                XamlLoader.Load(component, System.Xml.Linq.XDocument.Load(s).Root);
            }
        }

        public static StreamResourceInfo GetResourceStream(Uri uriResource)
        {
            var s = PhoneRuntime.OpenResource(uriResource, null);
            return s == null ? null : new StreamResourceInfo(s);
        }
    }

    public class Deployment : DependencyObject
    {
        internal static Deployment current;
        public static Deployment Current => current ?? (current = new Deployment());
    }

    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText) => Show(messageBoxText, "", MessageBoxButton.OK);
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            // As on the phone, a message box may be shown from the UI thread only.
            var ui = PhoneRuntime.Dispatcher;
            if (ui != null && !ui.CheckAccess()) throw new UnauthorizedAccessException("Invalid cross-thread access.");
            var screen = PhoneRuntime.Screen;
            // With no PhoneRuntime.Screen, Show returns OK without showing anything, unlike the
            // phone, which waits for the user's choice.
            return screen == null ? MessageBoxResult.OK : screen.ShowMessageBox(messageBoxText ?? "", caption ?? "", button);
        }
    }
}

namespace System.Windows.Resources
{
    public class StreamResourceInfo
    {
        public StreamResourceInfo(Stream stream) { Stream = stream; }
        public Stream Stream { get; private set; }
    }
}

namespace System.Windows.Input
{
    public enum Key { None = 0, Enter = 3 }

    public class MouseButtonEventArgs : RoutedEventArgs
    {
        internal Point Position;
        /// <summary>
        /// GetPosition ignores relativeTo and returns the same stored point for any element, unlike
        /// Silverlight, which gives coordinates relative to the element passed.
        /// </summary>
        public Point GetPosition(UIElement relativeTo) => Position;
    }
    public delegate void MouseButtonEventHandler(object sender, MouseButtonEventArgs e);

    public class KeyEventArgs : RoutedEventArgs
    {
        /// <summary>
        /// Key is never assigned in this stub, so it always reads Key.None, unlike Silverlight,
        /// which reports the key that was released.
        /// </summary>
        public Key Key { get; private set; }
    }
    public delegate void KeyEventHandler(object sender, KeyEventArgs e);

}

namespace System.Windows.Threading
{
    public class DispatcherOperation { }

    /// <summary>The one UI thread and its queue.</summary>
    public class Dispatcher
    {
        private readonly Queue<Action> queue = new Queue<Action>();
        private readonly Thread thread;
        private bool busy, stopped;

        internal Dispatcher()
        {
            thread = new Thread(Loop) { IsBackground = true, Name = "UI thread" };
            thread.Start();
        }

        public bool CheckAccess() => Thread.CurrentThread == thread;

        public DispatcherOperation BeginInvoke(Action a) { Post(a); return new DispatcherOperation(); }

        internal void Post(Action a)
        {
            lock (queue) { if (stopped) return; queue.Enqueue(a); Monitor.PulseAll(queue); }
        }

        internal bool IsIdle { get { lock (queue) return stopped || (queue.Count == 0 && !busy); } }
        internal bool IsStopped { get { lock (queue) return stopped; } }

        internal void Stop() { lock (queue) { stopped = true; queue.Clear(); Monitor.PulseAll(queue); } }

        private void Loop()
        {
            while (true)
            {
                Action a;
                lock (queue)
                {
                    while (queue.Count == 0 && !stopped) Monitor.Wait(queue);
                    if (stopped) return;
                    a = queue.Dequeue();
                    busy = true;
                }
                try { a(); }
                catch (Exception ex) { PhoneRuntime.ReportUnhandled(ex); }
                finally { lock (queue) { busy = false; Monitor.PulseAll(queue); } }
            }
        }
    }

    public class DispatcherTimer
    {
        private Timer timer;
        private bool pending;
        private readonly Dispatcher dispatcher = PhoneRuntime.Dispatcher;
        public TimeSpan Interval { get; set; }
        public event EventHandler Tick;

        public void Start()
        {
            Stop();
            var d = dispatcher ?? PhoneRuntime.Dispatcher;
            var iv = Interval <= TimeSpan.Zero ? TimeSpan.FromMilliseconds(1) : Interval;
            Timer me = null;
            me = new Timer(_ =>
            {
                lock (this) { if (pending || timer != me) return; pending = true; }
                d.Post(() =>
                {
                    lock (this) pending = false;
                    if (timer != me) return;
                    var h = Tick;
                    if (h != null) h(this, EventArgs.Empty);
                });
            }, null, Timeout.Infinite, Timeout.Infinite);
            lock (this) { timer = me; pending = false; }
            lock (PhoneRuntime.Timers) PhoneRuntime.Timers.Add(this);
            me.Change(iv, iv);
        }

        public void Stop()
        {
            Timer t;
            lock (this) { t = timer; timer = null; }
            if (t != null) t.Dispose();
            lock (PhoneRuntime.Timers) PhoneRuntime.Timers.Remove(this);
        }
    }
}

namespace System.Windows.Media
{
    public enum Stretch { None, Fill, Uniform }

    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }
        public static Color FromArgb(byte a, byte r, byte g, byte b) { return new Color { A = a, R = r, G = g, B = b }; }
    }

    public static class Colors
    {
        public static Color Black => Color.FromArgb(255, 0, 0, 0);
        public static Color White => Color.FromArgb(255, 255, 255, 255);
        public static Color Red => Color.FromArgb(255, 255, 0, 0);
        public static Color Orange => Color.FromArgb(255, 255, 165, 0);
        public static Color Gray => Color.FromArgb(255, 128, 128, 128);
        public static Color Transparent => Color.FromArgb(0, 255, 255, 255);

        internal static Color Parse(string s)
        {
            s = s.Trim();
            if (s.StartsWith("#"))
            {
                var hex = s.Substring(1);
                if (hex.Length == 6) hex = "FF" + hex;
                uint v = uint.Parse(hex, NumberStyles.HexNumber);
                return Color.FromArgb((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            }
            var p = typeof(Colors).GetProperty(s, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
            if (p == null) throw new FormatException("Unknown color " + s);
            return (Color)p.GetValue(null);
        }
    }

    public abstract class Brush : DependencyObject { }
    public class SolidColorBrush : Brush
    {
        public SolidColorBrush(Color color) { Color = color; }
        public Color Color { get; set; }
    }
    public class ImageBrush : Brush
    {
        public ImageSource ImageSource { get; set; }
        public Stretch Stretch { get; set; } = Stretch.Fill;
    }

    public abstract class ImageSource : DependencyObject
    {
        // What the image shows, for the host's screen text (a resource path, or "bytes").
        internal virtual string Describe() => GetType().Name;
    }

    public abstract class Transform : DependencyObject { }
    public class CompositeTransform : Transform
    {
        public double CenterX { get; set; }
        public double CenterY { get; set; }
        public double Rotation { get; set; }
    }
}

namespace System.Windows.Media.Imaging
{
    public abstract class BitmapSource : ImageSource
    {
        internal byte[] Bytes;
        internal string Origin;
        public virtual void SetSource(Stream streamSource)
        {
            Origin = (streamSource as ResourceStream)?.Name;
            var ms = new MemoryStream();
            // SetSource only copies the raw stream into memory and decodes nothing, unlike
            // Silverlight, which decodes the picture.
            streamSource.CopyTo(ms);
            Bytes = ms.ToArray();
        }
        internal override string Describe() => Origin ?? (Bytes != null ? Bytes.Length + " bytes" : "empty");
    }

    public sealed class BitmapImage : BitmapSource
    {
        public BitmapImage() { }
        /// <summary>
        /// Setting UriSource loads nothing here: Bytes stays null and only the URI is kept, unlike
        /// Silverlight, which fetches and decodes the image.
        /// </summary>
        public BitmapImage(Uri uriSource) { UriSource = uriSource; }
        public Uri UriSource { get; set; }
        internal override string Describe() => UriSource != null ? UriSource.OriginalString : base.Describe();
    }
}
