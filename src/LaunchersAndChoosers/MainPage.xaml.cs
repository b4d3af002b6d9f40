/*
 * Start page. When its content panel loads, it starts an update check whose reply is shown through
 * ShowMessageBox, warns when Wi-Fi is off, and shows a privacy notice until one OK is recorded
 * under POLICY_KEY in isolated storage. Pressing the start image swaps in a pressed-state bitmap,
 * and releasing it navigates to the main UI page.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.IO.IsolatedStorage;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Net.NetworkInformation;
using Microsoft.Phone;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Resources;
using System.IO;
using WlanDialer.Helpers;
using WlanDialer.Views;

namespace LaunchersAndChoosers
{

    public partial class MainPage : PhoneApplicationPage
    {
        private IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
        
        private static String POLICY_KEY ="privacypolicy_key";
        private MainUIPage.CheckUpdateDelegate checkupdate = null;


        public MainPage()
        {
            InitializeComponent();
        }


        private void btnConn_Click(object sender, RoutedEventArgs e)
        {



        }




        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Loads the pressed-state image from the app's resources, sets it as the button source,
        /// and then closes the resource stream.
        /// </summary>
        private void btnStart_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            StreamResourceInfo sri = Application.GetResourceStream(new Uri("/WlanDialer;component/Resources/Icons/Other/btn_start_new_p.png", UriKind.Relative));
            BitmapImage bitmap = new BitmapImage();
            bitmap.SetSource(sri.Stream);
            sri.Stream.Close();
            btnStart.Source  = bitmap;


        }

        private void btnStart_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            NavigationService.Navigate(new Uri("/Views/MainUIPage.xaml", UriKind.Relative));
        }

        private void ContentPanel_Loaded(object sender, RoutedEventArgs e)
        {
            checkupdate = new MainUIPage.CheckUpdateDelegate(ShowMessageBox);
            // The false flag is passed back with the reply, but ShowMessageBox does not read it.
            new Update(checkupdate,false).CheckUpdate();
            checkWifiState();
            // Only the presence of the key matters, and its stored value is never read.
            if (!settings.Contains(POLICY_KEY))
            {
                MessageBoxResult result = MessageBox.Show("本应用程序可获取您的当前位置，我们决不会向任何第三方透露您的位置数据，请放心使用。同时您也可以根据相关的设置进行控制定位信息。如果您有任何疑问，请联系wifi@support.daltevex.example。", "隐私声明", MessageBoxButton.OK);
                // Only an OK result stores the key. Any other result leaves it unset, so the
                // notice appears again on the next load.
                if (result == MessageBoxResult.OK)
                {
                    if (!settings.Contains(POLICY_KEY))
                    {
                        settings.Add(POLICY_KEY,"YES");
                        settings.Save();
                    }
                }
            }

        }

        private void checkWifiState()
        {
            if (!DeviceNetworkInformation.IsWiFiEnabled)
            {

                MessageBox.Show("欢迎您使用星云宽带WiFi,检测到您当前未打开WLAN模块或未选择正确的网络，请进入终端“设置”，打开WLAN模块并选择ChinaNet网络进行连接。");
            }
        }
        
        
        /// <summary>
        /// Runs on the request's completion path, which is why the dialog is shown through the
        /// Dispatcher.
        /// </summary>
        public void ShowMessageBox(HttpResInfo info, bool isShow)
        {
            if (info != null && info.status == System.Net.HttpStatusCode.OK)
            {
                if (info.headers != null)
                {
                    // An update is announced only for a 200 reply that carries a VERSION header,
                    // and the response body is appended to the message.
                    if (info.headers["VERSION"] != null)
                    {
                        var url = info.headers["WEBURL"];
                        this.Dispatcher.BeginInvoke(() =>
                        {
                            MessageBoxResult result = MessageBox.Show("发现新版本" + info.headers["VERSION"] + ",请到Marketplace中更新。" + info.mContent, "星云宽带WiFi", MessageBoxButton.OK);
                        });  
                    }
                }
            }
        }


    }
}
