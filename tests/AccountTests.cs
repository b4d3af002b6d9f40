/*
 * Drives the account page through a simulated phone and checks what it saves, how it matches an
 * account to a province, which input it refuses, how it asks for a password by SMS and how it
 * moves to and from the free-trial and gift-card pages. Each test owns one TestPhone in a using
 * block, so the phone and its servers go away when the test ends. The small static helpers read
 * controls and settings inside Phone.Run. The last test calls ProvinceMapper directly to pin down
 * the matching rules that the page tests depend on.
 */
using System;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows.Controls;
using PhoneStandIn;
using WlanDialer.Helpers;
using Xunit;

namespace WlanDialer.Tests
{
    public class AccountTests
    {
        /// <summary>
        /// Opens the main page first only when the phone is not already on it, so the helper works
        /// both on a fresh phone and right after a restart with t.Start().
        /// </summary>
        private static void OpenAccount(TestPhone t)
        {
            if (!(t.Phone.Page is Views.MainUIPage)) t.Main();
            t.Open<Views.AccountPage>("帐号");
        }

        /// <summary>
        /// Navigates the frame with a relative URI, so a test can pass query values such as
        /// returnAccount as though another page had navigated here.
        /// </summary>
        private static void Navigate(TestPhone t, string uri) { t.Phone.Run(() => t.Phone.Frame.Navigate(new Uri(uri, UriKind.Relative))); }

        /// <summary>
        /// TryGetValue leaves v null when the key is missing, so a removed setting reads as null
        /// rather than throwing.
        /// </summary>
        private static string Setting(TestPhone t, string key)
        {
            return t.Phone.Run(() => { string v; IsolatedStorageSettings.ApplicationSettings.TryGetValue(key, out v); return v; });
        }

        private static string Pwd(TestPhone t) { return t.Phone.Run(() => t.Phone.Find<PasswordBox>("txtPwd").Password); }
        private static bool Enabled(TestPhone t, string name) { return t.Phone.Run(() => t.Phone.Find<Control>(name).IsEnabled); }
        /// <summary>
        /// IsChecked is a nullable bool; comparing with true turns both false and null into false.
        /// </summary>
        private static bool Checked(TestPhone t) { return t.Phone.Run(() => t.Phone.Find<CheckBox>("chkRemeberPwd").IsChecked == true); }

        /// <summary>
        /// Tapping the location field opens the province list, and Pick chooses an entry by its
        /// text; the list is closed afterwards, as the popup test checks.
        /// </summary>
        private static void PickProvince(TestPhone t, string name) { t.Phone.Tap("txtAccountLocation"); t.Phone.Pick("listBox1", name); }

        [Fact]
        public void PageFillsFromSavedSettingsAfterRestart()
        {
            using (var t = new TestPhone())
            {
                OpenAccount(t);
                t.Phone.Type("txtAccount", "user01");
                t.Phone.Type("txtPwd", "secret");
                // user01 matches no province rule, so the picker stays free and the province
                // picked here is the one that gets saved.
                PickProvince(t, "广东");
                t.Phone.Tap("chkRemeberPwd");
                t.Phone.Tap("btnOk");
                Assert.True(t.Phone.WaitFor(() => t.Phone.Page is Views.MainUIPage));
                // No domain from the account: the chosen province's.
                Assert.Equal("user01@gd.wlan.example", t.App.Username);
                // Close followed by Start acts as an app restart, so the second OpenAccount can
                // only fill the page from what was persisted.
                t.Phone.Close();
                t.Start();
                OpenAccount(t);
                Assert.Equal("user01", t.Text("txtAccount"));
                Assert.Equal("secret", Pwd(t));
                Assert.Equal("广东", t.Text("txtAccountLocation"));
                Assert.True(Checked(t));
            }
        }

