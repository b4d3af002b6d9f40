/*
 * Code-behind for the about page, which builds its controls and then shows the version.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;

namespace WlanDialer.Views
{
    public partial class AboutPage : PhoneApplicationPage
    {
        public AboutPage()
        {
            InitializeComponent();

            // Appends, so any text set in XAML stays before the number.
            txtVersion.Text += "1.5";
        }
    }
}
