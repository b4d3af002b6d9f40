/*
 * Shows bundled help HTML in a WebBrowser and opens, in the phone's browser, any address the
 * page's script passes through ScriptNotify.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.IO;
using System.Text;
using Microsoft.Phone.Tasks;
using Microsoft.Xna.Framework;

namespace WlanDialer.Views
{
    public partial class HelpPage : PhoneApplicationPage
    {
        // 构造函数
        public HelpPage()
        {
            InitializeComponent();
    
        }

        private void PhoneApplicationPage_Loaded(object sender, RoutedEventArgs e)
        {
            // The file is decoded as UTF-16, so help.html must be stored in that encoding.
            using (StreamReader sr = new StreamReader(TitleContainer.OpenStream("Resources/Files/help.html"), Encoding.Unicode))
            {
                webBrowserHelp.NavigateToString(sr.ReadToEnd());
            }
        }

        private void webBrowserHelp_ScriptNotify(object sender, NotifyEventArgs e)
        {
            WebBrowserTask webTask = new WebBrowserTask();
            // The notified value must be an absolute URI; a relative one makes the Uri constructor
            // throw.
            webTask.Uri = new System.Uri(e.Value, UriKind.Absolute);
            webTask.Show();
        }
    }
}
