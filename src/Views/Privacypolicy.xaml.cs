/*
 * Code-behind for a page that only loads its XAML layout and has no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;

namespace WlanDialer.Views
{
    public partial class Privacypolicy : PhoneApplicationPage
    {
        public Privacypolicy()
        {
            InitializeComponent();
        }
    }
}