        [Fact]
        public void MatchingAccountSelectsAndLocksProvinceAndMobileEnablesGetPassword()
        {
            using (var t = new TestPhone())
            {
                OpenAccount(t);
                // 02112345678 matches the Shanghai rule, so the province is set and the picker is
                // locked; unlike the 189 number after it, this account leaves 获取密码 disabled.
                t.Phone.Type("txtAccount", "02112345678");
                Assert.True(t.WaitText("txtAccountLocation", "上海"));
                Assert.False(Enabled(t, "txtAccountLocation"));
                Assert.False(Enabled(t, "btnGetpwd"));
                // 18944000003 matches 广东 and enables 获取密码; the enabling is waited for, not
                // asserted at once.
                t.Phone.Type("txtAccount", "18944000003");
                Assert.True(t.WaitText("txtAccountLocation", "广东"));
                Assert.True(t.Phone.WaitFor(() => Enabled(t, "btnGetpwd")));
                Assert.False(Enabled(t, "txtAccountLocation"));
                // An unknown account unlocks the picker and disables "获取密码" again.
                t.Phone.Type("txtAccount", "18900000001");
                Assert.True(t.Phone.WaitFor(() => Enabled(t, "txtAccountLocation") && !Enabled(t, "btnGetpwd")));
                // An unmatched account only releases the lock; the province keeps its last matched
                // value.
                Assert.Equal("广东", t.Text("txtAccountLocation"));
            }
        }

        [Fact]
        public void PickingProvinceShowsItAndBackClosesPopupOnly()
        {
            using (var t = new TestPhone())
            {
                OpenAccount(t);
                // On a fresh phone the province field starts at 北京.
                Assert.Equal("北京", t.Text("txtAccountLocation"));
                PickProvince(t, "四川");
                Assert.Equal("四川", t.Text("txtAccountLocation"));
                Assert.Null(t.Phone.Find<ListBox>("listBox1"));
                t.Phone.Tap("txtAccountLocation");
                Assert.NotNull(t.Phone.Find<ListBox>("listBox1"));
                // The first Back only closes the open list and keeps the account page; the second
                // Back leaves the page.
                t.Phone.Back();
                Assert.Null(t.Phone.Find<ListBox>("listBox1"));
                Assert.IsType<Views.AccountPage>(t.Phone.Page);
                t.Phone.Back();
                Assert.IsType<Views.MainUIPage>(t.Phone.Page);
            }
        }

        [Fact]
        public void OkRefusesPlaceholderAccountAndEmptyPassword()
        {
            using (var t = new TestPhone())
            {
                OpenAccount(t);
                // The account field still holds its placeholder, which counts as no account, so
                // confirming shows the placeholder text as a prompt instead of saving.
                t.Phone.Type("txtPwd", "518204");
                t.Phone.Tap("btnOk");
                Assert.True(t.Saw("手机号/时长卡/其他"));
                t.Phone.Type("txtAccount", "18911000001");
                // A password of only spaces counts as empty, so the page asks for a password and
                // stays open.
                t.Phone.Type("txtPwd", "  ");
                t.Phone.Tap("btnOk");
                Assert.True(t.Saw("*请输入密码"));
                Assert.IsType<Views.AccountPage>(t.Phone.Page);
            }
        }

        [Fact]
        public void OkWithoutRememberRemovesPassword()
        {
            using (var t = new TestPhone())
            {
                t.Main();
                // SaveAccount stores an account and password before the page opens, so the page
                // starts filled; the tap on chkRemeberPwd below makes the confirm run without
                // remember.
                t.SaveAccount("18911000001", "518204");
                OpenAccount(t);
                t.Phone.Tap("chkRemeberPwd");
                t.Phone.Tap("btnOk");
                Assert.True(t.Phone.WaitFor(() => t.Phone.Page is Views.MainUIPage));
                // Without remember, the pwd key is removed and check is stored as the string
                // False, while the app keeps Pwd in memory for this session with IsRecord false.
                Assert.Null(Setting(t, "pwd"));
                Assert.Equal("False", Setting(t, "check"));
                Assert.False(t.App.IsRecord);
                Assert.Equal("518204", t.App.Pwd);
            }
        }

