// Stand-in for the Windows Phone 7 SDK (Silverlight XAML parser and data binding): builds a XAML element tree
// into a component at run time (Application.LoadComponent) and keeps {Binding} expressions up to date.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;

namespace PhoneStandIn
{
    internal static class XamlLoader
    {
        internal const string Presentation = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
        internal const string XamlNs = "http://schemas.microsoft.com/winfx/2006/xaml";
        private static readonly string[] PresentationNamespaces =
        {
            "System.Windows.Controls", "System.Windows.Controls.Primitives", "System.Windows", "System.Windows.Media",
            "System.Windows.Media.Imaging", "Microsoft.Phone.Controls", "Microsoft.Phone.Shell"
        };
        private static readonly ConcurrentDictionary<string, Type> types = new ConcurrentDictionary<string, Type>();
        [ThreadStatic] internal static int Loading;

        internal static void Load(object component, XElement root)
        {
            var fe = component as FrameworkElement;
            var scope = fe != null ? (fe.NameScope ?? (fe.NameScope = new Dictionary<string, object>())) : new Dictionary<string, object>();
            Loading++;
            try { Apply(component, root, component, scope); }
            finally { Loading--; }
            if (fe != null) BindingExpr.RefreshTree(fe);
        }

        internal static Type Resolve(XName name)
        {
            string ns = name.NamespaceName, local = name.LocalName;
            return types.GetOrAdd(ns + "|" + local, _ =>
            {
                IEnumerable<string> candidates;
                if (ns == Presentation) candidates = PresentationNamespaces.Select(n => n + "." + local);
                else if (ns.StartsWith("clr-namespace:")) candidates = new[] { ns.Substring(14).Split(';')[0] + "." + local };
                else throw new InvalidOperationException("Unknown XAML namespace " + ns);
                // The assembly= part of a clr-namespace is dropped and each loaded assembly is
                // tried in turn, whereas Silverlight takes the type from the assembly the
                // namespace names.
                var asms = new[] { typeof(XamlLoader).Assembly, PhoneRuntime.App }.Concat(AppDomain.CurrentDomain.GetAssemblies()).Where(a => a != null).Distinct().ToArray();
                foreach (var c in candidates)
                    foreach (var a in asms)
                    {
                        var t = a.GetType(c);
                        if (t != null) return t;
                    }
                throw new InvalidOperationException("XAML type not found: " + name);
            });
        }

        private static PropertyInfo Prop(Type t, string name)
        {
            for (; t != null; t = t.BaseType)
            {
                var p = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (p != null) return p;
            }
            return null;
        }

        private static void Register(Dictionary<string, object> scope, object obj, string name)
        {
            scope[name] = obj;
            if (obj is FrameworkElement fe) fe.Name = name;
        }

        private static void Apply(object obj, XElement el, object component, Dictionary<string, object> scope)
        {
            var type = obj.GetType();
            var events = new List<KeyValuePair<EventInfo, string>>();
            foreach (var a in el.Attributes())
            {
                if (a.IsNamespaceDeclaration) continue;
                if (a.Name.NamespaceName == XamlNs) { if (a.Name.LocalName == "Name") Register(scope, obj, a.Value); continue; }
                // Attached properties such as Grid.Row, and attributes in any other namespace, are
                // skipped here, whereas Silverlight sets them on the element.
                if (a.Name.NamespaceName != "" || a.Name.LocalName.Contains(".")) continue; // attached properties
                var local = a.Name.LocalName;
                if (local == "Name") { Register(scope, obj, a.Value); continue; }
                var ev = type.GetEvent(local);
                if (ev != null) { events.Add(new KeyValuePair<EventInfo, string>(ev, a.Value)); continue; }
                var p = Prop(type, local);
                // An attribute that names no writable property is skipped here, whereas
                // Silverlight fails the load with a XamlParseException.
                if (p == null || !p.CanWrite) continue;
                var v = a.Value.Trim();
                // Only {Binding} is handled among markup extensions; others such as
                // {StaticResource} leave the property unset here, whereas Silverlight resolves
                // them.
                if (v.StartsWith("{"))
                {
                    if (v.StartsWith("{Binding") && obj is UIElement target) BindingExpr.Add(target, p, v);
                    continue;
                }
                // A value that fails to convert is dropped silently here, whereas Silverlight
                // throws a XamlParseException.
                try { p.SetValue(obj, Convert(a.Value, p.PropertyType)); } catch (Exception) { }
            }
            foreach (var c in el.Elements())
            {
                var local = c.Name.LocalName;
                int dot = local.IndexOf('.');
                if (dot >= 0)
                {
                    var p = Prop(type, local.Substring(dot + 1));
                    if (p == null) continue;
                    var current = p.GetValue(obj);
                    if (current is IList list && (typeof(IList).IsAssignableFrom(p.PropertyType) || !p.CanWrite))
                        foreach (var item in c.Elements()) list.Add(Create(item, component, scope));
                    else if (p.CanWrite && c.Elements().Any())
                        p.SetValue(obj, Create(c.Elements().First(), component, scope));
                    continue;
                }
                AddContent(obj, Create(c, component, scope));
            }
            if (!el.HasElements && !string.IsNullOrWhiteSpace(el.Value))
            {
                if (obj is TextBlock tb) tb.Text = el.Value.Trim();
                else if (obj is TextBox tx) tx.Text = el.Value.Trim();
                else AddContent(obj, el.Value.Trim());
            }
            foreach (var e in events)
            {
                var m = FindMethod(component.GetType(), e.Value);
                if (m == null) throw new InvalidOperationException("Handler " + e.Value + " not found on " + component.GetType());
                e.Key.AddEventHandler(obj, Delegate.CreateDelegate(e.Key.EventHandlerType, component, m));
            }
        }

