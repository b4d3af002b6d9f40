/*
 * Shows the details of one access point. On load it requests the address passed in the url query
 * value, reads the JSON reply into an AccessPoint and fills the page's text fields, turning each
 * day's packed opening hours into text. The HTTP callback hands its result to ShowHttpResult,
 * which runs parsing and every control update through the dispatcher and finally highlights the
 * panel for today's weekday.
 */
using System;
using System.IO;
using System.Windows.Media;
using Microsoft.Phone.Controls;
using WlanDialer.Helpers;
using WlanDialer.Models;

namespace WlanDialer.Views
{
    public partial class AccessPointPage : PhoneApplicationPage
    {
        /// <summary>
        /// The address read from the query string on load and kept for the life of the page.
        /// </summary>
        private string url;

        public AccessPointPage()
        {
            InitializeComponent();
        }

        private void PhoneApplicationPage_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // The page needs a url value in its query string. The reply is handled in
            // ShowHttpResult, not here.
            url = NavigationContext.QueryString["url"];
            HttpUtil.SetHttpResultDelegate handler = ShowHttpResult;
            var httpUtil = new HttpUtil(handler);
            httpUtil.WebRequestMethod(url, null, null);
        }

        private void ShowHttpResult(HttpResInfo info)
        {
            // A null or empty body, or one that does not read as a record, leaves every field blank.
            if (info.mContent != null && !info.mContent.Equals(""))
            {
                // The reply may arrive off the UI thread, so parsing and every control update run
                // through the dispatcher.
                Dispatcher.BeginInvoke(() =>
                {
                    AccessPoint accessPoint;
                    try
                    {
                        accessPoint = ReadToObject(info.mContent);
                    }
                    catch (Exception)
                    {
                        // A reply that fails to parse ends the update here, so no field and no
                        // weekday panel changes.
                        return;
                    }
                    txtName.Text = accessPoint.Name;
                    txtAddress.Text = accessPoint.Address;
                    txtCity.Text = accessPoint.City;
                    txtCoverage.Text = accessPoint.Coverage;
                    txtDistrict.Text = accessPoint.District;
                    txtLandmark.Text = accessPoint.Landmark;
                    txtopen_fri.Text = handleTime(accessPoint.Open_fri);
                    txtopen_mon.Text = handleTime(accessPoint.Open_mon);
                    txtopen_sat.Text = handleTime(accessPoint.Open_sat);
                    txtopen_sun.Text = handleTime(accessPoint.Open_sun);
                    txtopen_thu.Text = handleTime(accessPoint.Open_thu);
                    txtopen_tue.Text = handleTime(accessPoint.Open_tue);
                    txtopen_wed.Text = handleTime(accessPoint.Open_wed);
                    txtProvince.Text = accessPoint.Province;
                    txtType.Text = accessPoint.Type;

                    // DayOfWeek counts from Sunday as 0 to Saturday as 6, which matches the cases
                    // below, and the panel for today turns orange.
                    var week = Convert.ToInt32(DateTime.Today.DayOfWeek);
                    switch (week)
                    {
                        case 0:
                            stackPaneSun.Background = new SolidColorBrush(Colors.Orange);
                            break;
                        case 1:
                            stackPaneMon.Background = new SolidColorBrush(Colors.Orange);
                            break;
                        case 2:
                            stackPanelTue.Background = new SolidColorBrush(Colors.Orange);
                            break;
                        case 3:
                            stackPaneWed.Background = new SolidColorBrush(Colors.Orange);
                            break;
                        case 4:
                            stackPaneThu.Background = new SolidColorBrush(Colors.Orange);
                            break;
                        case 5:
                            stackPaneFri.Background = new SolidColorBrush(Colors.Orange);
                            break;
                        case 6:
                            stackPaneSat.Background = new SolidColorBrush(Colors.Orange);
                            break;
                    }
                });
            }
        }

        /// <summary>
        /// Opening hours are packed one value per byte, starting from the top byte: open hour, open
        /// minute, close hour, close minute. Shift binds tighter than &amp;, so each line shifts
        /// and then masks. For example, 0x081E1600 gives 8, 30, 22 and 0, which formats as "08:30 -
        /// 22:00".
        /// </summary>
        public string handleTime(int ts)
        {
            var hh = ts >> 24;
            var mm = ts >> 16 & 0xff;
            var th = ts >> 8 & 0xff;
            var tm = ts & 0xff;
            return string.Format("{0:D2}:{1:D2} - {2:D2}:{3:D2}", hh, mm, th, tm);
        }

        /// <summary>
        /// Encodes the text as UTF-16 bytes for the JSON serializer. A malformed body throws, and
        /// ShowHttpResult catches that.
        /// </summary>
        private static AccessPoint ReadToObject(string jsonString)
        {
            using (var ms = new MemoryStream(System.Text.Encoding.Unicode.GetBytes(jsonString)))
            {
                var ser = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(AccessPoint));
                return (AccessPoint)ser.ReadObject(ms);
            }
        }
    }
}