        [Fact]
        public void TimeCardIsUpperCasedOnLeavingField()
        {
            using (var t = new TestPhone())
            {
                OpenAccount(t);
                // Type leaves the field, and the upper-casing happens then; BJ followed by ten
                // digits is a time card under isTimeCard's rule.
                t.Phone.Type("txtAccount", "bj0000000001");
                Assert.Equal("BJ0000000001", t.Text("txtAccount"));
                Assert.True(t.WaitText("txtAccountLocation", "北京"));
                // Not a time card (no such province): the case stays; an empty field gets the placeholder back.
                t.Phone.Type("txtAccount", "xx0000000001");
                Assert.Equal("xx0000000001", t.Text("txtAccount"));
                t.Phone.Type("txtAccount", " ");
                Assert.Equal("手机号/时长卡/其他", t.Text("txtAccount"));
            }
        }

        [Fact]
        public void GetPasswordShowsServiceMessageAndCountsDown()
        {
            using (var t = new TestPhone())
            {
                OpenAccount(t);
                t.Phone.Type("txtAccount", "18911000001");
                Assert.True(t.Phone.WaitFor(() => Enabled(t, "btnGetpwd")));
                // The tap disables the button at once; within 3 s it shows a 15-second countdown,
                // then the service reply appears, and the operator server must have queued an SMS
                // to the number that carries its password.
                t.Phone.Tap("btnGetpwd");
                Assert.False(Enabled(t, "btnGetpwd"));
                Assert.True(t.WaitText("btnGetpwd", "稍等15秒", 3000));
                Assert.True(t.WaitSaw("密码已发送！"));
                // The Outbox is read under a lock on the Operator object while the server may
                // still be adding to it.
                lock (t.Servers.Operator) Assert.Contains(t.Servers.Operator.Outbox, s => s.StartsWith("SMS to 18911000001") && s.Contains("518204"));
            }
        }

        [Fact]
        public void GetPasswordShowsARefusalOfTheServiceOrSaysNoNetwork()
        {
            using (var t = new TestPhone())
            {
                OpenAccount(t);
                // This number is one that the service refuses: its refusal text is shown, no
                // success message appears and no SMS is queued.
                t.Phone.Type("txtAccount", "18944000003");
                Assert.True(t.Phone.WaitFor(() => Enabled(t, "btnGetpwd")));
                t.Phone.Tap("btnGetpwd");
                Assert.True(t.WaitSaw("已停机"));
                Assert.False(t.Saw("密码已发送"));
                Assert.Empty(t.Servers.Operator.Outbox);
                // Without a network the request is not sent at all.
                t.Phone.Type("txtAccount", "18911000001");
                Assert.True(t.Phone.WaitFor(() => Enabled(t, "btnGetpwd")));
                // With Wi-Fi off, the tap shows the coverage message and sends nothing, so the
                // button stays enabled.
                PhoneDevice.SetWifi(false, null);
                t.Phone.Tap("btnGetpwd");
                Assert.True(t.Saw("系统检测您不在天翼宽带WiFi网络覆盖区"));
                Assert.True(Enabled(t, "btnGetpwd"));
            }
        }

        [Fact]
        public void BuyOpensFreeTrialPageOrSaysNoNetwork()
        {
            using (var t = new TestPhone())
            {
                OpenAccount(t);
                PickProvince(t, "江苏");
                // Without a network the buy button only shows a message; on ChinaNet it opens the
                // free-trial page, and Back returns with the picked province kept.
                PhoneDevice.SetWifi(false, null);
                t.Phone.Tap("btnBuy");
                Assert.True(t.Saw("未连接网络，请检查网络连接！"));
                PhoneDevice.SetWifi(true, "ChinaNet");
                t.Phone.Tap("btnBuy");
                Assert.True(t.Phone.WaitFor(() => t.Phone.Page is Views.FreePage));
                Assert.Equal("免费体验", t.Text("PageTitle"));
                t.Phone.Back();
                Assert.True(t.WaitText("txtAccountLocation", "江苏"));
            }
        }

