/*
 * A phone map page that shows access point pins, fetched from a server for the visible area, and
 * an optional pin for the user's current position. When location is switched on, a watcher fix
 * goes through the dispatcher to MyPositionChanged, which stops the watcher, stores the fix and
 * calls CenterLocation to recenter, place the current-position pin and request points. Ends of map
 * view changes also call GetRefreshMapData, and ResponseCallback parses the reply and adds each
 * new point to both _pushpins and imageLayer. The list and the layer are tied by Sid, which is
 * also stored as each pin Image's Name. A pin tap looks up its model by that name and opens a
 * popup at the last map press point.
 */
using Microsoft.Phone.Controls;
using Microsoft.Phone.Controls.Maps;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Device.Location;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WlanDialer.Models;

namespace WlanDialer
{
    /// <summary>
    /// The page sets itself as DataContext and raises PropertyChanged for Zoom and Center, so any
    /// binding to those properties sees the changes made here.
    /// </summary>
    public class MapPage : PhoneApplicationPage, INotifyPropertyChanged
    {
        /// <summary>
        /// GetRefreshMapData only sends a request when Map.ZoomLevel is at or above this level, and
        /// CenterLocation resets Zoom to it.
        /// </summary>
        private const double DefaultZoomLevel = 15.0;//默认级别
        /// <summary>
        /// MaxZoomLevel and MinZoomLevel bound the Zoom setter; values outside are clamped, not
        /// rejected.
        /// </summary>
        private const double MaxZoomLevel = 21.0;//最大级别
        private const double MinZoomLevel = 1.0;//最小级别
        private const string MAP_URL = "http://update.wlan-hotspots.example:8080/wlanapi/map?";
        /// <summary>
        /// Used as the Sid of the current-position model and as the Name of its image;
        /// pushpin_MouseLeftButtonUp and CloseLocation compare against it to tell that pin from
        /// server points.
        /// </summary>
        private const string MyModel_Sid = "-1";//我的位置的Sid为-1 该标记用于2D地图区分是否是本身的坐标
        /// <summary>
        /// Null whenever location is off; the button, menu and position handlers test it for that
        /// state.
        /// </summary>
        private GeoCoordinateWatcher watcher;//定位对象
        /// <summary>
        /// Created once by CenterLocation and reused for every later fix; CloseLocation takes it
        /// off the layer but keeps the object.
        /// </summary>
        private Image mylocationImage;//定位标记图片
        /// <summary>
        /// Holds the latest fix written by MyPositionChanged; CenterLocation copies it into Center.
        /// </summary>
        private GeoCoordinate DefaultLocation;//默认坐标
        #region  地图控件、界面UI控件
        internal System.Windows.Controls.Canvas LayoutRoot;
        internal System.Windows.Controls.Border MapView;
        internal Microsoft.Phone.Controls.Maps.Map Map;
        internal System.Windows.Controls.Button ButtonZoomIn;
        internal System.Windows.Controls.Button ButtonZoomOut;
        internal Microsoft.Phone.Controls.Maps.MapLayer imageLayer;
        internal System.Windows.Controls.Primitives.Popup PushpinPopup;
        internal System.Windows.Controls.Border border1;
        internal System.Windows.Controls.Canvas pCanvas;
        internal System.Windows.Controls.TextBlock txtName;
        internal System.Windows.Controls.TextBlock txtAddress;
        internal System.Windows.Controls.Image imageGoDetail;
        internal Microsoft.Phone.Shell.ApplicationBar applicationBar;
        private bool _contentLoaded;
        #endregion

        #region 地图编码服务
        /// <summary>
        /// For obtaining a Bing Maps Developer or Enterprise Key and more
        /// information about Bing Maps, see http://www.microsoft.com/maps/create-a-bing-maps-key.html.
        /// </summary>
        private readonly CredentialsProvider _credentialsProvider = new ApplicationIdCredentialsProvider("YOUR_BING_MAPS_KEY");
        #endregion 地图编码服务