        private static MethodInfo FindMethod(Type t, string name)
        {
            for (; t != null; t = t.BaseType)
            {
                var m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).FirstOrDefault(x => x.Name == name && x.GetParameters().Length == 2);
                if (m != null) return m;
            }
            return null;
        }

        private static object Create(XElement el, object component, Dictionary<string, object> scope)
        {
            var obj = Activator.CreateInstance(Resolve(el.Name));
            Apply(obj, el, component, scope);
            return obj;
        }

        private static void AddContent(object parent, object child)
        {
            switch (parent)
            {
                case Panel p: p.Children.Add((UIElement)child); break;
                case Border b: b.Child = (UIElement)child; break;
                case System.Windows.Controls.Primitives.Popup pp: pp.Child = (UIElement)child; break;
                case UserControl u: u.Content = (UIElement)child; break;
                case ContentControl cc: cc.Content = child; break;
                case ItemsControl ic: ic.Items.Add(child); break;
                case Microsoft.Phone.Controls.Maps.Map map: map.Children.Add((UIElement)child); break;
                case Microsoft.Phone.Shell.ApplicationBar bar:
                    if (child is Microsoft.Phone.Shell.ApplicationBarIconButton) bar.Buttons.Add(child); else bar.MenuItems.Add(child);
                    break;
                case Application app: app.ApplicationLifetimeObjects.Add(child); break;
                default: throw new InvalidOperationException(parent.GetType().Name + " takes no content");
            }
        }

