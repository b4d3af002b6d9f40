// Stand-in for the Windows Phone 7 device and shell: device state, the phone's web request setup and certificate
// store, and the automation API (Phone, IPhoneScreen) that the console host and the tests drive.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Device.Location;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Threading;
using System.Xml.Linq;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Controls.Maps;
using Microsoft.Phone.Shell;
using System.IO.IsolatedStorage;

namespace PhoneStandIn
{
    public interface IPhoneScreen
    {
        MessageBoxResult ShowMessageBox(string text, string caption, MessageBoxButton button);
        int? ShowGuideMessageBox(string title, string text, string[] buttons);
        void ShowLauncher(string what);
    }

    /// <summary>A screen whose Pump is called by the Phone's waits (the console host answers boxes there).</summary>
    public interface IPumpingScreen { void Pump(); }

    /// <summary>The device's state, set by the host or a test. Reset() restores the defaults (the trusted root stays).</summary>
    public static class PhoneDevice
    {
        private static GeoCoordinate gps;
        public static bool WifiEnabled { get; set; }
        public static string WifiNetwork { get; set; }
        public static bool Cellular { get; set; }
        public static byte[] DeviceUniqueId { get; set; }
        public static string DeviceManufacturer { get; set; }
        public static string DeviceName { get; set; }
        public static X509Certificate2 TrustedRoot { get; private set; }

        static PhoneDevice() { Reset(); }

        public static void Reset()
        {
            WifiEnabled = true;
            WifiNetwork = "ChinaNet";
            Cellular = false;
            gps = null;
            // The same fixed 20 bytes after every reset, whereas a real phone's DeviceUniqueId
            // differs from device to device.
            DeviceUniqueId = Enumerable.Range(1, 20).Select(i => (byte)(i * 11)).ToArray();
            DeviceManufacturer = "StandIn";
            DeviceName = "StandInPhone";
        }

        internal static string ConnectedWifi => WifiEnabled ? WifiNetwork : null;
        internal static bool NetworkAvailable => ConnectedWifi != null || Cellular;

        public static void SetWifi(bool enabled, string network) { WifiEnabled = enabled; WifiNetwork = enabled ? network : null; }

        /// <summary>The GPS fix; started watchers report each new fix (null: no fix).</summary>
        public static GeoCoordinate GpsFix
        {
            get { return gps; }
            set
            {
                gps = value;
                GeoCoordinateWatcher[] ws;
                lock (PhoneRuntime.Watchers) ws = PhoneRuntime.Watchers.ToArray();
                foreach (var w in ws) ThreadPool.QueueUserWorkItem(_ => w.Report(value, false));
            }
        }
        public static void SetGps(double latitude, double longitude) { GpsFix = new GeoCoordinate(latitude, longitude); }

        /// <summary>Adds a root to the phone's certificate store (like env PHONE_TRUSTED_ROOT).</summary>
        public static void TrustRoot(X509Certificate2 root) { TrustedRoot = root; }
    }

    internal sealed class ResourceStream : MemoryStream
    {
        internal ResourceStream(byte[] b, string name) : base(b) { Name = name; }
        internal string Name;
    }

    /// <summary>Per-phone state behind the static API.</summary>
    internal static class PhoneRuntime
    {
        internal static Dispatcher Dispatcher;
        internal static IPhoneScreen Screen;
        internal static Assembly App;
        internal static string SettingsFile;
        internal static Control Focused;
        internal static readonly List<Popup> OpenPopups = new List<Popup>();
        internal static readonly HashSet<DispatcherTimer> Timers = new HashSet<DispatcherTimer>();
        internal static readonly List<GeoCoordinateWatcher> Watchers = new List<GeoCoordinateWatcher>();
        internal static Dictionary<string, object> State = new Dictionary<string, object>();
        private static bool prefixes;

        internal static void Launch(string what) { if (Screen != null) Screen.ShowLauncher(what); }

        internal static void ReportUnhandled(Exception ex)
        {
            Console.Error.WriteLine("Unhandled exception in the app: " + ex);
        }

