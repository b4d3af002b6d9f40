/*
 * Checks the map page against TestPhone's simulated GPS and hotspot server: pins in view, the zoom
 * rule, the pin popup, the detail page, the map mode and the location menu items. OpenMap sets a
 * GPS fix, opens the map from the main page and waits for the seed hotspots' pins. Pins lists the
 * names of the elements on imageLayer, where -1 is the current-position pin and every other name
 * is a hotspot sid. Tests add hotspots to the map server under its lock so that the next view
 * request returns them.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Phone.Controls.Maps;
using PhoneStandIn;
using WlanServers;
using Xunit;

namespace WlanDialer.Tests
{
    public class MapTests
    {
        const double Lat = 39.9087, Lon = 116.3975;

        /// <summary>From MainUIPage to the map, location allowed; with a fix, waits for the seed hotspots' pins.</summary>
        static void OpenMap(TestPhone t, bool fix = true)
        {
            // The fix is set before the page opens, so the first reading is already there.
            if (fix) PhoneDevice.SetGps(Lat, Lon);
            t.Main();
            t.Phone.Press("地图");
            Assert.True(t.Phone.WaitFor(() => t.Phone.Page is MapPage));
            // 29 is the number of pins the seed data gives around the fix at zoom 15.
            if (fix) Assert.True(t.Phone.WaitFor(() => Pins(t).Length == 29));
        }

        static string[] Pins(TestPhone t)
        {
            return t.Phone.Run(() => t.Phone.Find<MapLayer>("imageLayer").Children.OfType<FrameworkElement>().Select(e => e.Name).ToArray());
        }

        static Map TheMap(TestPhone t) { return t.Phone.Find<Map>("Map"); }

        static void AddHotspot(TestPhone t, string sid, double lon, double lat)
        {
            // Name and Address reuse the sid, so the pin can be found by that name.
            lock (t.Servers.Map) t.Servers.Map.Hotspots.Add(new Hotspot { Sid = sid, Name = sid, Address = sid, Longitude = lon, Latitude = lat });
        }

        [Fact]
        public void MapAsksForLocationAndCentresOnFixWithMePinAndHotspotsInView()
        {
            using (var t = new TestPhone())
            {
                // 0.05 degrees east of the fix lies outside the zoom-15 view, so far must get no
                // pin.
                AddHotspot(t, "far", Lon + 0.05, Lat);
                // A name with brackets comes first in the reply; the points after it still show.
                lock (t.Servers.Map) t.Servers.Map.Hotspots.Insert(0, new Hotspot { Sid = "cafe", Name = "咖啡[国贸店]", Address = "", Longitude = Lon, Latitude = Lat });
                // A phone whose culture writes a decimal comma still asks for the view with points.
                t.Phone.Run(() => System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE"));
                OpenMap(t);
                Assert.True(t.Saw("是否开启定位服务？"));
                var map = TheMap(t);
                t.Phone.Run(() =>
                {
                    Assert.Equal(Lat, map.Center.Latitude);
                    Assert.Equal(Lon, map.Center.Longitude);
                    // A fix centres the map on itself at zoom 15.
                    Assert.Equal(15, map.ZoomLevel);
                });
                var pins = Pins(t);
                Assert.Contains("-1", pins);
                Assert.Contains("110101001", pins);
                Assert.DoesNotContain("far", pins);
            }
        }

        [Fact]
        public void ZoomingOutBelow15FetchesNothingAndZoomingInFetchesTheView()
        {
            using (var t = new TestPhone())
            {
                OpenMap(t);
                AddHotspot(t, "zoom14", Lon + 0.0175, Lat); // in the zoom-14 view only
                // At zoom 14 nothing is fetched; near, added after that, shows up only when
                // zooming back to 15 requests the view, and zoom14 lies outside that view.
                t.Phone.Tap("ButtonZoomOut");
                Assert.Equal(14, t.Phone.Run(() => TheMap(t).ZoomLevel));
                AddHotspot(t, "near", Lon, Lat + 0.001);
                t.Phone.Tap("ButtonZoomIn");
                Assert.True(t.Phone.WaitFor(() => Pins(t).Contains("near")));
                // Absence is checked by WaitFor returning false after 500 ms.
                Assert.False(t.Phone.WaitFor(() => Pins(t).Contains("zoom14"), 500));
            }
        }

        [Fact]
        public void TappingAPinShowsNameAndAddressCutAfterTenCharacters()
        {
            using (var t = new TestPhone())
            {
                OpenMap(t);
                // Texts longer than ten characters are cut to ten plus ..., while texts of exactly
                // ten stay whole; the -1 pin shows a fixed name, an empty address and no detail
                // image.
                t.Phone.Tap("110101004");
                Assert.True(t.Phone.Run(() => t.Phone.Find<System.Windows.Controls.Primitives.Popup>("PushpinPopup").IsOpen));
                Assert.Equal("东方新天地购物中心地...", t.Text("txtName"));
                Assert.Equal("东城区东长安街1号东...", t.Text("txtAddress"));
                t.Phone.Tap("110102007"); // exactly 10 characters each
                Assert.Equal("大栅栏商业街游客中心", t.Text("txtName"));
                Assert.Equal("西城区大栅栏街11号", t.Text("txtAddress"));
                t.Phone.Tap("-1");
                Assert.Equal("您的当前位置", t.Text("txtName"));
                Assert.Equal("", t.Text("txtAddress"));
                Assert.Equal(Visibility.Collapsed, t.Phone.Run(() => t.Phone.Find<Image>("imageGoDetail").Visibility));
            }
        }

        [Fact]
        public void DetailImageOpensHotspotPageWithAllFieldsAndTodayMarked()
        {
            using (var t = new TestPhone())
            {
                OpenMap(t);
                t.Phone.Tap("110101001");
                t.Phone.Tap("imageGoDetail");
                Assert.True(t.Phone.WaitFor(() => t.Phone.Page is Views.AccessPointPage));
                Assert.True(t.WaitText("txtName", "王府井电信营业厅"));
                // The province and city come from the hotspot's row of the seed data.
                var row = File.ReadLines(Path.Combine(AppContext.BaseDirectory, "data", "hotspots.txt")).First(l => l.StartsWith("110101001|")).Split('|');
                var expected = new[]
                {
                    "txtType", "营业厅", "txtProvince", row[3], "txtCity", row[4], "txtDistrict", "东城区",
                    "txtAddress", "东城区王府井大街255号", "txtLandmark", "东方广场", "txtCoverage", "室内",
                    "txtopen_mon", "08:30 - 18:00", "txtopen_tue", "08:30 - 18:00", "txtopen_wed", "08:30 - 18:00",
                    "txtopen_thu", "08:30 - 18:00", "txtopen_fri", "08:30 - 18:00", "txtopen_sat", "09:00 - 17:00",
                    "txtopen_sun", "09:00 - 17:00",
                };
                // Province and city are taken from fields 3 and 4 of the sid's row in the seed
                // file, so they follow the data.
                for (int i = 0; i < expected.Length; i += 2) Assert.Equal(expected[i + 1], t.Text(expected[i]));
                var rows = new[] { "stackPaneSun", "stackPaneMon", "stackPanelTue", "stackPaneWed", "stackPaneThu", "stackPaneFri", "stackPaneSat" };
                // DayOfWeek numbers Sunday as 0, which is why rows starts with the Sunday panel;
                // only today's panel may be orange.
                int today = (int)DateTime.Today.DayOfWeek;
                for (int d = 0; d < 7; d++)
                {
                    var bg = t.Phone.Run(() => t.Phone.Find<StackPanel>(rows[d]).Background as SolidColorBrush);
                    Assert.Equal(d == today, bg != null && bg.Color.Equals(Colors.Orange));
                }
            }
        }

        [Fact]
        public void ModeButtonSwitchesBetweenRoadAndAerial()
        {
            using (var t = new TestPhone())
            {
                OpenMap(t);
                Assert.IsType<RoadMode>(t.Phone.Run(() => TheMap(t).Mode));
                // Each press of 模式 toggles between road and aerial mode.
                t.Phone.Press("模式");
                Assert.IsType<AerialMode>(t.Phone.Run(() => TheMap(t).Mode));
                t.Phone.Press("模式");
                Assert.IsType<RoadMode>(t.Phone.Run(() => TheMap(t).Mode));
            }
        }

        [Fact]
        public void MenuTurnsLocationOffAndOnAndLocateAsksForLocationWhenOff()
        {
            using (var t = new TestPhone())
            {
                OpenMap(t);
                // Turning location off removes the -1 pin, and 定位 then asks for location to be
                // enabled from the menu; turning it on asks the location question again, so it
                // appears twice in all.
                t.Phone.Press("关闭定位");
                Assert.DoesNotContain("-1", Pins(t));
                t.Phone.Press("定位");
                Assert.True(t.Saw("请在菜单项中开启定位服务,然后重新定位！"));
                t.Phone.Press("开启定位");
                lock (t.Screen.Shown) Assert.Equal(2, t.Screen.Shown.Count(s => s.StartsWith("是否开启定位服务")));
                Assert.True(t.Phone.WaitFor(() => Pins(t).Contains("-1")));
            }
        }

        [Fact]
        public void LocationIsOneFixAndLocateTakesANewOne()
        {
            using (var t = new TestPhone())
            {
                OpenMap(t);
                // Moving the GPS does not move the map, checked by a 300 ms wait that must see no
                // change; 定位 then takes the new fix for both the centre and the -1 pin.
                PhoneDevice.SetGps(Lat + 0.002, Lon);
                Assert.False(t.Phone.WaitFor(() => TheMap(t).Center.Latitude != Lat, 300));
                t.Phone.Press("定位");
                Assert.True(t.Phone.WaitFor(() => TheMap(t).Center.Latitude == Lat + 0.002));
                Assert.Equal(Lat + 0.002, t.Phone.Run(() => MapLayer.GetPosition(t.Phone.Find<Image>("-1")).Latitude));
            }
        }

        [Fact]
        public void PrivacyItemOpensPrivacyPageAndBackReleasesTheGpsWatcher()
        {
            using (var t = new TestPhone())
            {
                // With no fix the watcher is still waiting when the page is left.
                OpenMap(t, fix: false); // the watcher waits for a first fix
                var page = (MapPage)t.Phone.Page;
                t.Phone.Press("隐私声明");
                Assert.IsType<Views.Privacypolicy>(t.Phone.Page);
                Assert.Contains("我们决不会向任何第三方透露您的位置数据", t.Text("textBlock1"));
                t.Phone.Back();
                Assert.Same(page, t.Phone.Page);
                t.Phone.Back();
                Assert.IsType<Views.MainUIPage>(t.Phone.Page);
                PhoneDevice.SetGps(Lat, Lon);
                // After Back to the main page a new fix must not reach the map page, so its Center
                // stays null.
                Assert.False(t.Phone.WaitFor(() => page.Center != null, 500));
            }
        }
    }
}
