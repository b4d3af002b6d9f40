// Stand-in for the Windows Phone 7 SDK (phone API): pages, frame and navigation, application bar, application
// service, isolated storage settings, launchers, device and network information, location, XNA helpers,
// the web browser and map controls, and namespace stand-ins for namespaces the pages only import.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Device.Location;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using PhoneStandIn;

namespace System.Windows.Navigation
{
    public enum NavigationMode { New, Back }

    public class NavigationEventArgs : EventArgs
    {
        public NavigationMode NavigationMode { get; internal set; }
    }

    public sealed class JournalEntry
    {
        internal JournalEntry(Uri source, PhoneApplicationPage page) { Source = source; Page = page; }
        public Uri Source { get; set; }
        internal PhoneApplicationPage Page;
    }

    public sealed class NavigationContext
    {
        internal NavigationContext(Uri uri)
        {
            QueryString = new Dictionary<string, string>();
            var s = uri.OriginalString;
            int q = s.IndexOf('?');
            if (q < 0) return;
            foreach (var part in s.Substring(q + 1).Split('&'))
            {
                if (part.Length == 0) continue;
                int eq = part.IndexOf('=');
                QueryString[eq < 0 ? part : part.Substring(0, eq)] = eq < 0 ? "" : Uri.UnescapeDataString(part.Substring(eq + 1));
            }
        }
        public IDictionary<string, string> QueryString { get; private set; }
    }

    public sealed class NavigationService
    {
        private readonly PhoneApplicationFrame frame;
        internal NavigationService(PhoneApplicationFrame frame) { this.frame = frame; }
        public bool Navigate(Uri source) => frame.Navigate(source);
        public void GoBack() { frame.GoBack(); }
        public bool CanGoBack => frame.CanGoBack;
        public IEnumerable<JournalEntry> BackStack => frame.BackStack;
        public JournalEntry RemoveBackEntry() => frame.RemoveBackEntry();
    }
}

namespace System.Windows.Controls
{
    /// <summary>Holds the current page and the back stack; navigation runs queued on the UI thread.</summary>
    public class Frame : ContentControl
    {
        internal readonly List<JournalEntry> backStack = new List<JournalEntry>();
        internal NavigationService Service;
        public Uri CurrentSource { get; internal set; }
        public bool CanGoBack { get { lock (backStack) return backStack.Count > 0; } }
        public IEnumerable<JournalEntry> BackStack { get { lock (backStack) return backStack.ToArray(); } }

        public bool Navigate(Uri source)
        {
            Dispatcher.Post(() => NavigateNow(source, NavigationMode.New, null));
            return true;
        }

        public void GoBack()
        {
            if (!CanGoBack) throw new InvalidOperationException("Cannot go back: the back stack is empty.");
            Dispatcher.Post(() =>
            {
                JournalEntry e;
                lock (backStack) { if (backStack.Count == 0) return; e = backStack[0]; backStack.RemoveAt(0); }
                NavigateNow(e.Source, NavigationMode.Back, e.Page);
            });
        }

        public JournalEntry RemoveBackEntry()
        {
            lock (backStack)
            {
                if (backStack.Count == 0) throw new InvalidOperationException("The back stack is empty.");
                var e = backStack[0];
                backStack.RemoveAt(0);
                return e;
            }
        }

        internal void NavigateNow(Uri uri, NavigationMode mode, PhoneApplicationPage page)
        {
            page = page ?? PhoneRuntime.CreatePage(uri);
            var old = Content as Page;
            if (old != null)
            {
                old.CallNavigatedFrom(new NavigationEventArgs());
                if (mode == NavigationMode.New) lock (backStack) backStack.Insert(0, new JournalEntry(CurrentSource, (PhoneApplicationPage)old));
            }
            if (Service == null) Service = new NavigationService((PhoneApplicationFrame)this);
            Content = page;
            CurrentSource = uri;
            page.NavigationService = Service;
            page.NavigationContext = new NavigationContext(uri);
            page.CallNavigatedTo(new NavigationEventArgs { NavigationMode = mode });
            RaiseLoadedTree(page);
        }

        // Loaded runs depth-first, children before their parents.
        internal static void RaiseLoadedTree(UIElement e)
        {
            foreach (var k in e.Kids(false).ToArray()) RaiseLoadedTree(k);
            (e as FrameworkElement)?.RaiseLoaded();
        }
    }
}