        [Fact]
        public void ArrivingFromGiftCardPageFillsReturnedAccount()
        {
            using (var t = new TestPhone())
            {
                t.Main();
                t.SaveAccount("18911000001", "518204");
                // PresentPage is put on the stack so that the account page can be reached from it
                // with returnAccount and returnPassword in the query string.
                Navigate(t, "/Views/PresentPage.xaml");
                Assert.True(t.Phone.WaitFor(() => t.Phone.Page is Views.PresentPage));
                Navigate(t, "/Views/AccountPage.xaml?returnAccount=BJ1234567890&returnPassword=135790");
                Assert.True(t.Phone.WaitFor(() => t.Phone.Page is Views.AccountPage));
                Assert.Equal("BJ1234567890", t.Text("txtAccount"));
                Assert.Equal("135790", Pwd(t));
                // The literal text null as password leaves the box empty, and the returned
                // account's own match then sets the province to 上海.
                Navigate(t, "/Views/AccountPage.xaml?returnAccount=18931000002&returnPassword=null");
                Assert.True(t.WaitText("txtAccount", "18931000002"));
                Assert.Equal("", Pwd(t));
                Assert.True(t.WaitText("txtAccountLocation", "上海"));
                // The page that passed the values each time left the back stack; a visit to the
                // buy page and back leaves it as it was.
                t.Phone.Tap("btnBuy");
                Assert.True(t.Phone.WaitFor(() => t.Phone.Page is Views.FreePage));
                t.Phone.Back();
                Assert.True(t.Phone.WaitFor(() => t.Phone.Page is Views.AccountPage));
                t.Phone.Back();
                Assert.IsType<Views.MainUIPage>(t.Phone.Page);
            }
        }

        [Fact]
        public void ProvinceMapperRules()
        {
            using (var t = new TestPhone())
            {
                t.Phone.Run(() =>
                {
                    // getInstance returns the mapper, and every check runs inside Phone.Run.
                    var m = ProvinceMapper.getInstance();
                    // For 18911000001 the match carries sid 11, name 北京 and a cw.-prefixed domain;
                    // 19965… also gets a cw. domain, while 021…, 0571… and bj… accounts get plain
                    // province domains.
                    var r = m.GetMatch("18911000001");
                    Assert.Equal(new[] { "11", "北京", "cw.bj.wlan.example" }, new[] { r.sid, r.pName, r.doMain });
                    Assert.Equal("sh.wlan.example", m.GetMatch("02112345678").doMain);
                    Assert.Equal("zj.wlan.example", m.GetMatch("05711234567").doMain);
                    Assert.Equal("bj.wlan.example", m.GetMatch("bj1234567890").doMain);
                    Assert.Equal("cw.xj.wlan.example", m.GetMatch("19965000000").doMain);
                    // An unlisted 189 range, a 139 number and a twelve-digit 010 number all give
                    // null, and the caller then falls back to the chosen province's PHS domain.
                    Assert.Null(m.GetMatch("18900000001"));
                    Assert.Null(m.GetMatch("13911000001"));
                    Assert.Null(m.GetMatch("010123456789"));
                    // No match: the chosen province's PHS domain.
                    Assert.Equal("gd.wlan.example", m.GetDomainWithSidPHS("44"));
                    Assert.Null(m.GetDomainWithSidPHS("99"));
                    // isTimeCard needs upper-case letters of a known province followed by exactly
                    // ten digits, so lower case, XX and nine digits all fail.
                    Assert.True(m.isTimeCard("BJ1234567890"));
                    Assert.False(m.isTimeCard("bj1234567890"));
                    Assert.False(m.isTimeCard("XX1234567890"));
                    Assert.False(m.isTimeCard("BJ123456789"));
                    // isChinaTelecomMobile accepts 177…, and rejects 139… as well as a ten-digit
                    // number.
                    Assert.True(m.isChinaTelecomMobile("17733000006"));
                    Assert.False(m.isChinaTelecomMobile("13911000001"));
                    Assert.False(m.isChinaTelecomMobile("1891100000"));
                });
            }
        }
    }
}
