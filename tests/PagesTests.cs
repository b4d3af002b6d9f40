/*
 * Drives the app's secondary pages and app-bar actions through a TestPhone and checks what they
 * leave on the recorded screen: message box texts, launcher lines, control texts and the gateway's
 * login state. Each test builds its own TestPhone, goes from the start page to MainUIPage with
 * Main, then taps, presses or types. Results are read back through Last, which returns the newest
 * recorded entry but skips the gift card offer, since that offer can appear at any moment. Network
 * conditions change between steps through PhoneDevice.SetWifi, and queued MessageBoxResult answers
 * decide how confirmation boxes are answered.
 */
using System.Linq;
using System.Windows;
using Microsoft.Phone.Controls;
using PhoneStandIn;
using WlanDialer.Helpers;
using Xunit;

namespace WlanDialer.Tests
{
    public class PagesTests
    {
        /// <summary>
        /// The expected recommendation text is compared whole against the SMS, share and e-mail
        /// launcher lines, so any change to the app's wording breaks those assertions.
        /// </summary>
        const string Recommend = "Hi,我正在使用天翼宽带WiFi（ChinaNet)客户端，手机畅游天翼宽带WiFi（ChinaNet)，很方便哦,赶紧试试吧!(Windows Phone 7版客户端请去微软Marketplace中下载）。";
        /// <summary>
        /// The help link, the pay quick icon and a confirmed buy each produce this same launcher
        /// line.
        /// </summary>
        const string PayPage = "Browser: http://pay.example/bestbaypage/pay_index.jsp";

        /// <summary>Logs in with the Beijing mobile seed account and waits for the remaining time.</summary>
        static void LogIn(TestPhone t)
        {
            t.LogIn("18911000001", "518204");
            // This account must end up with positive time, unlike the ServicesTests account that
            // logs in with -3600.
            Assert.True(t.App.mAlltime > 0);
            Assert.True(t.Servers.Gateway.LoggedIn);
        }

        /// <summary>The last message box or launcher, leaving out MainUIPage's gift card offer (a Guide box that comes at any time).</summary>
        static string Last(TestPhone t, bool caption = false)
        {
            // TestScreen adds to Shown and Captions together under this same lock, so index i also
            // points at the matching caption.
            lock (t.Screen.Shown)
            {
                // The search goes backwards from the end; if the list is empty or holds only offer
                // texts, i is -1 and Last returns null.
                int i = t.Screen.Shown.FindLastIndex(s => !s.StartsWith("为回馈广大用户"));
                return i < 0 ? null : caption ? t.Screen.Captions[i] : t.Screen.Shown[i];
            }
        }

        [Fact]
        public void HelpPageShowsHelpAndItsLinkOpensTheBrowser()
        {
            using (var t = new TestPhone())
            {
                t.Main();
                t.Open<Views.HelpPage>("帮助");
                Assert.Contains("在线购买时长卡", t.Phone.Run(() => t.Phone.Find<WebBrowser>("webBrowserHelp").Html));
                // The link's effect is checked as the newest recorded launcher line, which must be
                // PayPage.
                t.Phone.Follow("webBrowserHelp", 0);
                Assert.Equal(PayPage, Last(t));
            }
        }

        [Fact]
        public void SmsAndMsnShareTheRecommendation()
        {
            using (var t = new TestPhone())
            {
                t.Main();
                t.Open<Views.SharePage>("分享");
                t.Phone.Tap("btnSMS");
                Assert.Equal("SMS: " + Recommend, Last(t));
                t.Phone.Tap("btnSendMsn");
                // The MSN button moves to another page instead of launching, so the test waits for
                // MSNSharePage before tapping its share button.
                Assert.True(t.Phone.WaitFor(() => t.Phone.Page is Views.MSNSharePage));
                t.Phone.Tap("btnShare");
                Assert.Equal("Share: " + Recommend, Last(t));
            }
        }

        [Fact]
        public void EmailShareNeedsANetworkOtherThanChinaNetWithoutSession()
        {
            using (var t = new TestPhone())
            {
                t.Main();
                t.Open<Views.SharePage>("分享");
                t.Phone.Tap("btnSendEmail");
                // On ChinaNet with no session, e-mail sharing is refused with the same message as
                // having no network at all.
                Assert.Equal("当前未连接网络!", Last(t));
                PhoneDevice.SetWifi(false, null);
                // The record is cleared so the next assertion cannot pass on the message already
                // shown.
                lock (t.Screen.Shown) { t.Screen.Shown.Clear(); t.Screen.Captions.Clear(); }
                t.Phone.Tap("btnSendEmail");
                Assert.Equal("当前未连接网络!", Last(t));
                // On a network with another name, the e-mail launcher opens with subject and body,
                // shown here joined by " / ".
                PhoneDevice.SetWifi(true, "Office");
                t.Phone.Tap("btnSendEmail");
                Assert.Equal("E-mail: 天翼宽带WiFi（ChinaNet)客户端 / " + Recommend, Last(t));
            }
        }