namespace Microsoft.Phone.Controls
{
    public enum SupportedPageOrientation { Portrait = 1 }
    public enum PageOrientation { None = 0, Portrait = 1 }

    public class PhoneApplicationFrame : Frame { }

    public class PhoneApplicationPage : Page
    {
        public IApplicationBar ApplicationBar { get; set; }
        public SupportedPageOrientation SupportedOrientations { get; set; }
        public PageOrientation Orientation { get; set; }
        public event EventHandler<CancelEventArgs> BackKeyPress;
        protected virtual void OnBackKeyPress(CancelEventArgs e) { }
        internal void RaiseBackKey(CancelEventArgs e)
        {
            OnBackKeyPress(e);
            var h = BackKeyPress;
            if (h != null) h(this, e);
        }
    }

    public class NotifyEventArgs : EventArgs
    {
        internal NotifyEventArgs(string value) { Value = value; }
        public string Value { get; private set; }
    }

    /// <summary>Keeps the HTML it was given; the links are its window.external.notify('…') calls.</summary>
    public class WebBrowser : Control
    {
        public bool IsScriptEnabled { get; set; }
        public event EventHandler<NotifyEventArgs> ScriptNotify;
        public string Html { get; private set; }
        public IList<string> Links { get; private set; } = new List<string>();
        /// <summary>
        /// The real control renders the page and runs its scripts. This one only stores the HTML
        /// and collects the notify arguments in page order. ScriptNotify is raised only when the
        /// host follows a link by its index.
        /// </summary>
        public void NavigateToString(string html)
        {
            Html = html ?? "";
            Links = Regex.Matches(Html, @"window\.external\.notify\(\s*(['""])(.*?)\1\s*\)").Cast<Match>().Select(m => m.Groups[2].Value).ToList();
        }
        internal void Follow(int link)
        {
            if (!IsScriptEnabled) throw new InvalidOperationException("Scripts are off in " + Name);
            var h = ScriptNotify;
            if (h != null) h(this, new NotifyEventArgs(Links[link]));
        }
    }
}

namespace Microsoft.Phone.Shell
{
    public interface IApplicationBar
    {
        bool IsVisible { get; set; }
        bool IsMenuEnabled { get; set; }
        IList Buttons { get; }
        IList MenuItems { get; }
    }

    public class ApplicationBar : IApplicationBar
    {
        public bool IsVisible { get; set; } = true;
        public bool IsMenuEnabled { get; set; } = true;
        public IList Buttons { get; } = new List<object>();
        public IList MenuItems { get; } = new List<object>();
    }

    public class ApplicationBarMenuItem
    {
        public string Text { get; set; }
        public bool IsEnabled { get; set; } = true;
        public event EventHandler Click;
        internal void RaiseClick() { var h = Click; if (h != null) h(this, EventArgs.Empty); }
    }

    public class ApplicationBarIconButton : ApplicationBarMenuItem
    {
        public Uri IconUri { get; set; }
    }

    public sealed class DeactivatedEventArgs : EventArgs { }
    public sealed class ActivatedEventArgs : EventArgs { }

    /// <summary>Lifetime events are raised by the host; State lives as long as the host keeps the app.</summary>
    public class PhoneApplicationService
    {
        public PhoneApplicationService() { Current = this; }
        public static PhoneApplicationService Current { get; internal set; }
        public IDictionary<string, object> State => PhoneRuntime.State;
        public event EventHandler<ActivatedEventArgs> Activated;
        public event EventHandler<DeactivatedEventArgs> Deactivated;
        internal void RaiseActivated() { var h = Activated; if (h != null) h(this, new ActivatedEventArgs()); }
        internal void RaiseDeactivated() { var h = Deactivated; if (h != null) h(this, new DeactivatedEventArgs()); }
    }
}


namespace Microsoft.Phone.Tasks
{
    public enum MarketplaceContentType { Applications = 1 }

