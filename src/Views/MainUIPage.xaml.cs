/*
 * Drives the main hotspot login screen: it watches the phone's network interfaces, starts and ends
 * a login session through a ChinaNetWifi object, and shows the session state, elapsed time and
 * time progress. Status codes come back through the updateState delegate into setTitleState, which
 * maps each code to status text, button state and icon, and queues the control changes on the
 * Dispatcher. The app object holds the shared session state: StartLoginTime in milliseconds (zero
 * when there is no session) and mAlltime in seconds (zero once ended, -3600 after a non-positive
 * time reply). Navigation handlers rebuild the screen from that state. A one-second
 * DispatcherTimer tracks the hotspot link, a thread-pool Timer refreshes elapsed time, and a
 * 30-second DispatcherTimer checks the session, while setTimeOverState is the shared teardown.
 */
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Controls.Maps;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using Microsoft.Phone.Info;
using Microsoft.Phone.Net.NetworkInformation;
using Microsoft.Phone.Tasks;
using System.Windows.Controls.Primitives;
using WlanDialer.Helpers;
using System.Threading;
using Microsoft.Phone;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.IO;
using Microsoft.Xna.Framework.GamerServices;
using System.IO.IsolatedStorage;
using System.Text;
using System.ServiceModel.Web;
using System.ServiceModel;
using System.Windows.Threading;

namespace WlanDialer.Views
{
    public partial class MainUIPage : PhoneApplicationPage
    {
        /// <summary>
        /// Target type for DataContractJsonSerializer in ShowHttpCheckPresentResult; only the
        /// numeric "result" member is read, and 0 is the value that brings up the gift offer
        /// dialog.
        /// </summary>
        public class RestResult
        {
            [DataMember(Name = "result")]
            public int result { get; set; }
        }

        //对话框回调函数
        public delegate void UpdateStateDelegate();
        /// <summary>
        /// Signature of setTitleState; each ChinaNetWifi is built with an instance of it so that
        /// its status codes reach this page.
        /// </summary>
        public delegate void UpdateTitleStateDelegate(int ret);

        //新版本后台检测
        public delegate void CheckUpdateDelegate(HttpResInfo info, bool isShow);
        //设置倒计时
        public delegate void SetTimeProgressDelegate(int time);

        /// <summary>
        /// Application-wide persistent store: ConnetChinaNet reads the saved "account", "pwd" and
        /// "address" from it, and EXPR_KEY is written here once the gift offer is settled so the
        /// check is not sent again.
        /// </summary>
        IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
        private const string EXPR_KEY = "experience_key"; //体验卡存储键
        /// <summary>
        /// The three delegates are built once in the constructor and reused, so every ChinaNetWifi,
        /// Update and the rotate control call back into the same methods of this page.
        /// </summary>
        UpdateStateDelegate timeOver;
        UpdateTitleStateDelegate updateState;
        CheckUpdateDelegate checkupdate;
        /// <summary>
        /// Created on LOGIN_SUCCESS and in OnNavigatedTo to run timerCallback every 1000 ms on a
        /// pool thread; setTimeOverState disposes it.
        /// </summary>
        Timer timer;//计时器
        /// <summary>
        /// Started when a session begins or is restored, stopped in setTimeOverState; each tick
        /// asks the live session to check the connection.
        /// </summary>
        DispatcherTimer ServiceTimer;//服务器计时器
        /// <summary>
        /// Fires once a second and is started on every OnNavigatedTo; its handler decides the link
        /// icon and can end a session.
        /// </summary>
        DispatcherTimer wifiStateTimer;
        /// <summary>
        /// Current session object; null means no session. Each connect path replaces it, and
        /// setTimeOverState logs it out and clears it.
        /// </summary>
        ChinaNetWifi china;
        App mapp;
        /// <summary>
        /// Counts consecutive RESULT_CODE_30100 or RESULT_CODE_91005 codes in setTitleState; the
        /// second one in a row navigates to the account page.
        /// </summary>
        int loginError;//error config
        /// <summary>
        /// Counts credential and gateway failures; at two the user is prompted to re-enter the
        /// account, and LOGIN_SUCCESS or that prompt resets it.
        /// </summary>
        int enternumbers;
        /// <summary>
        /// Incremented on each RESULT_CODE_21000; the third shows a message box and resets it, and
        /// LOGIN_SUCCESS also sets it back to zero.
        /// </summary>
        int networkerror;//网络报错次数
        /// <summary>
        /// Consecutive one-second ticks with no hotspot link while StartLoginTime is set; at five
        /// the session is stopped.
        /// </summary>
        int discconnectedTime;

        /// <summary>
        /// Set when a connect had to detour to the account page for missing credentials;
        /// PhoneApplicationPage_Loaded uses it to finish or abandon that connect.
        /// </summary>
        private bool isbtnConnClick = false;
        /// <summary>
        /// Rapid-tap counter and last tap time in milliseconds for Image_MouseLeftButtonDown; the
        /// time starts at page creation.
        /// </summary>
        private int counterForLog = 0;
        private long tsForLog= ChinaNetWifi.GetcurrentTimeMillis();