        [Fact]
        public void AboutShowsTheVersion()
        {
            using (var t = new TestPhone())
            {
                t.Main();
                t.Open<Views.AboutPage>("关于");
                Assert.Equal("Version: 1.5", t.Text("txtVersion"));
            }
        }

        [Fact]
        public void QuickIconsOpenSmsPayPageSearchAndMarketplace()
        {
            using (var t = new TestPhone())
            {
                t.Main();
                // Select is lazy, so ToArray runs each tap in order and each Last reads the entry
                // that its own tap added.
                var shown = new[] { "image1", "image2", "image3", "image4" }.Select(n => { t.Phone.Tap(n); return Last(t); }).ToArray();
                // The SMS and search launchers open empty, which shows as nothing after the
                // prefix.
                Assert.Equal(new[] { "SMS: ", PayPage, "Search: ", "Marketplace: Applications" }, shown);
            }
        }

        [Fact]
        public void BuyAsksThenOpensThePayPageOrSaysThereIsNoNetwork()
        {
            using (var t = new TestPhone())
            {
                t.Main();
                // The queued Cancel answers only the first box; later boxes get OK, TestScreen's
                // default.
                t.Screen.Answers.Enqueue(MessageBoxResult.Cancel);
                t.Phone.Press("购买");
                Assert.StartsWith("好消息！", Last(t));
                // This second press gets the default OK, so the pay page opens.
                t.Phone.Press("购买");
                Assert.Equal(PayPage, Last(t));
                PhoneDevice.SetWifi(false, null);
                t.Phone.Press("购买");
                Assert.StartsWith("网络尚未连接", Last(t));
            }
        }

        [Fact]
        public void QuitAsksFirstAndOkLogsOffAndClearsTheBackStack()
        {
            using (var t = new TestPhone())
            {
                t.Main();
                LogIn(t);
                t.Screen.Answers.Enqueue(MessageBoxResult.Cancel);
                t.Phone.Press("退出");
                Assert.Equal("确定退出ChinaNet(天翼宽带WiFi)吗?", Last(t));
                // Cancel must leave both the session and the back stack as they were.
                Assert.True(t.Servers.Gateway.LoggedIn);
                Assert.True(t.Phone.Frame.CanGoBack);
                t.Phone.Press("退出");
                // Logoff is polled with WaitFor rather than checked once.
                Assert.True(t.Phone.WaitFor(() => !t.Servers.Gateway.LoggedIn));
                Assert.False(t.Phone.Frame.CanGoBack);
                // With the back stack empty, Back closes the app.
                t.Phone.Back();
                Assert.True(t.Phone.IsClosed);
            }
        }

        [Fact]
        public void LiveSessionSurvivesBeingSwitchedAwayAndBack()
        {
            using (var t = new TestPhone())
            {
                t.Main();
                LogIn(t);
                var app = t.App;
                int alltime = app.mAlltime;
                // Deactivate and Activate produce a new App instance, as checked next, so mAlltime
                // and the page state must come back from what the app saved.
                t.Phone.Deactivate();
                t.Phone.Activate();
                Assert.NotSame(app, t.App);
                Assert.Equal(alltime, t.App.mAlltime);
                Assert.IsType<Views.MainUIPage>(t.Phone.Page);
                Assert.Equal("登录成功", t.Text("txtState"));
                Assert.Equal("断开", t.Text("btn_conn"));
            }
        }

        [Fact]
        public void TripleTapOnLogoTurnsLogModeOnAndAgainShowsWhatWasLogged()
        {
            using (var t = new TestPhone())
            {
                t.Main();
                // An account is saved first so that btn_conn below can log in.
                t.SaveAccount("18911000001", "518204");
                // Three taps on the logo in one series turn log mode on.
                for (int i = 0; i < 3; i++) t.Phone.Tap("image5");
                Assert.Equal("日志模式开启！", Last(t));
                t.Phone.Tap("btn_conn");
                Assert.True(t.WaitText("txtState", "登录成功"));
                // The pause ends the first series, so the next three taps count as a new one.
                System.Threading.Thread.Sleep(300); // a new series of taps
                for (int i = 0; i < 3; i++) t.Phone.Tap("image5");
                // The second triple tap turns LogUtil.model off and shows the collected log under
                // the caption 日志, which includes the login URL.
                Assert.False(LogUtil.model);
                Assert.Equal("日志", Last(t, caption: true));
                Assert.Contains("loginurl:", Last(t));
            }
        }
    }
}