    public sealed class SmsComposeTask
    {
        public string Body { get; set; }
        /// <summary>
        /// The real tasks open the phone's compose, browser, search, share or Marketplace app. Each
        /// Show here only passes one line of text to the host's launcher output and returns, so
        /// nothing comes back to the app.
        /// </summary>
        public void Show() { PhoneRuntime.Launch("SMS: " + Body); }
    }
    public sealed class EmailComposeTask
    {
        public string Subject { get; set; }
        public string Body { get; set; }
        public void Show() { PhoneRuntime.Launch("E-mail: " + Subject + " / " + Body); }
    }
    public sealed class WebBrowserTask
    {
        public Uri Uri { get; set; }
        public void Show() { PhoneRuntime.Launch("Browser: " + Uri?.OriginalString); }
    }
    public sealed class SearchTask
    {
        public string SearchQuery { get; set; }
        public void Show() { PhoneRuntime.Launch("Search: " + SearchQuery); }
    }
    public sealed class ShareStatusTask
    {
        public string Status { get; set; }
        public void Show() { PhoneRuntime.Launch("Share: " + Status); }
    }
    public sealed class MarketplaceHubTask
    {
        public MarketplaceContentType ContentType { get; set; } = MarketplaceContentType.Applications;
        public void Show() { PhoneRuntime.Launch("Marketplace: " + ContentType); }
    }
}

namespace Microsoft.Phone.Info
{
    public static class DeviceExtendedProperties
    {
        public static object GetValue(string propertyName)
        {
            switch (propertyName)
            {
                case "DeviceUniqueId": return PhoneDevice.DeviceUniqueId == null ? null : (byte[])PhoneDevice.DeviceUniqueId.Clone();
                case "DeviceManufacturer": return PhoneDevice.DeviceManufacturer;
                case "DeviceName": return PhoneDevice.DeviceName;
                default: throw new ArgumentOutOfRangeException("propertyName", propertyName);
            }
        }
    }
}

namespace Microsoft.Phone.Net.NetworkInformation
{
    public enum ConnectState { Disconnected, Connected }

    public class NetworkInterfaceInfo
    {
        internal NetworkInterfaceInfo(string name) { InterfaceName = name; InterfaceState = ConnectState.Connected; }
        public string InterfaceName { get; private set; }
        public ConnectState InterfaceState { get; private set; }
    }

    /// <summary>The connected Wi-Fi network, as the device state names it.</summary>
    public class NetworkInterfaceList : IEnumerable<NetworkInterfaceInfo>
    {
        private readonly List<NetworkInterfaceInfo> list = new List<NetworkInterfaceInfo>();
        /// <summary>
        /// The list has at most one entry, the connected Wi-Fi network, and it is always marked
        /// Connected. The real list also names cellular and other interfaces, each with its own
        /// state.
        /// </summary>
        public NetworkInterfaceList()
        {
            var wifi = PhoneDevice.ConnectedWifi;
            if (wifi != null) list.Add(new NetworkInterfaceInfo(wifi));
        }
        public IEnumerator<NetworkInterfaceInfo> GetEnumerator() => list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => list.GetEnumerator();
    }

    public static class DeviceNetworkInformation
    {
        public static bool IsWiFiEnabled => PhoneDevice.WifiEnabled;
    }

    public class NetworkInterface : System.Net.NetworkInformation.NetworkInterface { }
}

namespace System.Net.NetworkInformation
{
    /// <summary>Shadows the framework type: network availability comes from the phone's device state.</summary>
    public class NetworkInterface
    {
        protected NetworkInterface() { }
        public static bool GetIsNetworkAvailable() => PhoneDevice.NetworkAvailable;
    }
}

namespace System.Net
{
    public static class HttpUtility
    {
        public static string UrlEncode(string url) => url == null ? null : WebUtility.UrlEncode(url);
    }
}

namespace System.IO.IsolatedStorage
{
    /// <summary>Application settings kept in a file in the host's data folder (types kept: string, bool, int, long, double).</summary>
    public sealed class IsolatedStorageSettings
    {
        private static IsolatedStorageSettings app;
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly string file;

        /// <summary>
        /// Each value comes back by the type name saved with it. Any name other than Boolean,
        /// Int32, Int64, Double or Null loads as the saved text. So a DateTime or other object
        /// comes back as a string after a restart, whereas the real settings serialize and restore
        /// the object itself.
        /// </summary>
        private IsolatedStorageSettings(string file)
        {
            this.file = file;
            if (file == null || !File.Exists(file)) return;
            using (var doc = JsonDocument.Parse(File.ReadAllText(file)))
                foreach (var p in doc.RootElement.EnumerateObject())
                {
                    string t = p.Value.GetProperty("t").GetString(), v = p.Value.GetProperty("v").GetString();
                    var ci = System.Globalization.CultureInfo.InvariantCulture;
                    values[p.Name] = t == "Boolean" ? bool.Parse(v) : t == "Int32" ? int.Parse(v, ci) : t == "Int64" ? long.Parse(v, ci)
                        : t == "Double" ? double.Parse(v, ci) : t == "Null" ? null : (object)v;
                }
        }