        /// <summary>
        /// Each model here has an image on imageLayer whose Name equals the model's Sid; Sid
        /// equality is what keeps duplicates out.
        /// </summary>
        private readonly ObservableCollection<PushpinModel> _pushpins = new ObservableCollection<PushpinModel>(); //源图钉

        /// <summary>
        /// Starting with an empty delegate lets NotifyPropertyChanged invoke the event without a
        /// null check.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        /// <summary>
        /// InitializeComponent must run first because InitializeDefaults may start location, which
        /// later uses the named controls such as imageLayer.
        /// </summary>
        public MapPage()
        {
            InitializeComponent();
            DataContext = this;
            InitializeDefaults();
        }

        public CredentialsProvider CredentialsProvider
        {
            get { return _credentialsProvider; }
        }

        #region 手机数据模型

        private double _zoom;//默认级别0
        /// <summary>
        /// Example: setting 25 stores 21 and setting 0 stores 1.
        /// </summary>
        public double Zoom
        {
            get { return _zoom; }
            set
            {
                //应用Zoom级别
                var zoom = Math.Max(MinZoomLevel, Math.Min(MaxZoomLevel, value));
                // A value that clamps to the current one raises nothing; Zoom++ at 21 gives 22,
                // which clamps back to 21 with no event.
                if (_zoom != zoom)
                {
                    _zoom = zoom;
                    NotifyPropertyChanged("Zoom");
                }

            }
        }

        private GeoCoordinate _center;
        public GeoCoordinate Center
        {
            get { return _center; }
            set
            {
                if (_center != value)
                {
                    _center = value;
                    NotifyPropertyChanged("Center");
                }
            }
        }
        #endregion 手机数据模型

        #region 初始化
        /// <summary>
        /// Cancel leaves watcher null, so the open-location menu item can ask again later.
        /// </summary>
        private void InitializeDefaults()
        {
            var result = MessageBox.Show("是否开启定位服务？开启后，系统会在地图上显示您的当前位置。", "无线热点助手", MessageBoxButton.OKCancel);

            if (result == MessageBoxResult.OK)
            {
                OpenLocation();
            }
            else
            {
                watcher = null;
            }
        }
        #endregion 初始化