        public MainUIPage()
        {
            InitializeComponent();

            // The rotate control gets timeOver so that it can end the session through
            // setTimeOverState.
            this.timeOver = new UpdateStateDelegate(this.setTimeOverState);
            this.rotateControl1.SetIUpdateUIState(this.timeOver);
            this.updateState = new UpdateTitleStateDelegate(this.setTitleState);
            this.checkupdate = new CheckUpdateDelegate(this.ShowMessageBox);

            // Timers are only configured here; wifiStateTimer starts in OnNavigatedTo and
            // ServiceTimer on LOGIN_SUCCESS or when a session is restored.
            wifiStateTimer = new DispatcherTimer();
            wifiStateTimer.Interval = TimeSpan.FromSeconds(1);
            wifiStateTimer.Tick += new EventHandler(wifiStateTimer_Tick);

            ServiceTimer = new DispatcherTimer();
            ServiceTimer.Interval = TimeSpan.FromSeconds(30);
            ServiceTimer.Tick += new EventHandler(ServiceTimer_Tick);

            mapp = Application.Current as App;
        }
        private void ServiceTimer_Tick(object sender, EventArgs e)
        {
            // With no session object there is nothing to check, so the tick tears down through
            // StopChinaNet, which also stops this timer.
            if (china != null)
            {
                china.CheckNetConnect();
            }
            else
            {
                this.StopChinaNet();
            }
        }