        public static IsolatedStorageSettings ApplicationSettings
        {
            get { lock (typeof(IsolatedStorageSettings)) return app ?? (app = new IsolatedStorageSettings(PhoneRuntime.SettingsFile)); }
        }
        internal static void Reset() { lock (typeof(IsolatedStorageSettings)) app = null; }
        /// <summary>
        /// Stands in for the real automatic save when the app exits. Settings are written only if
        /// they were loaded, and only when the host calls this.
        /// </summary>
        internal static void SaveIfLoaded() { var a = app; if (a != null) a.Save(); }

        public bool Contains(string key) { lock (values) return values.ContainsKey(key); }
        public void Add(string key, object value) { lock (values) values.Add(key, value); }
        public bool Remove(string key) { lock (values) return values.Remove(key); }
        public object this[string key]
        {
            get { lock (values) return values[key]; }
            set { lock (values) values[key] = value; }
        }
        public bool TryGetValue<T>(string key, out T value)
        {
            object o;
            lock (values)
                if (values.TryGetValue(key, out o) && o is T)
                {
                    value = (T)o;
                    return true;
                }
            value = default(T);
            return false;
        }

        public void Save()
        {
            if (file == null) return;
            var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
            {
                w.WriteStartObject();
                lock (values)
                    foreach (var kv in values)
                    {
                        w.WriteStartObject(kv.Key);
                        w.WriteString("t", kv.Value == null ? "Null" : kv.Value.GetType().Name);
                        w.WriteString("v", kv.Value == null ? "" : Convert.ToString(kv.Value, System.Globalization.CultureInfo.InvariantCulture));
                        w.WriteEndObject();
                    }
                w.WriteEndObject();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, ms.ToArray());
        }
    }
}

namespace Microsoft.Xna.Framework
{
    public static class TitleContainer
    {
        public static Stream OpenStream(string name)
        {
            var s = PhoneRuntime.OpenResource(new Uri(name, UriKind.RelativeOrAbsolute), null);
            if (s == null) throw new FileNotFoundException("Not found in the application package", name);
            return s;
        }
    }
}

namespace Microsoft.Xna.Framework.GamerServices
{
    public enum MessageBoxIcon { None }

    public static class Guide
    {
        private sealed class Box : IAsyncResult
        {
            internal readonly ManualResetEvent Done = new ManualResetEvent(false);
            internal int? Result;
            public object AsyncState { get; internal set; }
            public WaitHandle AsyncWaitHandle => Done;
            public bool CompletedSynchronously => false;
            public bool IsCompleted => Done.WaitOne(0);
        }

        /// <summary>Shown on the host's screen; the callback runs on a background thread.</summary>
        public static IAsyncResult BeginShowMessageBox(string title, string text, IEnumerable<string> buttons, int focusButton, MessageBoxIcon icon, AsyncCallback callback, object state)
        {
            // focusButton and icon are ignored here. A second box may also be started while one is
            // still showing, where XNA throws GuideAlreadyVisibleException; the host makes later
            // boxes wait instead. Without a screen the result is null, the same value the host
            // gives for an answer that is not a button number.
            var box = new Box { AsyncState = state };
            var screen = PhoneRuntime.Screen;
            var labels = buttons.ToArray();
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    box.Result = screen == null ? null : screen.ShowGuideMessageBox(title ?? "", text ?? "", labels);
                    box.Done.Set();
                    if (callback != null) callback(box);
                }
                catch (Exception ex) { PhoneRuntime.ReportUnhandled(ex); }
            });
            return box;
        }

        public static int? EndShowMessageBox(IAsyncResult result)
        {
            var box = (Box)result;
            box.Done.WaitOne();
            return box.Result;
        }
    }
}

namespace System.Device.Location
{
    public enum GeoPositionAccuracy { Default }
    public enum GeoPositionStatus { Ready, Initializing, NoData, Disabled }
    public enum GeoPositionPermission { Unknown, Granted }