        #region 地图事件
        /// <summary>
        /// The work is queued to the UI dispatcher because MyPositionChanged updates map properties
        /// and layer children.
        /// </summary>
        private void watcher_PositionChanged(object sender, GeoPositionChangedEventArgs<GeoCoordinate> e)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                MyPositionChanged(e);
            });
        }

        /// <summary>
        /// 我的位置改变
        /// </summary>
        /// <param name="e"></param>
        void MyPositionChanged(GeoPositionChangedEventArgs<GeoCoordinate> e)
        {
            // Location is a single fix. The watcher stops at the first position, and the location
            // button starts it again for a new fix. A change queued before location was closed or
            // the page was left finds watcher null and is dropped.
            if (watcher == null)
                return;
            watcher.Stop();
            // Only latitude and longitude are copied from the fix.
            DefaultLocation = new GeoCoordinate(e.Position.Location.Latitude, e.Position.Location.Longitude);
            CenterLocation();
        }
        #endregion 地图事件

        #region 自定义事件
        /// <summary>
        /// Aerial switches to road; any other mode switches to aerial with labels.
        /// </summary>
        private void ChangeMapMode()
        {
            if (Map.Mode is AerialMode)
            {
                Map.Mode = new RoadMode();
            }
            else
            {

                Map.Mode = new AerialMode(true /* show labels */);
            }
        }

        /// <summary>
        /// 居中我的位置
        /// </summary>
        private void CenterLocation()
        {
            // Setting through the properties raises PropertyChanged, and the current-position pin
            // below is placed at this same Center.
            Center = DefaultLocation;
            Zoom = DefaultZoomLevel;

            string uri = "/Resources/Icons/Pushpins/map_pin_me.png";
            PositionOrigin origin = PositionOrigin.Center;
            if (mylocationImage == null)
            {
                // GetPinImage attaches the shared tap handler, so tapping this pin opens the popup
                // with the current-position text.
                mylocationImage = GetPinImage(uri, MyModel_Sid);
            }

            // A new model is built on every call but is only added when no model with Sid "-1" is
            // in the list.
            var model = new PushpinModel();
            model.Sid = MyModel_Sid;

            bool isExist = false;
            // The "me" image is created once and is added to the layer only while no model with
            // Sid "-1" exists. An element can have only one parent, so adding it twice would fail;
            // an image already there is moved to the new position instead.
            foreach (var item in _pushpins)
            {
                if (item.Sid == MyModel_Sid)
                    isExist = true;
            }
            if (!isExist)
            {
                _pushpins.Add(model);
                imageLayer.AddChild(mylocationImage, Center, origin);
            }
            else
            {
                MapLayer.SetPosition(mylocationImage, Center);
            }
            // Once the pin is placed, points for the new view are requested.
            GetRefreshMapData();
        }

        /// <summary>
        /// 刷新地图数据
        /// </summary>
        private void GetRefreshMapData()
        {
            // Example: at zoom 14.5 nothing is requested, so zoomed-out views never ask for a wide
            // area.
            if (Map.ZoomLevel >= DefaultZoomLevel)
            {
                 //获得可视的左上角和右下角坐标
                GeoCoordinate northwest;
                // The corners are taken from fixed pixel points (0,0) and (480,800) of the map
                // control; the query is built from the coordinates written to northwest and
                // southeast.
                Map.TryViewportPointToLocation(new Point(0, 0), out northwest);
                GeoCoordinate southeast;
                Map.TryViewportPointToLocation(new Point(480, 800), out southeast);

                //组装请求的地图数据
                string uriMap = string.Format(CultureInfo.InvariantCulture, "nw_longitude={0}&nw_latitude={1}&se_longitude={2}&se_latitude={3}", northwest.Longitude, northwest.Latitude, southeast.Longitude, southeast.Latitude);
                // The request is asynchronous; its pins are added later in ResponseCallback.
                DoHttpWebRequest(MAP_URL + uriMap);
            }
        }

        /// <summary>
        /// 请求接入点信息
        /// </summary>
        /// <param name="url"></param>
        private void DoHttpWebRequest(string url)
        {
            // The request is passed as the async state so ResponseCallback can call EndGetResponse
            // on the same object.
            HttpWebRequest webRequest = (HttpWebRequest)System.Net.WebRequest.Create(url);
            webRequest.BeginGetResponse(ResponseCallback, webRequest);
        }

        /// <summary>
        /// 创建图钉图片
        /// </summary>
        /// <param name="imageUri"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        private Image GetPinImage(string imageUri, string name)
        {
            // Stretch None draws the icon at its own pixel size; Opacity 0.8 leaves the map
            // visible beneath it.
            Image image = new Image();
            image.Source = new BitmapImage(new Uri(imageUri, UriKind.Relative));
            image.Opacity = 0.8;
            image.Stretch = Stretch.None;
            // The Name is the only link from a tapped image back to its model in _pushpins.
            image.Name = name;
            image.MouseLeftButtonUp += pushpin_MouseLeftButtonUp;
            return image;
        }

        /// <summary>
        /// 请求地图完成回调
        /// </summary>
        /// <param name="result"></param>
        private void ResponseCallback(IAsyncResult result)
        {
            // Any exception from the request, the response or the read is caught here and ends the
            // call without adding pins.
            try
            {
                HttpWebRequest request = (HttpWebRequest)result.AsyncState;
                WebResponse response = request.EndGetResponse(result);
                using (Stream stream = response.GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string contents = reader.ReadToEnd();
                        // The response arrives off the UI thread, so the pins and the map layer
                        // are updated through the Dispatcher. The surrounding try covers only the
                        // request and the read; in this later block a match that does not read as
                        // a point, such as a bracketed list, is skipped.
                        Dispatcher.BeginInvoke(() =>
                        {
                            //自定义数据
                            if (contents != "")
                            {
                                //使用正则表达式解析json
                                MatchCollection matchers = Regex.Matches(contents, @"(\{[^\[\]\{\}]*\})|(\[[^\[\]\{\}]*\])");
                                // The pattern matches only innermost brace or bracket groups.
                                // Example: in {"list":[{"sid":"7"}]} only {"sid":"7"} matches,
                                // because the outer object and the list contain nested brackets.
                                PushpinModel pushpin;
                                bool isExist;

                                foreach (Match m in matchers)
                                {
                                    if (m.Value != null)
                                    {
                                        try
                                        {
                                            // A match that fails to deserialize is skipped and the
                                            // loop goes on to the next one.
                                            pushpin = ReadToObject(m.Value);
                                        }
                                        catch (Exception)
                                        {
                                            continue;
                                        }
                                        isExist = false;
                                        // Points already in the list are skipped, so overlapping
                                        // refreshes after panning do not stack images.
                                        foreach (var item in _pushpins)
                                        {
                                            if (item.Sid.Equals(pushpin.Sid))
                                            {
                                                isExist = true;
                                                break;
                                            }
                                        }

                                        if (!isExist)
                                        {
                                            string uri = "/Resources/Icons/Pushpins/map_pin.png";
                                            PositionOrigin origin = PositionOrigin.Center;
                                            // The image goes on the layer and the model into the
                                            // list together; a tap needs both to show details.
                                            imageLayer.AddChild(GetPinImage(uri, pushpin.Sid), new GeoCoordinate(pushpin.Latitude, pushpin.Longitude), origin);
                                            _pushpins.Add(pushpin);
                                        }
                                    }
                                }
                            }
                        });
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// 解析json字符串
        /// </summary>
        /// <param name="jsonString"></param>
        /// <returns>类对象</returns>
        private static PushpinModel ReadToObject(string jsonString)
        {
            // The text is encoded as UTF-16 bytes, an encoding the JSON reader accepts.
            using (MemoryStream textStream = new MemoryStream(Encoding.Unicode.GetBytes(jsonString)))
            {
                // A new serializer is built for each match.
                DataContractJsonSerializer json = new DataContractJsonSerializer(typeof(PushpinModel));
                return (PushpinModel)json.ReadObject(textStream);
            }
        }
        #endregion 自定义方法

        #region INotifyPropertyChanged实现
        private void NotifyPropertyChanged(string propertyName)
        {
            this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion INotifyPropertyChanged实现

        #region 地图事件
        /// <summary>
        /// Holds the last press point on the map, relative to the sender, recorded by
        /// Map_MouseLeftButtonDown and used to place the popup.
        /// </summary>
        private Point mpoint = new Point();

        /// <summary>
        /// Finds the model whose Sid equals the tapped image's Name; if several matched, the last
        /// one would win.
        /// </summary>
        private void pushpin_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var image = (Image)sender;
            PushpinModel model = null;
            foreach (PushpinModel item in _pushpins)
            {
                if (item.Sid == image.Name)
                {
                    model = item;
                }
            }
            if (model != null)
            {
                if (model.Sid != MyModel_Sid)
                {
                    // Example: a 14-character name shows its first 10 characters followed by
                    // "...".
                    if (model.Name.Length > 10)
                    {
                        txtName.Text = model.Name.Substring(0, 10) + "...";
                    }
                    else
                    {
                        txtName.Text = model.Name;
                    }

                    if (model.Address.Length > 10)
                    {
                        txtAddress.Text = model.Address.Substring(0, 10) + "...";
                    }
                    else
                    {
                        txtAddress.Text = model.Address;
                    }
                    // Server points use size 15 with the detail arrow shown; the current-position
                    // pin uses 17 and hides the arrow.
                    txtName.FontSize = 15.0;
                    imageGoDetail.Visibility = System.Windows.Visibility.Visible;
                    // The Sid kept in Tag is read by Image_MouseLeftButtonUp to build the detail
                    // page address.
                    imageGoDetail.Tag = model.Sid;
                }
                else
                {
                    txtName.Text = "您的当前位置";
                    txtAddress.Text = "";
                    imageGoDetail.Visibility = System.Windows.Visibility.Collapsed;
                    txtName.FontSize = 17.0;
                }

                PushpinPopup.IsOpen = true;
                // The popup is raised by the canvas height so it sits above the press point.
                // Example: a press at Y 300 with a 100-high canvas puts the top at 200.
                Canvas.SetTop(PushpinPopup, mpoint.Y - pCanvas.Height);
                Canvas.SetLeft(PushpinPopup, mpoint.X);
            }
        }

        /// <summary>
        /// Each finished pan or zoom requests points for the new view; duplicates are filtered in
        /// ResponseCallback.
        /// </summary>
        private void Map_ViewChangeEnd(object sender, MapEventArgs e)
        {
            GetRefreshMapData();
        }

        private void OpenLocation()
        {
            // MovementThreshold is in meters, so smaller moves raise no PositionChanged.
            watcher = new GeoCoordinateWatcher(GeoPositionAccuracy.Default);
            watcher.MovementThreshold = 20;
            watcher.PositionChanged += watcher_PositionChanged;
            // Start returns at once; the fix arrives later through watcher_PositionChanged.
            watcher.Start();
        }

        /// <summary>
        /// Turns location off and removes the current-position image and model, so the next fix
        /// adds both again.
        /// </summary>
        private void CloseLocation()
        {
            if (watcher != null)
            {
                // The handler is detached before Stop and Dispose, so no further position change is
                // delivered to this page afterwards.
                watcher.PositionChanged -= watcher_PositionChanged;
                watcher.Stop();
                watcher.Dispose();
            }
            watcher = null;
            if (mylocationImage != null)
            {
                imageLayer.Children.Remove(mylocationImage);
            }
            foreach (PushpinModel item in _pushpins)
            {
                if (item.Sid == MyModel_Sid)
                {
                    _pushpins.Remove(item);
                    // The break is needed: removing from the collection inside its own foreach
                    // would throw on the next step.
                    break;
                }
            }
        }

        /// <summary>
        /// Tears the watcher down as CloseLocation does but leaves the current-position pin; the
        /// back navigation itself is not cancelled.
        /// </summary>
        private void PhoneApplicationPage_BackKeyPress(object sender, CancelEventArgs e)
        {
            if (watcher != null)
            {
                watcher.PositionChanged -= watcher_PositionChanged;
                watcher.Stop();
                watcher.Dispose();
                watcher = null;
            }
        }

        private void Map_Loaded(object sender, RoutedEventArgs e)
        {
        }
        #endregion 地图事件

        #region 页面事件
        /// <summary>
        /// 隐私声明事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ApplicationBarMenuItem_privacy_policy_Click(object sender, System.EventArgs e)
        {
            // Opens the privacy policy page.
            this.NavigationService.Navigate(new System.Uri("/Views/Privacypolicy.xaml", System.UriKind.Relative));
        }

        /// <summary>
        /// 定位按钮事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ButtonLocation_Click(object sender, EventArgs e)
        {
            try
            {
                if (watcher != null)
                {
                    // Restarts the watcher that MyPositionChanged stopped after the last fix; the
                    // next fix recenters the map.
                    watcher.Start();
                }
                else
                {
                    // A null watcher means location was declined or closed, so the user is sent to
                    // the menu item.
                    MessageBox.Show("请在菜单项中开启定位服务,然后重新定位！");
                }
            }
            catch (Exception)
            {
                MessageBox.Show("定位失败！");
            }    
           
        }

        /// <summary>
        /// 切换地图模式按钮
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ButtonMode_Click(object sender, EventArgs e)
        {
            ChangeMapMode();
        }

        /// <summary>
        /// 菜单栏开启定位
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ApplicationBarMenuItem_setOpenLocation_Click(object sender, EventArgs e)
        {
            // Returns early when location is already open, so a second watcher is never created.
            if (watcher != null)
                return;
            var result = MessageBox.Show("是否开启定位服务？开启后，系统会在地图上显示您的当前位置。", "无线热点助手", MessageBoxButton.OKCancel);

            if (result == MessageBoxResult.OK)
            {
                OpenLocation();
            }
            else
            {
                // Declining keeps location off, as in InitializeDefaults.
                watcher = null;
            }
        }

        /// <summary>
        /// 菜单栏关闭定位
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ApplicationBarMenuItem_setCloseLocation_Click(object sender, EventArgs e)
        {
            // Removes the current-position pin along with the watcher.
            CloseLocation();
        }

        /// <summary>
        /// 放大
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ButtonZoomIn_Click(object sender, RoutedEventArgs e)
        {
            // The increment goes through the Zoom setter, so it is clamped at MaxZoomLevel and
            // ButtonZoomOut_Click is clamped at MinZoomLevel.
            Zoom++;
        }
        /// <summary>
        /// 缩小
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ButtonZoomOut_Click(object sender, RoutedEventArgs e)
        {
            Zoom--;
        }

        private void Image_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The detail page gets the map service URL with the selected pin's Sid appended as its
            // url query value.
            string url = "/Views/AccessPointPage.xaml?url=" + MAP_URL + "sid=" + imageGoDetail.Tag;//自定义URL
            this.NavigationService.Navigate(new Uri(url, UriKind.Relative));
        }

        private void Map_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The popup is closed on every press, and a pin tap that follows opens it again at
            // this point.
            mpoint = e.GetPosition(sender as UIElement);
            PushpinPopup.IsOpen = false;
        }
        #endregion 页面事件

        #region  InitializeComponent
        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }
            _contentLoaded = true;
            System.Windows.Application.LoadComponent(this, new System.Uri("/WlanDialer;component/MapPage.xaml", System.UriKind.Relative));
            this.LayoutRoot = ((System.Windows.Controls.Canvas)(this.FindName("LayoutRoot")));
            this.MapView = ((System.Windows.Controls.Border)(this.FindName("MapView")));
            this.Map = ((Microsoft.Phone.Controls.Maps.Map)(this.FindName("Map")));
            this.ButtonZoomIn = ((System.Windows.Controls.Button)(this.FindName("ButtonZoomIn")));
            this.ButtonZoomOut = ((System.Windows.Controls.Button)(this.FindName("ButtonZoomOut")));
            this.imageLayer = ((Microsoft.Phone.Controls.Maps.MapLayer)(this.FindName("imageLayer")));
            this.PushpinPopup = ((System.Windows.Controls.Primitives.Popup)(this.FindName("PushpinPopup")));
            this.border1 = ((System.Windows.Controls.Border)(this.FindName("border1")));
            this.pCanvas = ((System.Windows.Controls.Canvas)(this.FindName("pCanvas")));
            this.txtName = ((System.Windows.Controls.TextBlock)(this.FindName("txtName")));
            this.txtAddress = ((System.Windows.Controls.TextBlock)(this.FindName("txtAddress")));
            this.imageGoDetail = ((System.Windows.Controls.Image)(this.FindName("imageGoDetail")));
            this.applicationBar = ((Microsoft.Phone.Shell.ApplicationBar)(this.FindName("applicationBar")));
        }
        #endregion  InitializeComponent
    }
}