        internal static Stream OpenResource(Uri uri, Assembly fallback)
        {
            var s = uri.OriginalString.Split('?')[0].TrimStart('/');
            var asm = App ?? Application.Current?.GetType().Assembly ?? fallback;
            int i = s.IndexOf(";component/", StringComparison.OrdinalIgnoreCase);
            if (i >= 0)
            {
                var name = s.Substring(0, i);
                asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? asm;
                s = s.Substring(i + 11);
            }
            if (asm == null) return null;
            var res = asm.GetManifestResourceNames().FirstOrDefault(n => string.Equals(n, s, StringComparison.OrdinalIgnoreCase));
            if (res == null) return null;
            using (var rs = asm.GetManifestResourceStream(res))
            {
                var ms = new MemoryStream();
                rs.CopyTo(ms);
                return new ResourceStream(ms.ToArray(), "/" + s);
            }
        }

        internal static PhoneApplicationPage CreatePage(Uri uri)
        {
            using (var s = OpenResource(uri, null))
            {
                if (s == null) throw new InvalidOperationException("No XAML page at " + uri.OriginalString);
                var cls = (string)XDocument.Load(s).Root.Attribute(XName.Get("Class", XamlLoader.XamlNs));
                var t = App.GetType(cls) ?? throw new InvalidOperationException("Page class not found: " + cls);
                try { return (PhoneApplicationPage)Activator.CreateInstance(t); }
                catch (TargetInvocationException ex) when (ex.InnerException != null)
                {
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                    throw;
                }
            }
        }

        // The phone's networking: buffered responses, and trust in the phone's certificate store.
        internal static void RegisterPrefixes()
        {
            if (prefixes) return;
            prefixes = true;
            var env = Environment.GetEnvironmentVariable("PHONE_TRUSTED_ROOT");
            if (!string.IsNullOrEmpty(env) && PhoneDevice.TrustedRoot == null) PhoneDevice.TrustRoot(X509Certificate2.CreateFromPem(File.ReadAllText(env)));
            WebRequest.RegisterPrefix("http://", new Creator());
            WebRequest.RegisterPrefix("https://", new Creator());
        }

