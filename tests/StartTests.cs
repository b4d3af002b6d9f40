/*
 * Checks the app's launch behaviour: the first page, the location notice shown only on the first
 * run, the warning when Wi-Fi is off, and the quit confirmation on Back from MainUIPage.
 */
using System.Linq;
using System.Windows;
using Xunit;

namespace WlanDialer.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartsOnStartPageAndStartOpensMainUIPage()
        {
            using (var t = new TestPhone())
            {
                Assert.IsType<LaunchersAndChoosers.MainPage>(t.Phone.Page);
                t.Main();
                Assert.Equal("连接", t.Text("btn_conn"));
            }
        }

        const string Notice = "本应用程序可获取您的当前位置";

        [Fact]
        public void PrivacyNoticeShowsOnceAndNotAgainAfterRestart()
        {
            using (var t = new TestPhone())
            {
                // TestPhone's constructor has already started the app once, so one notice is
                // expected; after Close and Start on the same Data folder the count must still be
                // one.
                Assert.Equal(1, t.Screen.Shown.Count(s => s.StartsWith(Notice)));
                Assert.False(t.Saw("未打开WLAN模块"));
                t.Phone.Close();
                t.Start();
                Assert.IsType<LaunchersAndChoosers.MainPage>(t.Phone.Page);
                Assert.Equal(1, t.Screen.Shown.Count(s => s.StartsWith(Notice)));
            }
        }

        [Fact]
        public void StartPageSaysToTurnOnWifiWhenWifiIsOff()
        {
            // Passing null for wifi turns Wi-Fi off before the app starts.
            using (var t = new TestPhone(wifi: null))
            {
                Assert.True(t.Saw("检测到您当前未打开WLAN模块"));
            }
        }

        [Fact]
        public void BackOnMainUIPageAsksWhetherToQuitAndCancelStays()
        {
            using (var t = new TestPhone())
            {
                t.Main();
                // Cancel on the quit box must keep the app open on MainUIPage.
                t.Screen.Answers.Enqueue(MessageBoxResult.Cancel);
                t.Phone.Back();
                Assert.True(t.Saw("确定退出ChinaNet(天翼宽带WiFi)吗?"));
                Assert.False(t.Phone.IsClosed);
                Assert.IsType<Views.MainUIPage>(t.Phone.Page);
            }
        }
    }
}
