/*
 * Hands the text in txtStatus to the phone's ShareStatusTask, which opens the system share screen.
 */
using System.Windows;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;

namespace WlanDialer.Views
{
    /// <summary>
    /// 把推荐语分享到手机上登录的MSN等社交网络帐号。
    /// </summary>
    public partial class MSNSharePage : PhoneApplicationPage
    {
        public MSNSharePage()
        {
            InitializeComponent();
        }

        private void btnShare_Click(object sender, RoutedEventArgs e)
        {
            ShareStatusTask shareStatusTask = new ShareStatusTask();
            shareStatusTask.Status = txtStatus.Text;
            shareStatusTask.Show();
        }
    }
}