        internal static object Convert(string s, Type t)
        {
            var u = Nullable.GetUnderlyingType(t);
            if (u != null) t = u;
            var ci = CultureInfo.InvariantCulture;
            if (t == typeof(string) || t == typeof(object)) return s;
            if (t.IsEnum) return Enum.Parse(t, s.Replace("|", ","), true);
            if (t == typeof(double)) return s == "Auto" ? double.NaN : double.Parse(s, ci);
            if (t == typeof(int)) return int.Parse(s, ci);
            if (t == typeof(bool)) return bool.Parse(s);
            if (t == typeof(Uri)) return new Uri(s, UriKind.RelativeOrAbsolute);
            var n = s.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x == "Auto" ? double.NaN : double.Parse(x, ci)).ToArray;
            if (t == typeof(Thickness)) { var d = n(); return d.Length == 1 ? new Thickness(d[0]) : d.Length == 2 ? new Thickness(d[0], d[1], d[0], d[1]) : new Thickness(d[0], d[1], d[2], d[3]); }
            if (t == typeof(Point)) { var d = n(); return new Point(d[0], d[1]); }
            if (t == typeof(GridLength))
            {
                if (s == "Auto") return GridLength.Auto;
                if (s.EndsWith("*")) return new GridLength(s == "*" ? 1 : double.Parse(s.TrimEnd('*'), ci), GridUnitType.Star);
                return new GridLength(double.Parse(s, ci), GridUnitType.Pixel);
            }
            if (t == typeof(Color)) return Colors.Parse(s);
            if (t.IsAssignableFrom(typeof(SolidColorBrush))) return new SolidColorBrush(Colors.Parse(s));
            if (t.IsAssignableFrom(typeof(BitmapImage))) return new BitmapImage(new Uri(s, UriKind.RelativeOrAbsolute));
            if (t == typeof(System.Device.Location.GeoCoordinate)) { var d = n(); return new System.Device.Location.GeoCoordinate(d[0], d[1]); }
            throw new FormatException("No conversion to " + t.Name);
        }
    }

    /// <summary>One {Binding Path[, Mode=TwoWay]} on a target property; the source is the target's DataContext.</summary>
    internal sealed class BindingExpr
    {
        private UIElement target;
        private PropertyInfo prop;
        private string path;
        private bool twoWay, busy;
        private object source;

        internal static void Add(UIElement target, PropertyInfo prop, string markup)
        {
            var b = new BindingExpr { target = target, prop = prop, path = "" };
            // Only Path and Mode are read; Converter, ElementName, Source and the other binding
            // settings are ignored. Any Mode but TwoWay acts as OneWay, so a OneTime binding still
            // follows later source changes, unlike in Silverlight.
            foreach (var part in markup.Trim('{', '}').Substring(7).Split(','))
            {
                var kv = part.Split(new[] { '=' }, 2).Select(x => x.Trim()).ToArray();
                if (kv.Length == 1) { if (kv[0] != "") b.path = kv[0]; }
                else if (kv[0] == "Path") b.path = kv[1];
                else if (kv[0] == "Mode") b.twoWay = kv[1] == "TwoWay";
            }
            (target.Bindings ?? (target.Bindings = new List<BindingExpr>())).Add(b);
        }

        internal static void RefreshTree(UIElement root)
        {
            if (XamlLoader.Loading > 0 || root == null) return;
            if (root.Bindings != null) foreach (var b in root.Bindings.ToArray()) b.Refresh();
            foreach (var k in root.Kids(true).ToArray()) RefreshTree(k);
        }

        private void Refresh()
        {
            var dc = (target as FrameworkElement)?.DataContext;
            if (!ReferenceEquals(dc, source))
            {
                if (source is INotifyPropertyChanged o) o.PropertyChanged -= OnSource;
                source = dc;
                if (source is INotifyPropertyChanged n) n.PropertyChanged += OnSource;
            }
            Push();
        }

        private void OnSource(object sender, PropertyChangedEventArgs e)
        {
            // Only a change to the first segment of the path triggers an update, whereas
            // Silverlight also listens to each object further along the path.
            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == path.Split('.')[0]) Push();
        }

        private object Eval()
        {
            object v = source;
            if (path == "" || path == ".") return v;
            foreach (var seg in path.Split('.'))
            {
                if (v == null) return null;
                v = v.GetType().GetProperty(seg)?.GetValue(v);
            }
            return v;
        }

        private static object Coerce(object v, Type t)
        {
            if (v == null || t.IsInstanceOfType(v)) return v;
            if (v is string s) return XamlLoader.Convert(s, t);
            return System.Convert.ChangeType(v, Nullable.GetUnderlyingType(t) ?? t, CultureInfo.InvariantCulture);
        }

        private void Push()
        {
            if (busy) return;
            busy = true;
            try
            {
                var v = Coerce(Eval(), prop.PropertyType);
                if (v == null && prop.PropertyType.IsValueType && Nullable.GetUnderlyingType(prop.PropertyType) == null) return;
                prop.SetValue(target, v);
            }
            catch (Exception) { }
            finally { busy = false; }
        }

        internal void TargetChanged(string property)
        {
            // Writing back works only for a single-segment path, whereas a TwoWay binding in
            // Silverlight also writes through a dotted path.
            if (!twoWay || busy || property != prop.Name || source == null || path == "" || path.Contains(".")) return;
            busy = true;
            try
            {
                var sp = source.GetType().GetProperty(path);
                if (sp != null && sp.CanWrite) sp.SetValue(source, Coerce(prop.GetValue(target), sp.PropertyType));
            }
            catch (Exception) { }
            finally { busy = false; }
        }
    }
}