    public class GeoCoordinate : IEquatable<GeoCoordinate>
    {
        public static readonly GeoCoordinate Unknown = new GeoCoordinate();
        public GeoCoordinate() { Latitude = double.NaN; Longitude = double.NaN; }
        public GeoCoordinate(double latitude, double longitude) { Latitude = latitude; Longitude = longitude; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public bool IsUnknown => double.IsNaN(Latitude) || double.IsNaN(Longitude);
        public bool Equals(GeoCoordinate other) => !ReferenceEquals(other, null) && Latitude.Equals(other.Latitude) && Longitude.Equals(other.Longitude);
        public override bool Equals(object obj) => Equals(obj as GeoCoordinate);
        public override int GetHashCode() => Latitude.GetHashCode() ^ Longitude.GetHashCode();
        public static bool operator ==(GeoCoordinate a, GeoCoordinate b) => ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        public static bool operator !=(GeoCoordinate a, GeoCoordinate b) => !(a == b);
        public override string ToString()
        {
            return IsUnknown ? "Unknown" : Latitude.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " + Longitude.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public class GeoPosition<T>
    {
        public GeoPosition(T position) { Location = position; }
        public T Location { get; set; }
    }

    public class GeoPositionChangedEventArgs<T> : EventArgs
    {
        public GeoPositionChangedEventArgs(GeoPosition<T> position) { Position = position; }
        public GeoPosition<T> Position { get; private set; }
    }

    public class GeoPositionStatusChangedEventArgs : EventArgs
    {
        public GeoPositionStatusChangedEventArgs(GeoPositionStatus status) { Status = status; }
        public GeoPositionStatus Status { get; private set; }
    }

    /// <summary>Reports the device's GPS fix (PhoneDevice) on a background thread while started.</summary>
    public class GeoCoordinateWatcher : IDisposable
    {
        private bool started;
        public GeoCoordinateWatcher(GeoPositionAccuracy desiredAccuracy) { Status = GeoPositionStatus.Disabled; Position = new GeoPosition<GeoCoordinate>(GeoCoordinate.Unknown); }
        /// <summary>
        /// The value is stored but never read. Every reported fix raises PositionChanged however
        /// little it moved, unlike the real watcher, which filters by this distance.
        /// </summary>
        public double MovementThreshold { get; set; }
        /// <summary>
        /// Always Granted here; on a phone it depends on the user's location setting.
        /// </summary>
        public GeoPositionPermission Permission => GeoPositionPermission.Granted;
        public GeoPositionStatus Status { get; private set; }
        public GeoPosition<GeoCoordinate> Position { get; private set; }
        public event EventHandler<GeoPositionChangedEventArgs<GeoCoordinate>> PositionChanged;
        public event EventHandler<GeoPositionStatusChangedEventArgs> StatusChanged;

        public void Start()
        {
            lock (PhoneRuntime.Watchers) { if (!PhoneRuntime.Watchers.Contains(this)) PhoneRuntime.Watchers.Add(this); started = true; }
            var fix = PhoneDevice.GpsFix;
            ThreadPool.QueueUserWorkItem(_ => Report(fix, true));
        }

        public void Stop()
        {
            lock (PhoneRuntime.Watchers) { PhoneRuntime.Watchers.Remove(this); started = false; }
            SetStatus(GeoPositionStatus.Disabled);
        }

        public void Dispose() { Stop(); }

        internal void Report(GeoCoordinate fix, bool starting)
        {
            try
            {
                if (!started) return;
                if (fix == null) { if (starting) SetStatus(GeoPositionStatus.Initializing); return; }
                SetStatus(GeoPositionStatus.Ready);
                Position = new GeoPosition<GeoCoordinate>(new GeoCoordinate(fix.Latitude, fix.Longitude));
                var h = PositionChanged;
                if (h != null && started) h(this, new GeoPositionChangedEventArgs<GeoCoordinate>(Position));
            }
            catch (Exception ex) { PhoneRuntime.ReportUnhandled(ex); }
        }

        private void SetStatus(GeoPositionStatus s)
        {
            if (Status == s) return;
            Status = s;
            var h = StatusChanged;
            if (h != null) h(this, new GeoPositionStatusChangedEventArgs(s));
        }
    }
}

namespace Microsoft.Phone.Controls.Maps
{
    public abstract class CredentialsProvider { }
    public class ApplicationIdCredentialsProvider : CredentialsProvider
    {
        /// <summary>
        /// The application id is discarded; the real provider passes it to the map service.
        /// </summary>
        public ApplicationIdCredentialsProvider(string applicationId) { }
    }

    public abstract class MapMode { }
    public class RoadMode : MapMode { }
    public class AerialMode : MapMode
    {
        public AerialMode(bool labels) { }
    }

    public class MapEventArgs : EventArgs { }

    public struct PositionOrigin
    {
        public PositionOrigin(double x, double y) : this() { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
        public static PositionOrigin Center => new PositionOrigin(0.5, 0.5);
    }

    /// <summary>Keeps its children with their locations.</summary>
    public class MapLayer : Panel
    {
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<DependencyObject, GeoCoordinate> positions = new System.Runtime.CompilerServices.ConditionalWeakTable<DependencyObject, GeoCoordinate>();
        /// <summary>
        /// origin is ignored here, while the real layer uses it to set which point of the element
        /// sits on the location.
        /// </summary>
        public void AddChild(UIElement element, GeoCoordinate location, PositionOrigin origin) { SetPosition(element, location); Children.Add(element); }
        public static void SetPosition(DependencyObject element, GeoCoordinate position) { positions.AddOrUpdate(element, position); }
        public static GeoCoordinate GetPosition(DependencyObject element) { GeoCoordinate p; return positions.TryGetValue(element, out p) ? p : null; }
    }

    /// <summary>Keeps its view; ViewChangeEnd is queued after each change. The viewport is the 480×800 screen.</summary>
    public class Map : Control
    {
        private GeoCoordinate center = new GeoCoordinate(0, 0);
        private double zoom = 1;
        private MapMode mode = new RoadMode();
        private bool viewEventPending;
        public Map() { Children = new UIElementCollection(this); }
        public UIElementCollection Children { get; private set; }
        public CredentialsProvider CredentialsProvider { get; set; }
        public event EventHandler<MapEventArgs> ViewChangeEnd;
        public GeoCoordinate Center { get { return center; } set { if (value == center) return; center = value; ViewChanged("Center"); } }
        public double ZoomLevel { get { return zoom; } set { if (value == zoom) return; zoom = value; ViewChanged("ZoomLevel"); } }
        public MapMode Mode { get { return mode; } set { mode = value; ViewChanged("Mode"); } }
        internal override IEnumerable<UIElement> Kids(bool all) => Children;

        private void ViewChanged(string property)
        {
            Changed(property);
            if (XamlLoader.Loading > 0 || viewEventPending || Dispatcher == null) return;
            viewEventPending = true;
            Dispatcher.Post(() =>
            {
                viewEventPending = false;
                var h = ViewChangeEnd;
                if (h != null) h(this, new MapEventArgs());
            });
        }

        /// <summary>
        /// Assumes a 480×800 viewport whatever the control's size, and always returns true. It uses
        /// Web Mercator with 256-pixel tiles, so at zoom 1 the world is 512 pixels wide. With the
        /// center at 0,0, the point (240,400) gives 0,0 and (496,400) gives latitude 0, longitude
        /// 180.
        /// </summary>
        public bool TryViewportPointToLocation(Point viewportPoint, out GeoCoordinate location)
        {
            var c = center == null || center.IsUnknown ? new GeoCoordinate(0, 0) : center;
            double world = 256 * Math.Pow(2, zoom);
            double s = Math.Sin(c.Latitude * Math.PI / 180);
            double cx = (c.Longitude + 180) / 360 * world;
            double cy = (0.5 - Math.Log((1 + s) / (1 - s)) / (4 * Math.PI)) * world;
            double px = cx + viewportPoint.X - 240, py = cy + viewportPoint.Y - 400;
            double lon = px / world * 360 - 180;
            double lat = 90 - 360 * Math.Atan(Math.Exp(-(0.5 - py / world) * 2 * Math.PI)) / Math.PI;
            location = new GeoCoordinate(lat, lon);
            return true;
        }
    }
}

// Namespace stand-ins: the pages import these namespaces but use nothing from them.
namespace Microsoft.Phone { /// <summary>Namespace stand-in.</summary>
    public static class PhoneNamespace { } }
namespace System.Windows.Ink { /// <summary>Namespace stand-in.</summary>
    public static class InkNamespace { } }
namespace System.Windows.Documents { /// <summary>Namespace stand-in.</summary>
    public static class DocumentsNamespace { } }
namespace System.Windows.Media.Animation { /// <summary>Namespace stand-in.</summary>
    public static class AnimationNamespace { } }
namespace Microsoft.Devices { /// <summary>Namespace stand-in.</summary>
    public static class DevicesNamespace { } }
namespace System.ServiceModel { /// <summary>Namespace stand-in.</summary>
    public static class ServiceModelNamespace { } }
namespace System.ServiceModel.Web { /// <summary>Namespace stand-in.</summary>
    public static class ServiceModelWebNamespace { } }