        /// <summary>
        /// Callback for Update via checkupdate; info may be null or non-OK, in which case only the
        /// status-line refresh below can run. isShow is true for a user-started check and false for
        /// the silent check from NEED_UPDATE.
        /// </summary>
        public void ShowMessageBox(HttpResInfo info, bool isShow)
        {
            if (info!=null && info.status == HttpStatusCode.OK)
            {
                if (info.headers != null)
                {
                    // A VERSION header in the reply means a newer version exists and its value
                    // plus the body text are shown; without it the "already latest" box appears
                    // only when the user asked.
                    if (info.headers["VERSION"] != null)
                    {
                        // The reply may arrive off the UI thread, so boxes and text changes are
                        // queued on the Dispatcher.
                        Dispatcher.BeginInvoke(() =>
                        {
                            MessageBox.Show(
                                    "发现新版本" + info.headers["VERSION"]
                                     + ",请到Marketplace中更新。" + info.mContent,
                                "天翼宽带WiFi",
                                MessageBoxButton.OK);
                        }
                        );
                    }
                    else
                    {
                        if (isShow)
                        {
                            Dispatcher.BeginInvoke(() =>
                            {
                                MessageBox.Show("目前已是最新版本！");
                            });
                        }
                    }
                }
            }

            // For a user-started check the status line is set again from the login state:
            // NETWORK_OPEN_OK when no session is live, the success text otherwise.
            if (isShow)
            {
                if (MainUIPage.isConnectToChinaNet())
                {
                    if (china == null || (china != null && mapp.mAlltime <= 0 && mapp.mAlltime != -3600))
                    {
                        setTitleState(ChinaNetWifi.NETWORK_OPEN_OK);
                    }
                    else
                    {
                        if (china != null && (mapp.mAlltime > 0 || mapp.mAlltime == -3600))
                        {
                            Dispatcher.BeginInvoke(() => {
                                txtState.Text = "登录成功";
                            });
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Splits a count of seconds into hours, minutes and seconds and pads each part below 10
        /// with a leading zero. Example: 3725 gives hour 1, leaves 125, min 2, then 5, so
        /// "01:02:05". Hours are not capped, so 360000 gives "100:00:00".
        /// </summary>
        public static string GetFormatDateFromLong(long duration)
        {
            int min, hour;
            hour = (int)(duration / 60 / 60);
            duration = duration - hour * 3600;
            min = (int)(duration / 60);
            duration %= 60;
            string ts = "";
            if (hour >= 10)
            {
                ts = hour.ToString() + ":";
            }
            else
            {
                ts = "0" + hour.ToString() + ":";
            }
            if (min >= 10)
            {
                ts = ts + min + ":";
            }
            else
            {
                ts = ts + "0" + min + ":";
            }
            if (duration >= 10)
            {
                ts += duration;
            }
            else
            {
                ts = ts + "0" + duration.ToString();
            }
            return ts;
        }

        /// <summary>
        /// Each second, looks for a connected interface with the hotspot name; on a match the icon
        /// is set to connected and the miss counter is cleared, otherwise misses are counted only
        /// while a session is running.
        /// </summary>
        private void wifiStateTimer_Tick(object sender, EventArgs e)
        {
            var networkInterfaceList = new NetworkInterfaceList();

            foreach (var netInterface in networkInterfaceList) {
                if (netInterface.InterfaceState == ConnectState.Connected && netInterface.InterfaceName.Equals("ChinaNet")) {
                    this.setTitleState(ChinaNetWifi.CONNECTED_CHINANET);
                    discconnectedTime = 0;
                    // With no login start time there is no elapsed time to show, so the field
                    // shows a dash.
                    if (mapp.StartLoginTime == 0)
                    {
                        txtConntime.Text = "-";
                    }
                    return;
                }
            }

            if (mapp.StartLoginTime!=0) {
                discconnectedTime++;
                // Five misses at one tick per second means about five seconds without the hotspot
                // before the session is dropped.
                if (discconnectedTime>=5)
                {
                    // StopChinaNet queues the TIME_IS_OVER text through setTimeOverState; the
                    // NOT_CONNECTED_CHINANET call is queued after it, so its text and disabled
                    // button are what remain.
                    StopChinaNet();
                    setTitleState(ChinaNetWifi.NOT_CONNECTED_CHINANET);
                    discconnectedTime = 0;
                }
            }
            else {
                setTitleState(ChinaNetWifi.NOT_CONNECTED_CHINANET);
            }
        }

        //新线程进行计时
        private void timerCallback(Object state)
        {
            // Runs on a thread-pool thread, so the TextBlock passed as state is updated through
            // its own Dispatcher. Elapsed seconds are (now - StartLoginTime) / 1000; 65,000 ms
            // gives "00:01:05".
            if (mapp.StartLoginTime != 0)
            {
                string msg = GetFormatDateFromLong((ChinaNetWifi.GetcurrentTimeMillis() - mapp.StartLoginTime) / 1000);
                (state as TextBlock).Dispatcher.BeginInvoke(() => { (state as TextBlock).Text = msg; });
            }
            else
            {
                (state as TextBlock).Dispatcher.BeginInvoke(() => { (state as TextBlock).Text = "-"; });
            }
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            if (mapp.StartLoginTime != 0)
            {
                Dispatcher.BeginInvoke(() =>
                {
                    txtConntime.Text = GetFormatDateFromLong((ChinaNetWifi.GetcurrentTimeMillis() - mapp.StartLoginTime) / 1000);
                });

            }
        }
        #region 按钮登录相关
        private void btn_conn_Click(object sender, RoutedEventArgs e)
        {
            btnConnClickEvent();
        }

        /// <summary>
        /// The button caption selects the action: "连接" starts a login, any other caption
        /// (LOGIN_SUCCESS sets "断开") ends the session.
        /// </summary>
        private void btnConnClickEvent()
        {
            if (btn_conn.Content.Equals("连接"))
            {
                ConnetChinaNet();
            }
            else
            {
                StopChinaNet();
            }
        }

        /// <summary>
        /// Clearing StartLoginTime first stops wifiStateTimer_Tick from counting misses;
        /// setTimeOverState then resets the controls, timers and session.
        /// </summary>
        private void StopChinaNet()
        {
            mapp.StartLoginTime = 0;
            this.rotateControl1.StopConnect();
            setTimeOverState();
        }

        /// <summary>
        /// Takes credentials from the app object first, else from saved settings; the button stays
        /// disabled until setTitleState re-enables it for the result code.
        /// </summary>
        private void ConnetChinaNet()
        {
            if (mapp.Username != null && mapp.Pwd != null)
            {
                china = new ChinaNetWifi(this.updateState);
                china.Login(mapp.Username, mapp.Pwd);
                // Without IsRecord the in-memory password is dropped after one use, so the next
                // connect falls back to saved settings or the account page.
                if (!mapp.IsRecord)
                {
                    mapp.Pwd = null;
                }
                btn_conn.IsEnabled = false;
            }
            else
            {
                string acc;
                settings.TryGetValue("account", out acc);
                string pwd;
                settings.TryGetValue("pwd", out pwd);
                string address;
                settings.TryGetValue("address", out address);
                // Any one missing setting sends the user to the account page; isbtnConnClick makes
                // PhoneApplicationPage_Loaded finish the connect on return.
                if (acc == null || pwd == null || address == null)
                {
                    isbtnConnClick = true;
                    btn_conn.IsEnabled = false;
                    this.NavigationService.Navigate(new Uri("/Views/AccountPage.xaml", UriKind.Relative));
                    return;
                }
                china = new ChinaNetWifi(this.updateState);
                // The saved login name is the account with the address string appended.
                china.Login(acc + address, pwd);
                btn_conn.IsEnabled = false;
            }
        }
        #endregion
        #region 底部菜单栏UI线程相关

        private void ApplicationBarIconButton_map_Click(object sender, EventArgs e)
        {
            this.NavigationService.Navigate(new Uri("/MapPage.xaml", UriKind.Relative));
        }

        private void ApplicationBarIconButton_account_Click(object sender, EventArgs e)
        {
            this.NavigationService.Navigate(new Uri("/Views/AccountPage.xaml", UriKind.Relative));
        }
        #endregion

        #region 底部菜单栏UI线程 选项相关
        private void ApplicationBarMenuItem_share_Click(object sender, EventArgs e)
        {
            this.NavigationService.Navigate(new Uri("/Views/SharePage.xaml", UriKind.Relative));
        }

        private void ApplicationBarMenuItem_Help_Click(object sender, EventArgs e)
        {
            this.NavigationService.Navigate(new Uri("/Views/HelpPage.xaml", UriKind.Relative));
        }

        private void ApplicationBarMenuItem_about_Click(object sender, EventArgs e)
        {
            this.NavigationService.Navigate(new Uri("/Views/AboutPage.xaml", UriKind.Relative));
        }

        private void ApplicationBarMenuItem_update_Click(object sender, EventArgs e)
        {
            // Both an update check and the status line depend on a network being available.
            if (NetworkInterface.GetIsNetworkAvailable())
            {
                if (MainUIPage.isConnectToChinaNet())
                {
                    // On the hotspot without a live session (no session object, or mAlltime at or
                    // below zero and not -3600) the check is refused and the user asked to connect
                    // first.
                    if (china == null || (china != null && mapp.mAlltime <= 0 && mapp.mAlltime != -3600))
                    {
                        MessageBox.Show("您已进入chinanet覆盖区域，请先连接网络再重试");
                        return;
                    }

                }
                // isShow is true so ShowMessageBox reports both the new-version and the up-to-date
                // outcome.
                Update ups = new Update(this.checkupdate, true);
                ups.CheckUpdate();
                setTitleState(ChinaNetWifi.GET_VERSION);
            }
            else
            {
                MessageBox.Show("未连接网络，请检查网络连接！");
            }
        }

        //意见反馈
        private void ApplicationBarMenuItem_Comment_Click(object sender, EventArgs e)
        {
            this.NavigationService.Navigate(new Uri("/Views/CommentPage.xaml", UriKind.Relative));
        }

        private void ApplicationBarIconButton_free_Click(object sender, EventArgs e)
        {
            // The free page is opened only with a network available, otherwise a message box
            // explains why.
            if (NetworkInterface.GetIsNetworkAvailable())
            {
                this.NavigationService.Navigate(new Uri("/Views/FreePage.xaml",UriKind.Relative ));
            }
            else {
                MessageBox.Show("未连接网络，请检查网络连接！");
            }
        }
        #endregion
        #region 退出功能
        //退出菜单栏点击
        private void ApplicationBarMenuItem_quit_Click(object sender, EventArgs e)
        {
            this.Quit();
        }

        //购买功能
        private void ApplicationBarIconButton_buy_Click(object sender, EventArgs e)
        {
            // The browser opens only when the user confirms with OK and a network is available.
            MessageBoxResult result = MessageBox.Show("好消息！天翼宽带WiFi(ChinaNet)时长卡可以在线购买了！您可以使用网银、支付宝等多种支付方式进行支付，欢迎购买。", "天翼宽带WiFi", MessageBoxButton.OKCancel);

            if (result == MessageBoxResult.OK)
            {
                if (NetworkInterface.GetIsNetworkAvailable())
                {
                    WebBrowserTask wbt = new WebBrowserTask();
                    wbt.Uri = new Uri("http://pay.example/bestbaypage/pay_index.jsp",
                                       UriKind.Absolute);
                    wbt.Show();
                }
                else
                {
                    MessageBox.Show("网络尚未连接，请进入ChinaNet网络覆盖区域或使用CDMA连接后重新尝试“购买”");
                }

            }
        }
        #endregion
        //判断是否已经连接到ChinaNet
        public static bool isConnectToChinaNet()
        {
            // Same test as wifiStateTimer_Tick: true when any interface is in the Connected state
            // and its name matches exactly.
            var networkInterfaceList = new NetworkInterfaceList();

            foreach (var netInterface in networkInterfaceList)
            {
                if (netInterface.InterfaceState == ConnectState.Connected && netInterface.InterfaceName.Equals("ChinaNet"))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Shared teardown, called from the rotate control, StopChinaNet and the timers; it sets
        /// controls directly, so it must run on the UI thread.
        /// </summary>
        public void setTimeOverState()
        {
            btn_conn.Content = "连接";
            setTitleState(ChinaNetWifi.TIME_IS_OVER);
            // The disposed timer stays in the field; OnNavigatedTo and LOGIN_SUCCESS replace it
            // with a new one.
            if (timer != null)
            {
                timer.Dispose();
            }
            ServiceTimer.Stop();
            txtConntime.Text = "-";
            // Zeroing mAlltime and StartLoginTime marks "no session" for OnNavigatedTo,
            // OnNavigatedFrom, the update check and PhoneApplicationPage_Loaded.
            mapp.mAlltime = 0;
            mapp.StartLoginTime = 0;
            if (china != null)
            {
                LogUtil.WriteMessage("****** china not null");
                china.Logout();
                china = null;
            }
            else
            { LogUtil.WriteMessage("****** china is null"); }

            txtConntime.Text = "-";
        }


        /// <summary>
        /// Called back from getTime with the session time, then queued on the Dispatcher because
        /// the call may come from another thread.
        /// </summary>
        public void SetTimeProgressControl(int time)
        {
            Dispatcher.BeginInvoke(() =>
            {
                if (time > 0)
                {
                    // The value is treated as milliseconds: 7,200,000 becomes 7200 seconds, giving
                    // SetProgressTime(7200, 360, current time in seconds).
                    time = time / 1000;
                    mapp.mAlltime = time;
                    rotateControl1.SetProgressTime(mapp.mAlltime, mapp.mAlltime / 20, (int)(ChinaNetWifi.GetcurrentTimeMillis() / 1000));
                }
                else
                {
                    // A zero or negative reply starts a 3600-second progress and stores -3600, the
                    // value the other handlers test for.
                    rotateControl1.SetStartTimeProgress(3600);
                    mapp.mAlltime = -3600;
                }
            }
            );

        }

        /// <summary>
        /// 更改图片信号，状态
        /// </summary>
        /// <param name="ret"></param>
        public void setTitleState(int ret)
        {
            // Maps each status code to the screen. Most cases queue their control changes on the
            // Dispatcher because codes can arrive from background callbacks; codes without a case
            // change nothing but still reset loginError.
            switch (ret)
            {
                case ChinaNetWifi.NETWORK_OPEN_FAIL:
                    Dispatcher.BeginInvoke(() =>
                    {
                        txtState.Text = "登录失败，请稍后重试";
                        btn_conn.IsEnabled = true;
                    });
                    break;
                case ChinaNetWifi.NETWORK_OPEN_OK:
                    Dispatcher.BeginInvoke(() =>
                    {
                        txtState.Text = "欢迎使用天翼宽带WiFi！";
                        btn_conn.IsEnabled = true;
                        Stream iconStream = Application.GetResourceStream(new Uri("/WlanDialer;component/Resources/Icons/Other/chinanet.png", UriKind.Relative)).Stream;
                        BitmapImage icon = new BitmapImage();
                        icon.SetSource(iconStream);
                        iconStream.Close();
                        imagesig.Source = icon;
                    });
                    break;
                case ChinaNetWifi.LOGIN_SUCCESS:
                    Dispatcher.BeginInvoke(() =>
                    {
                        txtState.Text = "登录成功";
                        btn_conn.Content = "断开";
                        enternumbers = 0;
                        networkerror = 0;
                        btn_conn.IsEnabled = true;
                        // Session start is recorded before the timers start, so the first
                        // timerCallback, due at 0 ms, already shows elapsed time.
                        mapp.StartLoginTime = ChinaNetWifi.GetcurrentTimeMillis();
                        timer = new Timer(this.timerCallback, txtConntime, 0, 1000);
                        ServiceTimer.Start();
                        SetTimeProgressDelegate delg = new SetTimeProgressDelegate(SetTimeProgressControl);
                        // Asks the session for its remaining time; the answer goes to
                        // SetTimeProgressControl.
                        china.getTime(delg);
                    });

                    break;
                case ChinaNetWifi.ORDER_CONNECTED_WIFI:
                    {
                        // Reported while another network is in use; if the hotspot is in fact
                        // connected, the ERROR_CONNECTED_WRONG text is shown instead.
                        if (!isConnectToChinaNet())
                        {
                            Dispatcher.BeginInvoke(() =>
                            {
                                txtState.Text = "您已连接其它网络";
                                btn_conn.IsEnabled = true;
                            });
                            break;
                        }
                        else
                        {
                            setTitleState(ChinaNetWifi.ERROR_CONNECTED_WRONG);
                        }
                    }
                    break;
                case ChinaNetWifi.CONNECTING:
                    Dispatcher.BeginInvoke(() =>
                    {
                        txtState.Text = "请稍候，正在为您登录...";
                    });
                    break;
                case ChinaNetWifi.NEED_UPDATE:
                    // Runs a silent version check: ShowMessageBox shows a box only if a VERSION
                    // header comes back.
                    Update up = new Update(checkupdate, false);
                    up.CheckUpdate();
                    break;
                case ChinaNetWifi.CAN_NOT_CONNECTED:
                    Dispatcher.BeginInvoke(() =>
                    {
                        MessageBox.Show("网络已经断开，请检查网络重新连接！");
                        // After the user closes the box, the session is torn down on the UI
                        // thread.
                        StopChinaNet();
                    });
                    break;
                case ChinaNetWifi.GET_VERSION:
                    Dispatcher.BeginInvoke(() =>
                    {
                        txtState.Text = "获取系统版本中...";
                    });
                    break;
                case ChinaNetWifi.TIME_IS_OVER:
                    Dispatcher.BeginInvoke(() =>
                    {
                        txtState.Text = "欢迎使用天翼宽带WiFi！";
                        btn_conn.IsEnabled = true;
                        Stream iconStream = Application.GetResourceStream(new Uri("/WlanDialer;component/Resources/Icons/Other/chinanet.png", UriKind.Relative)).Stream;
                        BitmapImage icon = new BitmapImage();
                        icon.SetSource(iconStream);
                        iconStream.Close();
                        imagesig.Source = icon;
                    });
                    break;
                case ChinaNetWifi.NOT_CONNECTED_CHINANET:
                    Dispatcher.BeginInvoke(() =>
                    {
                        txtState.Text = "请先连接ChinaNet再进行登录";
                        btn_conn.IsEnabled = false;
                        Stream iconStream = Application.GetResourceStream(new Uri("/WlanDialer;component/Resources/Icons/Other/chinanet_d.png", UriKind.Relative)).Stream;
                        BitmapImage icon = new BitmapImage();
                        icon.SetSource(iconStream);
                        iconStream.Close();
                        imagesig.Source = icon;
                    });
                    break;
                case ChinaNetWifi.CONNECTED_CHINANET:
                    Dispatcher.BeginInvoke(() =>
                    {
                        // Only the two "not connected" messages are replaced, so this
                        // once-a-second code does not overwrite a login or error message.
                        if (txtState.Text.Equals("当前未连接ChinaNet热点") || txtState.Text.Equals("请先连接ChinaNet再进行登录"))
                        {
                            txtState.Text = "欢迎使用天翼宽带WiFi！";
                            btn_conn.IsEnabled = true;
                        }
                        Stream iconStream = Application.GetResourceStream(new Uri("/WlanDialer;component/Resources/Icons/Other/chinanet.png", UriKind.Relative)).Stream;
                        BitmapImage icon = new BitmapImage();
                        icon.SetSource(iconStream);
                        iconStream.Close();
                        imagesig.Source = icon;
                    });
                    break;
                case ChinaNetWifi.ERROR_NOT_CONNECTED_WIFI:
                    Dispatcher.BeginInvoke(() =>
                    {
                        MessageBox.Show("网络异常，无法断开，请您到“设置”里手动关闭WLAN");
                    });
                    break;
                case ChinaNetWifi.ERROR_CONNECTED_WRONG:
                    Dispatcher.BeginInvoke(() =>
                    {
                        txtState.Text = "您已连接中国电信天翼宽带WiFi";
                        btn_conn.IsEnabled = true;
                    });
                    break;
                case ChinaNetWifi.RESULT_CODE_21000:
                    {
                        // Counted before the queued block runs, so the check inside sees the value
                        // reached by the time it executes.
                        networkerror++;
                        Dispatcher.BeginInvoke(() =>
                        {
                            if (networkerror >= 3)
                            {
                                MessageBox.Show("当前网络状况不佳，请稍后重试");
                                networkerror = 0;
                                txtState.Text = "当前网络状况不佳，请稍后重试";
                                btn_conn.IsEnabled = true;
                            }
                            else
                            {
                                txtState.Text = "连接超时，请稍后重试";
                                btn_conn.IsEnabled = true;
                            }
                        });

                    }
                    break;
                case ChinaNetWifi.RESULT_CODE_30100:
                    {
                        // The second wrong-password result shows a prompt, and OK leads to the
                        // account page.
                        enternumbers++;
                        Dispatcher.BeginInvoke(() =>
                        {
                            txtState.Text = "用户名和密码错误";
                            btn_conn.IsEnabled = true;
                            if (enternumbers >= 2)
                            {
                                MessageBoxResult result = MessageBox.Show("请重新输入帐号或密码",
                                                "天翼宽带WiFi", MessageBoxButton.OK);
                                if (MessageBoxResult.OK == result)
                                {
                                    enternumbers = 0;
                                    this.NavigationService.Navigate(new Uri("/Views/AccountPage.xaml", UriKind.Relative));
                                }
                            }
                        });

                    }
                    break;
                case ChinaNetWifi.RESULT_CODE_30102:
                case ChinaNetWifi.RESULT_CODE_91002:
                    {
                        Dispatcher.BeginInvoke(() =>
                        {
                            txtState.Text = "redius出错或超时";
                            btn_conn.IsEnabled = true;
                        });

                    }
                    break;
                case ChinaNetWifi.RESULT_CODE_30255:
                case ChinaNetWifi.RESULT_CODE_91005:
                    {
                        enternumbers++;
                        Dispatcher.BeginInvoke(() =>
                        {
                            txtState.Text = "网关错误";
                            btn_conn.IsEnabled = true;
                            if (enternumbers >= 2)
                            {
                                MessageBoxResult result = MessageBox.Show("请重新输入帐号或密码",
                                                "天翼宽带WiFi", MessageBoxButton.OK);
                                if (MessageBoxResult.OK == result)
                                {
                                    enternumbers = 0;
                                    this.NavigationService.Navigate(new Uri("/Views/AccountPage.xaml", UriKind.Relative));
                                }
                            }
                        });
                    }
                    break;

                case ChinaNetWifi.RESULT_CODE_31000:
                    {
                        Dispatcher.BeginInvoke(() =>
                        {
                            txtState.Text = "远程服务器无响应";
                            btn_conn.IsEnabled = true;
                        });

                    }
                    break;
            }
            // Only RESULT_CODE_30100 and RESULT_CODE_91005 count here; any other code, including
            // the CONNECTED_CHINANET that wifiStateTimer_Tick sends each second, resets the count.
            if (ret == ChinaNetWifi.RESULT_CODE_30100 || ret == ChinaNetWifi.RESULT_CODE_91005)
            {
                loginError++;
                if (loginError == 2)
                {
                    loginError = 0;
                    this.NavigationService.Navigate(new Uri("/Views/AccountPage.xaml", UriKind.Relative));
                }
            }
            else
            {
                loginError = 0;
            }
        }

        #region 使用返回键退出程序

        //提示退出
        private void PhoneApplicationPage_BackKeyPress(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling the back navigation keeps the app open when the user declines to quit.
            if (!this.Quit())
                e.Cancel = true;
        }

        /// <summary>
        /// 退出封装函数
        /// </summary>
        /// <returns></returns>
        private bool Quit()
        {
            // Returns true only when the user confirms; it then ends any session and empties the
            // back stack.
            MessageBoxResult result = MessageBox.Show("确定退出ChinaNet(天翼宽带WiFi)吗?",
                "天翼宽带WiFi", MessageBoxButton.OKCancel);

            if (result == MessageBoxResult.OK)
            {
                if (china != null)
                {
                    // Clears the stored session time so that a later restore does not see a live
                    // session.
                    PhoneApplicationService.Current.State["alltime"] = 0;
                    china.Logout();
                }
                if (this.NavigationService.CanGoBack)
                {
                    // With the back stack empty, the back navigation that follows leaves the app
                    // instead of returning to an earlier page.
                    while (this.NavigationService.BackStack.Any())
                    {
                        this.NavigationService.RemoveBackEntry();
                    }
                }
                return true;
            }
            else
            { return false; }
        }
        #endregion

        #region 进入和退出页面事件

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // Restores a live session (positive mAlltime or -3600) without logging in again, then
            // starts link watching and, the first time, the gift check.
            base.OnNavigatedTo(e);

            if (mapp.mAlltime > 0 || mapp.mAlltime == -3600)
            {
                if (china == null)
                {
                    // A fresh ChinaNetWifi is only created when none exists, so a running session
                    // object is kept.
                    china = new ChinaNetWifi(this.updateState);
                }
                txtState.Text = "登录成功";
                btn_conn.Content = "断开";
                if (timer != null)
                {
                    // Any earlier timer is disposed before a new one is made, so only one callback
                    // updates the elapsed time.
                    timer.Dispose();
                }
                timer = new Timer(this.timerCallback, txtConntime, 0, 1000);
                ServiceTimer.Start();
            }

            wifiStateTimer.Start();


            //送体验卡
            if (!settings.Contains(EXPR_KEY) && NetworkInterface.GetIsNetworkAvailable())
            {
                // Sent only while EXPR_KEY is absent and a network is up; the reply goes to
                // ShowHttpCheckPresentResult.
                HttpUtil.SetHttpResultDelegate setRes = new HttpUtil.SetHttpResultDelegate(ShowHttpCheckPresentResult);
                HttpUtil rh = new HttpUtil(setRes);

                List<HttpHeader> reqHeaders = new List<HttpHeader>();
                reqHeaders.Add(new HttpHeader("APID", "WLANDIALER.WP"));
                reqHeaders.Add(new HttpHeader("VERSION", "1.5"));
                reqHeaders.Add(new HttpHeader("CLIENTID", "@" + Update.getClientID()));
                string sendData = "act=check";
                // Form-encoded POST with act=check; the headers identify the app and carry the
                // client ID prefixed with "@".
                rh.WebRequestStream("POST", "http://update.example:8080/wlanapi/giftcard",
                    null, "application/x-www-form-urlencoded", sendData, reqHeaders, null);
            }    
        }

        #region 检查是否赠送体验卡
        /// <summary>
        /// Reads the gift check reply. Result 0 offers the gift, any other result stores EXPR_KEY
        /// so the check is not repeated. Parse errors are caught and leave the key unset, so the
        /// check runs again on the next visit.
        /// </summary>
        private void ShowHttpCheckPresentResult(HttpResInfo info)
        {
            try
            {
                // The body is parsed only when it contains "result", so non-JSON replies are
                // skipped.
                if (info != null && info.status == HttpStatusCode.OK && info.mContent.IndexOf("result") >= 0)
                {

                    MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(info.mContent));
                    DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(RestResult));
                    RestResult result = (RestResult)ser.ReadObject(stream);
                    stream.Close();
                    if (result.result == 0)
                    {
                        Dispatcher.BeginInvoke(() =>
                        {
                            string caption = "装客户端送3小时免费上网";
                            string desc = "为回馈广大用户，在2012年8月15日-2012年12月31日期间，凡第一次下载使用本客户端的用户即可获赠3小时免费上网，赶快体验吧！";
                            string[] buttons = new[] { "立即体验", "取消体验" };

                            // The two-button dialog opens with the second button ("取消体验") focused,
                            // and OnMessageBoxClosed gets the chosen index.
                            Guide.BeginShowMessageBox(
                                    caption,
                                    desc,
                                    buttons,
                                    1,
                                    MessageBoxIcon.None,
                                    new AsyncCallback(OnMessageBoxClosed),
                                    null);
                        });

                    }
                    else
                    {
                        if (!settings.Contains(EXPR_KEY))
                        {
                            settings.Add(EXPR_KEY, "YES");
                            settings.Save();
                        }
                    }
                }
            }
            catch (Exception e) { }

        }

        /// <summary>
        /// Called off the UI thread with the index of the pressed button; a dismissed dialog gives
        /// no value, so nothing is stored and the offer can return.
        /// </summary>
        void OnMessageBoxClosed(IAsyncResult ar)
        {
            int? returnValue = Guide.EndShowMessageBox(ar);

            // Index 0 opens the gift page without storing EXPR_KEY, so the check repeats until a
            // non-zero result or a decline.
            if (returnValue.HasValue && returnValue == 0)
            {
                Dispatcher.BeginInvoke(() =>
                        {
                            this.NavigationService.Navigate(new Uri("/Views/PresentPage.xaml", UriKind.Relative));
                        });
            }
            else if (returnValue.HasValue && returnValue == 1)
            {
                // Declining stores EXPR_KEY, then the page navigates to itself.
                if (!settings.Contains(EXPR_KEY))
                {
                    settings.Add(EXPR_KEY, "YES");
                    settings.Save();
                }
                Dispatcher.BeginInvoke(() =>
                {
                    this.NavigationService.Navigate(new Uri("/Views/MainUIPage.xaml", UriKind.Relative));
                });
            }
        }
        #endregion
        /// <summary>
        /// Keeps a live session's time (positive or -3600) in the page state when leaving; an ended
        /// session leaves the old value in place.
        /// </summary>
        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            if (mapp.mAlltime > 0 || mapp.mAlltime == -3600)
            {
                PhoneApplicationService.Current.State["alltime"] = mapp.mAlltime;
            }
        }
        #endregion

        #region About UI事件
        private void image1_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Opens the SMS compose screen with no recipient or body set.
            Microsoft.Phone.Tasks.SmsComposeTask sms = new Microsoft.Phone.Tasks.SmsComposeTask();
            sms.Show();
        }

        private void image2_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Opens the same payment page as the buy button; any exception from the task is
                // caught and ignored.
                WebBrowserTask wbt = new WebBrowserTask();
                wbt.Uri = new Uri("http://pay.example/bestbaypage/pay_index.jsp",
                                 UriKind.Absolute);
                wbt.Show();
            }
            catch (Exception err)
            {

            }
        }