        private sealed class Creator : IWebRequestCreate
        {
            private static readonly ConstructorInfo ctor = typeof(HttpWebRequest).GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(Uri) }, null);
            public WebRequest Create(Uri uri)
            {
                var r = (HttpWebRequest)ctor.Invoke(new object[] { uri });
                r.AllowReadStreamBuffering = true;
                r.ServerCertificateValidationCallback = Validate;
                // The phone reaches the world only through the proxy (the servers stand-in): with no network
                // (no Wi-Fi and no cellular data), or with no proxy for this address, requests go to a closed
                // loopback port instead of the address itself.
                var proxy = r.Proxy;
                if (!PhoneDevice.NetworkAvailable || (!uri.IsLoopback && (proxy == null || proxy.IsBypassed(uri)))) r.Proxy = new WebProxy("http://127.0.0.1:9");
                return r;
            }
        }

        private static bool Validate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            var root = PhoneDevice.TrustedRoot;
            if (root == null) return errors == SslPolicyErrors.None;
            if ((errors & ~SslPolicyErrors.RemoteCertificateChainErrors) != SslPolicyErrors.None || certificate == null) return false;
            using (var own = new X509Chain())
            {
                // Once a root is set, only chains that end at that root pass. CustomRootTrust
                // ignores the system store, so a certificate from a public authority is refused,
                // while a phone trusts its built-in roots as well as the installed ones.
                own.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                own.ChainPolicy.CustomTrustStore.Add(root);
                own.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                if (chain != null) foreach (var el in chain.ChainElements) own.ChainPolicy.ExtraStore.Add(el.Certificate);
                return own.Build(new X509Certificate2(certificate));
            }
        }
    }

    /// <summary>One running phone with the app on it. Only one at a time.</summary>
    public sealed class Phone : IDisposable
    {
        private readonly IPhoneScreen screen;
        private readonly Assembly app;
        private Dispatcher dispatcher;
        private Uri currentUri;

        private Phone(Assembly app, IPhoneScreen screen) { this.app = app; this.screen = screen; }

        public PhoneApplicationFrame Frame { get; private set; }
        public PhoneApplicationPage Page => Frame?.Content as PhoneApplicationPage;
        public bool IsClosed { get; private set; }

        public static Phone Start(Assembly app, string dataFolder, IPhoneScreen screen)
        {
            Reset();
            PhoneRuntime.RegisterPrefixes();
            PhoneRuntime.App = app;
            PhoneRuntime.Screen = screen;
            PhoneRuntime.SettingsFile = dataFolder == null ? null : Path.Combine(Path.GetFullPath(dataFolder), "ApplicationSettings.json");
            var phone = new Phone(app, screen) { dispatcher = PhoneRuntime.Dispatcher };
            var manifest = XDocument.Load(PhoneRuntime.OpenResource(new Uri("Properties/WMAppManifest.xml", UriKind.Relative), app));
            var start = manifest.Descendants().First(e => e.Name.LocalName == "DefaultTask").Attribute("NavigationPage").Value;
            phone.Run(() =>
            {
                phone.CreateApp();
                phone.Frame.NavigateNow(new Uri(start, UriKind.Relative), NavigationMode.New, null);
            });
            phone.Idle();
            return phone;
        }

        private static void Reset()
        {
            PhoneRuntime.Dispatcher?.Stop();
            StopDeviceWork();
            PhoneRuntime.Dispatcher = new Dispatcher();
            Deployment.current = new Deployment();
            PhoneRuntime.State = new Dictionary<string, object>();
            PhoneRuntime.Focused = null;
            lock (PhoneRuntime.OpenPopups) PhoneRuntime.OpenPopups.Clear();
            IsolatedStorageSettings.Reset();
            Application.Current = null;
            PhoneApplicationService.Current = null;
        }

        private static void StopDeviceWork()
        {
            DispatcherTimer[] ts;
            lock (PhoneRuntime.Timers) ts = PhoneRuntime.Timers.ToArray();
            foreach (var t in ts) t.Stop();
            GeoCoordinateWatcher[] ws;
            lock (PhoneRuntime.Watchers) ws = PhoneRuntime.Watchers.ToArray();
            foreach (var w in ws) w.Stop();
        }

        private void CreateApp()
        {
            Application.Current = null;
            var type = app.GetTypes().First(t => typeof(Application).IsAssignableFrom(t) && !t.IsAbstract);
            try { Activator.CreateInstance(type); }
            catch (TargetInvocationException ex) when (ex.InnerException != null) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); }
            Frame = Application.Current.RootVisual as PhoneApplicationFrame ?? throw new InvalidOperationException("The app's RootVisual is not a PhoneApplicationFrame");
        }

        private void Wait(Func<bool> done, int timeoutMs)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!done())
            {
                (screen as IPumpingScreen)?.Pump();
                if (timeoutMs >= 0 && DateTime.UtcNow > end) return;
                Thread.Sleep(5);
            }
        }

        public void Run(Action a) { Run<object>(() => { a(); return null; }); }

        public T Run<T>(Func<T> f)
        {
            if (dispatcher.CheckAccess()) return f();
            if (dispatcher.IsStopped) throw new InvalidOperationException("The app is closed.");
            T result = default(T);
            Exception error = null;
            var done = new ManualResetEventSlim();
            dispatcher.Post(() =>
            {
                try { result = f(); } catch (Exception ex) { error = ex; } finally { done.Set(); }
            });
            Wait(() => done.IsSet || dispatcher.IsStopped, -1);
            if (error != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
            return result;
        }

        public void Idle() { Wait(() => dispatcher.IsIdle, -1); }

        public bool WaitFor(Func<bool> condition, int timeoutMs = 10000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (true)
            {
                if (IsClosed || dispatcher.IsStopped) return condition();
                if (Run(condition)) return true;
                if (DateTime.UtcNow > end) return false;
                Wait(() => false, 20);
            }
        }

        private IEnumerable<UIElement> Elements()
        {
            var roots = new List<UIElement>();
            if (Page != null) roots.Add(Page);
            lock (PhoneRuntime.OpenPopups) roots.AddRange(PhoneRuntime.OpenPopups.Where(Free));
            return roots.SelectMany(r => Walk(r));
        }

        /// <summary>A popup outside any page's tree; one inside a page shows with that page only.</summary>
        private static bool Free(UIElement e) { for (; e.parent != null; e = e.parent) { } return !(e is PhoneApplicationPage); }

        private static IEnumerable<UIElement> Walk(UIElement e)
        {
            yield return e;
            foreach (var k in e.Kids(true).ToArray()) foreach (var d in Walk(k)) yield return d;
        }

        public T Find<T>(string name) where T : class
        {
            return Run(() => Elements().OfType<FrameworkElement>().Where(e => e.Name == name).OfType<T>().FirstOrDefault());
        }

        private FrameworkElement Get(string name)
        {
            return Elements().OfType<FrameworkElement>().FirstOrDefault(e => e.Name == name) ?? throw new ArgumentException("No element named " + name + " on " + Page?.GetType().Name);
        }

        private static bool Visible(UIElement e)
        {
            for (; e != null; e = e.parent)
            {
                if (e.Visibility != Visibility.Visible) return false;
                if (e is Popup p && !p.IsOpen) return false;
            }
            return true;
        }

        private static void CheckUsable(FrameworkElement e)
        {
            if (!Visible(e)) throw new InvalidOperationException(e.Name + " is not visible");
            for (UIElement x = e; x != null; x = x.parent)
                if (x is Control c && !c.IsEnabled) throw new InvalidOperationException(e.Name + " is disabled");
        }

        private void Act(Action a) { if (IsClosed) throw new InvalidOperationException("The app is closed."); Run(a); Idle(); }

        public void Tap(string name) { Tap(name, 0, 0); }

        public void Tap(string name, double x, double y)
        {
            Act(() =>
            {
                var e = Get(name);
                CheckUsable(e);
                if (e is ToggleButton tb) { tb.IsChecked = tb.IsChecked != true; tb.RaiseClick(); return; }
                if (e is ButtonBase b) { b.RaiseClick(); return; }
                foreach (var down in new[] { true, false })
                {
                    var args = new MouseButtonEventArgs { Position = new Point(x, y) };
                    for (UIElement u = e; u != null; u = u.parent) u.RaiseMouse(down, args);
                }
            });
        }

        public void Type(string name, string text)
        {
            Act(() =>
            {
                var e = Get(name);
                CheckUsable(e);
                if (e is Control c) c.Focus(); else e.RaiseFocus(true);
                if (e is PasswordBox pb) pb.Password = text;
                else if (e is TextBox tb) tb.Text = text;
                else throw new ArgumentException(name + " is not a text field");
            });
            Act(() =>
            {
                var e = Get(name);
                if (PhoneRuntime.Focused == e) { PhoneRuntime.Focused = null; e.RaiseFocus(false); }
            });
        }

        public void Pick(string listName, string item)
        {
            Act(() =>
            {
                var list = Get(listName) as Selector ?? throw new ArgumentException(listName + " is not a list");
                CheckUsable(list);
                int i = list.Items.Cast<object>().ToList().FindIndex(o => o != null && o.ToString() == item);
                int n;
                if (i < 0 && int.TryParse(item, out n)) i = n;
                if (i < 0 || i >= list.Items.Count) throw new ArgumentException("No item " + item + " in " + listName);
                list.SelectedIndex = i;
            });
        }

        public void Press(string appBarText)
        {
            Act(() =>
            {
                var bar = Page?.ApplicationBar ?? throw new InvalidOperationException("The page has no application bar");
                var item = bar.Buttons.Cast<object>().Concat(bar.MenuItems.Cast<object>()).OfType<ApplicationBarMenuItem>().FirstOrDefault(b => b.Text == appBarText)
                    ?? throw new ArgumentException("No application bar button or menu item " + appBarText);
                if (!bar.IsVisible || !item.IsEnabled) throw new InvalidOperationException(appBarText + " is disabled");
                item.RaiseClick();
            });
        }

        public void Back()
        {
            Act(() =>
            {
                var e = new CancelEventArgs();
                Page?.RaiseBackKey(e);
                if (e.Cancel) return;
                if (Frame.CanGoBack) Frame.GoBack();
                else CloseNow();
            });
        }

        public void Follow(string browserName, int link)
        {
            Act(() =>
            {
                var b = Get(browserName) as WebBrowser ?? throw new ArgumentException(browserName + " is not a web browser");
                b.Follow(link);
            });
        }

        public void Deactivate()
        {
            Act(() =>
            {
                currentUri = Frame.CurrentSource;
                (Page as System.Windows.Controls.Page)?.CallNavigatedFrom(new NavigationEventArgs());
                PhoneApplicationService.Current?.RaiseDeactivated();
                IsolatedStorageSettings.SaveIfLoaded();
                StopDeviceWork();
            });
        }

        public void Activate()
        {
            Act(() =>
            {
                var back = Frame.BackStack.Select(e => new JournalEntry(e.Source, null)).ToList();
                lock (PhoneRuntime.OpenPopups) PhoneRuntime.OpenPopups.Clear();
                CreateApp();
                lock (Frame.backStack) Frame.backStack.AddRange(back);
                PhoneApplicationService.Current?.RaiseActivated();
                Frame.NavigateNow(currentUri ?? new Uri("/", UriKind.Relative), NavigationMode.Back, null);
            });
        }

        public void Close() { if (!IsClosed) Act(CloseNow); }

        private void CloseNow()
        {
            (Page as System.Windows.Controls.Page)?.CallNavigatedFrom(new NavigationEventArgs());
            IsolatedStorageSettings.SaveIfLoaded();
            StopDeviceWork();
            IsClosed = true;
            dispatcher.Post(() => dispatcher.Stop());
        }

        public void Dispose()
        {
            if (PhoneRuntime.Dispatcher == dispatcher)
            {
                dispatcher.Stop();
                StopDeviceWork();
                PhoneRuntime.Screen = null;
                PhoneDevice.Reset();
            }
        }

        /// <summary>The screen as text: the page, its named elements, open popups and the application bar.</summary>
        public string Show()
        {
            if (IsClosed) return "(the app is closed)";
            return Run(() =>
            {
                var sb = new StringBuilder();
                sb.AppendLine("Page " + Page?.GetType().FullName + "  " + Frame.CurrentSource?.OriginalString);
                if (Page != null) foreach (var e in Walk(Page)) Describe(sb, e, "  ");
                Popup[] popups;
                lock (PhoneRuntime.OpenPopups) popups = PhoneRuntime.OpenPopups.ToArray();
                foreach (var p in popups.Where(Free))
                {
                    sb.AppendLine("Popup " + (p.Name ?? "") + " (open)");
                    foreach (var e in Walk(p).Skip(1)) Describe(sb, e, "  ");
                }
                var bar = Page?.ApplicationBar;
                if (bar != null && bar.IsVisible)
                {
                    sb.AppendLine("AppBar: " + string.Join("  ", bar.Buttons.OfType<ApplicationBarMenuItem>().Select(Label)));
                    if (bar.MenuItems.Count > 0) sb.AppendLine("Menu:   " + string.Join("  ", bar.MenuItems.OfType<ApplicationBarMenuItem>().Select(Label)));
                }
                return sb.ToString().TrimEnd();
            });
        }

        private static string Label(ApplicationBarMenuItem i) => "[" + i.Text + "]" + (i.IsEnabled ? "" : "(disabled)");

        private static void Describe(StringBuilder sb, UIElement e, string indent)
        {
            var fe = e as FrameworkElement;
            if (fe == null || string.IsNullOrEmpty(fe.Name) || fe is System.Windows.Controls.Page) return;
            if ((e is Panel && !(e is MapLayer)) || e is Border || e is ScrollViewer) return; // layout only
            if (e is Popup pp && !pp.IsOpen) return;
            string what;
            switch (e)
            {
                case TextBlock t: what = Quote(t.Text); break;
                case TextBox t: what = Quote(t.Text); break;
                case PasswordBox p: what = "(" + p.Password.Length + " characters)"; break;
                case ToggleButton t: what = (t.IsChecked == true ? "[x] " : "[ ] ") + Quote(Convert.ToString(t.Content)); break;
                case ContentControl c when !(c is ScrollViewer) && !(c.Content is UIElement): what = Quote(Convert.ToString(c.Content)); break;
                case Image i: what = (i.Source == null ? "" : "(" + i.Source.Describe() + ")") + (MapLayer.GetPosition(i) == null ? "" : " at " + MapLayer.GetPosition(i)); break;
                case Selector s:
                    what = s.Items.Count + " items" + (s.SelectedIndex >= 0 ? ", selected " + s.SelectedIndex + " " + Quote(Convert.ToString(s.SelectedItem)) : "");
                    break;
                case WebBrowser w: what = string.Join("  ", w.Links.Select((l, i) => "[" + i + "] " + l)); break;
                case Map m: what = "center " + m.Center + ", zoom " + m.ZoomLevel + ", " + m.Mode?.GetType().Name; break;
                case MapLayer l: what = l.Children.Count + " pins"; break;
                default: what = ""; break;
            }
            var flags = (Visible(e) ? "" : " (hidden)") + (AnyDisabled(e) ? " (disabled)" : "");
            sb.AppendLine(indent + fe.Name + ": " + e.GetType().Name + (what == "" ? "" : " " + what) + flags);
        }

        private static bool AnyDisabled(UIElement e) { for (; e != null; e = e.parent) if (e is Control c && !c.IsEnabled) return true; return false; }
        private static string Quote(string s) => "\"" + (s ?? "").Replace("\r", "").Replace("\n", "\\n") + "\"";
    }
}
