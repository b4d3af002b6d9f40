/*
 * Offers three ways to recommend the app: an SMS with a fixed text, an email with the same text
 * plus a subject, and navigation to an MSN share page.
 */
using System;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;

namespace WlanDialer.Views
{
    public partial class SharePage : PhoneApplicationPage
    {
        public SharePage()
        {
            InitializeComponent();
        }

        private void btnSMS_Click(object sender, RoutedEventArgs e)
        {
            // The SMS composer opens without a network check; the user picks the recipient.
            SmsComposeTask smsComposeTask = new SmsComposeTask();
            smsComposeTask.Body = "Hi,我正在使用天翼宽带WiFi（ChinaNet)客户端，手机畅游天翼宽带WiFi（ChinaNet)，很方便哦,赶紧试试吧!(Windows Phone 7版客户端请去微软Marketplace中下载）。";
            smsComposeTask.Show();
        }

        private void btnSendEmail_Click(object sender, RoutedEventArgs e)
        {
            // The email is composed only when some network is available.
            bool isInternet = NetworkInterface.GetIsNetworkAvailable();
            if (isInternet)
            {
                App app = Application.Current as App;
                // Being on ChinaNet while app.mAlltime is zero is also reported as no connection,
                // so the email task is not shown.
                if (MainUIPage.isConnectToChinaNet() && app.mAlltime == 0)
                {
                    MessageBox.Show("当前未连接网络!");
                    return;
                }

                EmailComposeTask emailcomposeTask = new EmailComposeTask();
                emailcomposeTask.Body = "Hi,我正在使用天翼宽带WiFi（ChinaNet)客户端，手机畅游天翼宽带WiFi（ChinaNet)，很方便哦,赶紧试试吧!(Windows Phone 7版客户端请去微软Marketplace中下载）。";
                emailcomposeTask.Subject = "天翼宽带WiFi（ChinaNet)客户端";
                emailcomposeTask.Show();
            }
            else
            {
                MessageBox.Show("当前未连接网络!");
            }
        }

        private void btnSendMsn_Click(object sender, RoutedEventArgs e)
        {
            // Sharing over MSN is handled by a separate page.
            NavigationService.Navigate(new Uri("/Views/MSNSharePage.xaml", UriKind.Relative));
        }


    }
}