        private void image3_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Opens the phone search with an empty query.
            SearchTask task = new SearchTask();

            task.SearchQuery = "";

            task.Show();

        }
        private void image4_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Opens the marketplace hub on its applications section.
            MarketplaceHubTask markettask = new MarketplaceHubTask();

            markettask.ContentType = MarketplaceContentType.Applications;

            markettask.Show();
        }
        #endregion

        //页面进入动画完成触发事件
        private void PhoneApplicationPage_Loaded(object sender, RoutedEventArgs e)
        {
            //连续连接成功后
            if (mapp.mAlltime > 0)
            {
                // The progress starts at StartLoginTime in seconds instead of the current time, so
                // it resumes where it was after a return.
                rotateControl1.SetProgressTime(mapp.mAlltime, mapp.mAlltime / 20, (int)(mapp.StartLoginTime / 1000));
                rotateControl1.DrawProgress(false);
            }
            //连续连接成功后计时超时后进入自动不限时登录
            else if (mapp.mAlltime == -3600)
            {
                rotateControl1.SetStartTimeProgress(3600);
                mapp.mAlltime = -3600;
            }

            // Finishes a connect started before the detour to the account page, once credentials
            // are in the app object; without them the connect button is given back.
            if (isbtnConnClick && mapp.Username != null && mapp.Pwd != null)
            {
                china = new ChinaNetWifi(this.updateState);
                china.Login(mapp.Username, mapp.Pwd);
                if (!mapp.IsRecord)
                {
                    mapp.Pwd = null;
                }
                isbtnConnClick = false;
            }
            else if (isbtnConnClick)
            {
                isbtnConnClick = false;
                btn_conn.IsEnabled = true;
            }
            
        }
        //快速连续点击图片切换日志模式
        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Taps less than 250 ms apart build up the counter, and a slower tap sets it back to
            // zero. Taps at 0, 200 and 400 ms give 0, 1, 2, so the third quick tap toggles log
            // mode; further quick taps pass 2 and do nothing until a pause.
            long ts = ChinaNetWifi.GetcurrentTimeMillis();
            if (ts - tsForLog < 250)
            {
                tsForLog = ts;
                counterForLog++;
            }
            else
            {
                tsForLog = ts;
                counterForLog = 0;
            }
            if (counterForLog == 2)
            {
                // Switching off also shows the collected log, while switching on only confirms
                // with a message box.
                if (LogUtil.model)
                {
                    LogUtil.model = false;
                    LogUtil.ShowLogMessage();
                }
                else { LogUtil.model = true; MessageBox.Show("日志模式开启！"); }
            }
        }
    }
}
