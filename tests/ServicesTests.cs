/*
 * Exercises the app's network-backed services against the servers that TestPhone starts: update
 * checks, feedback, the gift card offer and the free trial sign-up. Tests change server state
 * (Updates.Latest, operator codes, FreeTrial.Captcha), phone state (Wi-Fi network,
 * WebRequest.DefaultWebProxy) and queued answers. They then poll with WaitFor, WaitSaw and
 * WaitText rather than check once. Pointing DefaultWebProxy at port 9 on loopback makes requests
 * fail, and each test that does so puts the saved proxy back before going on. Restart closes the
 * phone and starts it again on the same Data folder, so saved settings carry over, and Declined
 * reports whether the app has stored the key that ends the gift card offer.
 */
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net;
using System.Windows.Controls;
using Xunit;

namespace WlanDialer.Tests
{
    public class ServicesTests
    {
        /// <summary>
        /// The gift card offer text, matched by Contains, so it is enough for the box to contain
        /// it.
        /// </summary>
        const string Offer = "凡第一次下载使用本客户端的用户即可获赠3小时免费上网";
        /// <summary>
        /// This number is accepted by the free trial, while 18911000001 is rejected there and
        /// credited directly by the gift card.
        /// </summary>
        const string Phone = "13800138000";

        static int Count(TestPhone t, string text)
        {
            // Null entries are skipped because Contains would throw on them; Count(t, "")
            // therefore counts every non-null entry and shows whether anything new was displayed.
            lock (t.Screen.Shown) return t.Screen.Shown.Count(s => s != null && s.Contains(text));
        }

        static void Restart(TestPhone t)
        {
            // The phone is closed before Start, and the new Phone reuses t.Data, so isolated
            // storage settings persist into the next run.
            t.Phone.Close();
            t.Start();
        }

        static bool Declined(TestPhone t)
        {
            // Only the key's presence is checked, not its value.
            return t.Phone.Run(() => IsolatedStorageSettings.ApplicationSettings.Contains("experience_key"));
        }

        [Fact]
        public void UpdateCheckAtStartAnnouncesNewerVersion()
        {
            using (var t = new TestPhone())
            {
                // This is set before Restart so that the check made at start sees a newer version.
                t.Servers.Updates.Latest = "1.6";
                Restart(t);
                Assert.True(t.WaitSaw("发现新版本1.6,请到Marketplace中更新。1.优化登录速度。"));
            }
        }

        [Fact]
        public void UpdateMenuShowsVersionAndIsRefusedOnChinaNetOrWithoutNetwork()
        {
            // The Wi-Fi network here is not ChinaNet, so the update request can be sent without
            // logging in first.
            using (var t = new TestPhone(wifi: "Home"))
            {
                t.Main();
                t.Phone.Press("检查更新");
                Assert.True(t.WaitSaw("目前已是最新版本！"));
                // the silent check at start said nothing about being current
                Assert.Equal(1, Count(t, "目前已是最新版本！"));
                t.Servers.Updates.Latest = "2.0";
                t.Phone.Press("检查更新");
                Assert.True(t.WaitSaw("发现新版本2.0"));

                // On ChinaNet without a session the check is refused; Saw checks at once, so the
                // refusal must already be shown when Press returns.
                PhoneStandIn.PhoneDevice.SetWifi(true, "ChinaNet");
                t.Phone.Press("检查更新");
                Assert.True(t.Saw("您已进入chinanet覆盖区域，请先连接网络再重试"));
                // With Wi-Fi off, the refusal is the no-network message, also shown by the time
                // Press returns.
                PhoneStandIn.PhoneDevice.SetWifi(false, null);
                t.Phone.Press("检查更新");
                Assert.True(t.Saw("未连接网络，请检查网络连接！"));
            }
        }

        [Fact]
        public void UpdateMenuOnChinaNetRunsOnceLoggedInAndKeepsTheLoginState()
        {
            using (var t = new TestPhone())
            {
                t.Main();
                // This account logs in with an mAlltime of -3600, as asserted next.
                t.LogIn("18931000002", "730615");
                Assert.Equal(-3600, t.App.mAlltime);
                // Once logged in on ChinaNet, the check must run without the refusal and must
                // leave txtState at 登录成功.
                t.Phone.Press("检查更新");
                Assert.True(t.WaitSaw("目前已是最新版本！"));
                Assert.False(t.Saw("请先连接网络再重试"));
                Assert.True(t.WaitText("txtState", "登录成功"));
            }
        }

        [Fact]
        public void FeedbackIsSentThankedAndClosed()
        {
            using (var t = new TestPhone())
            {
                t.Main();
                t.Open<Views.CommentPage>("意见反馈");
                // Empty feedback is refused at once, before any request is made.
                t.Phone.Tap("btnOK");
                Assert.True(t.Saw("您未填写反馈信息"));
                t.Phone.Type("txtDetail", "地图打不开");
                t.Phone.Tap("btnOK");
                Assert.True(t.WaitSaw("您的反馈信息我们已经收到"));
                Assert.True(t.Phone.WaitFor(() => t.Phone.Page is Views.MainUIPage));
                // Exactly one comment, the typed text, must have reached the server.
                lock (t.Servers.Feedback) Assert.Equal(new[] { "地图打不开" }, t.Servers.Feedback.Comments);
            }
        }

        [Fact]
        public void FeedbackThatCannotBeSentIsKeptForNextTime()
        {
            using (var t = new TestPhone())
            {
                t.Main();
                t.Open<Views.CommentPage>("意见反馈");
                var proxy = WebRequest.DefaultWebProxy;
                // A proxy at loopback port 9 makes the submit fail, so the app keeps the text as a
                // saved draft.
                WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:9");
                t.Phone.Type("txtDetail", "连接很慢");
                t.Phone.Tap("btnOK");
                Assert.True(t.WaitSaw("您的反馈信息已保存，但暂时无法提交"));
                WebRequest.DefaultWebProxy = proxy;
                // btnCancal leaves the page, and reopening it must put the draft back into
                // txtDetail.
                t.Phone.Tap("btnCancal");
                t.Open<Views.CommentPage>("意见反馈");
                Assert.Equal("连接很慢", t.Text("txtDetail"));
                // Nothing reached the server while the proxy was broken.
                Assert.Empty(t.Servers.Feedback.Comments);
                t.Phone.Tap("btnOK"); // sent now: the draft is gone
                Assert.True(t.Phone.WaitFor(() => t.Phone.Page is Views.MainUIPage));
                t.Open<Views.CommentPage>("意见反馈");
                // After a successful send the box shows its initial text again, which means the
                // draft was removed.
                Assert.Equal("反馈信息", t.Text("txtDetail"));
            }
        }

        [Fact]
        public void GiftCardOfferComesBackUntilDeclinedThenNeverAgain()
        {
            using (var t = new TestPhone())
            {
                t.Main(); // offer dismissed: asked again on return
                Assert.True(t.WaitSaw(Offer));
                t.Open<Views.HelpPage>("帮助");
                // Answer 1 declines the offer shown when MainUIPage comes back; the first offer
                // got null from the empty queue and was only dismissed.
                t.Screen.GuideAnswers.Enqueue(1);
                t.Phone.Back();
                // Two offers in total: one at start and one on return from the help page.
                Assert.True(t.Phone.WaitFor(() => Count(t, Offer) == 2));
                Assert.True(t.Phone.WaitFor(() => Declined(t)));
                Restart(t);
                t.Main();
                // WaitFor is expected to time out after 1500 ms without a third offer appearing.
                Assert.False(t.Phone.WaitFor(() => Count(t, Offer) > 2, 1500));
            }
        }

        static void OpenGiftCardPage(TestPhone t, string phone)
        {
            // Answer 0 to the offer leads to PresentPage.
            t.Screen.GuideAnswers.Enqueue(0);
            t.Phone.Tap("btnStart"); // MainUIPage offers the card
            Assert.True(t.Phone.WaitFor(() => t.Phone.Page is Views.PresentPage));
            t.Phone.Type("phonenumber", phone);
        }

        static string GetCode(TestPhone t, string phone)
        {
            t.Phone.Tap("btnGetVerificaCode");
            Assert.True(t.WaitSaw("验证码已发送至您手机上，请注意查收"));
            // The code is read from the operator server's record for that number, not from the
            // screen.
            return t.Servers.Operator.LastCode(phone);
        }

        [Fact]
        public void GiftCardIsIssuedAndOpensAccountPageFilledWithIt()
        {
            using (var t = new TestPhone())
            {
                OpenGiftCardPage(t, Phone);
                string code = GetCode(t, Phone);
                // After a code is sent, the button counts down and is disabled; the test waits up
                // to 3000 ms for it to read 29 seconds.
                Assert.True(t.WaitText("btnGetVerificaCode", "稍等29秒", 3000));
                Assert.False(t.Phone.Run(() => t.Phone.Find<Button>("btnGetVerificaCode").IsEnabled));
                t.Phone.Type("verificacode", code);
                // Answer 0 to the box shown after nextBtn leads on to AccountPage.
                t.Screen.GuideAnswers.Enqueue(0);
                t.Phone.Tap("nextBtn");
                Assert.True(t.Phone.WaitFor(() => t.Phone.Page is Views.AccountPage));
                // The issued card is found by the shown account plus the domain suffix, and its
                // number and password must match both the box text and the filled password box.
                var card = t.Servers.Gateway.Find(t.Text("txtAccount") + "@bj.wlan.example");
                Assert.NotNull(card);
                Assert.True(t.Saw("帐号: " + card.Number + " \n  密码: " + card.Password));
                Assert.Equal(card.Password, t.Phone.Run(() => t.Phone.Find<PasswordBox>("txtPwd").Password));
                // Receiving a card also ends the offer.
                Assert.True(Declined(t));
            }
        }

        [Fact]
        public void GiftCardThirdWrongCodeEndsTheOffer()
        {
            using (var t = new TestPhone())
            {
                OpenGiftCardPage(t, Phone);
                string code = GetCode(t, Phone);
                // The code typed is another six-digit value that is sure to differ from the real
                // one.
                t.Phone.Type("verificacode", code == "000000" ? "111111" : "000000");
                // The first two wrong codes each produce exactly one more warning, and the offer
                // stays open.
                for (int i = 1; i <= 2; i++)
                {
                    t.Phone.Tap("nextBtn");
                    Assert.True(t.Phone.WaitFor(() => Count(t, "验证码输入错误，如连续输入3次") == i));
                }
                Assert.False(Declined(t));
                // The third wrong code ends the offer, returns to MainUIPage and stores the
                // declined key.
                t.Phone.Tap("nextBtn");
                Assert.True(t.WaitSaw("您已连续输入3次错误的验证码或手机号码，将取消本次赠送机会"));
                Assert.True(t.Phone.WaitFor(() => t.Phone.Page is Views.MainUIPage));
                Assert.True(Declined(t));
            }
        }

        [Fact]
        public void GiftCardPageRefusesMissingInputAndCancelDeclines()
        {
            using (var t = new TestPhone())
            {
                // With an empty number typed, phonenumber keeps its prompt text.
                OpenGiftCardPage(t, "");
                Assert.Equal("请输入您的手机号码", t.Text("phonenumber"));
                t.Phone.Tap("btnGetVerificaCode");
                Assert.True(t.Saw("请输入您的手机号码"));
                t.Phone.Tap("nextBtn");
                Assert.True(t.Saw("请输入验证码"));
                t.Phone.Type("phonenumber", Phone);
                t.Phone.Type("verificacode", "123456");
                t.Phone.Tap("nextBtn");
                // A code typed before any was requested is refused, and the offer is not ended.
                Assert.True(t.WaitSaw("您还未获取验证码，请先获取验证码"));
                Assert.False(Declined(t));
                // cacelBtn counts as declining the offer.
                t.Phone.Tap("cacelBtn");
                Assert.True(t.Phone.WaitFor(() => t.Phone.Page is Views.MainUIPage));
                Assert.True(Declined(t));
            }
        }

        [Fact]
        public void GiftCardForOwnTelecomNumberAddsTimeToIt()
        {
            using (var t = new TestPhone())
            {
                const string own = "18911000001";
                OpenGiftCardPage(t, own);
                t.Phone.Type("verificacode", GetCode(t, own));
                t.Screen.GuideAnswers.Enqueue(0);
                t.Phone.Tap("nextBtn");
                Assert.True(t.Phone.WaitFor(() => t.Phone.Page is Views.AccountPage));
                Assert.True(t.Saw("本次获赠时长已经成功充值到您的18911000001帐号中"));
                Assert.Equal(own, t.Text("txtAccount"));
                // For the user's own number no new card is made: the account field holds that
                // number and the password stays empty.
                Assert.Equal("", t.Phone.Run(() => t.Phone.Find<PasswordBox>("txtPwd").Password));
            }
        }

        static object Captcha(TestPhone t)
        {
            // The source is cast to object so that reference comparisons below can tell when the
            // image has been replaced.
            return t.Phone.Run(() => (object)t.Phone.Find<Image>("imageAuth").Source);
        }

        static void OpenFreePage(TestPhone t)
        {
            t.Main();
            t.Open<Views.FreePage>("免费");
            // Both the displayed image and the server's current code must exist before the page is
            // used.
            Assert.True(t.Phone.WaitFor(() => Captcha(t) != null && t.Servers.FreeTrial.Captcha != null));
        }

        [Fact]
        public void FreeTrialChecksTheNumberAndRegistersIt()
        {
            using (var t = new TestPhone())
            {
                OpenFreePage(t);
                // The checks come in this order: empty number, a 10-digit number (which also
                // clears the box), an own-operator number, then a missing code.
                t.Phone.Tap("btnok");
                Assert.Equal("*请输入手机号", t.Text("txtViewTip"));
                t.Phone.Type("txtPhoneNumber", "1380013800");
                t.Phone.Tap("btnok");
                Assert.Equal("*请输入正确的手机号", t.Text("txtViewTip"));
                Assert.Equal("", t.Text("txtPhoneNumber"));
                t.Phone.Type("txtPhoneNumber", "18911000001");
                t.Phone.Tap("btnok");
                Assert.Equal("*本活动针对非天翼手机用户，请检查您输入的手机号码。", t.Text("txtViewTip"));
                t.Phone.Type("txtPhoneNumber", Phone);
                t.Phone.Tap("btnok");
                Assert.Equal("*请输入验证码", t.Text("txtViewTip"));
                t.Phone.Type("txtAuthNumber", t.Servers.FreeTrial.Captcha);
                t.Phone.Tap("btnok");
                Assert.True(t.WaitSaw("申请成功！您的体验帐号为" + Phone + "@"));
                Assert.True(t.Phone.WaitFor(() => t.Phone.Page is Views.MainUIPage));
                Assert.NotNull(t.Servers.Gateway.FindByNumber(Phone));
            }
        }

        [Fact]
        public void FreeTrialWrongCodeOrTapBringsNewCaptcha()
        {
            using (var t = new TestPhone())
            {
                OpenFreePage(t);
                object image = Captcha(t);
                string code = t.Servers.FreeTrial.Captcha;
                // Tapping the image fetches a new captcha, so both the image object and the server
                // code must change.
                t.Phone.Tap("imageAuth");
                Assert.True(t.Phone.WaitFor(() => Captcha(t) != image && t.Servers.FreeTrial.Captcha != code));
                image = Captcha(t);
                t.Phone.Type("txtPhoneNumber", Phone);
                // The old code is now out of date, so it is refused; a new captcha follows, the
                // page stays on FreePage and no account is created.
                t.Phone.Type("txtAuthNumber", code);
                t.Phone.Tap("btnok");
                Assert.True(t.WaitSaw("您的验证码错误，请重新输入。"));
                Assert.True(t.Phone.WaitFor(() => Captcha(t) != image && t.Servers.FreeTrial.Captcha != null));
                Assert.IsType<Views.FreePage>(t.Phone.Page);
                Assert.Null(t.Servers.Gateway.FindByNumber(Phone));

                // The count of all entries so far, used to wait for any new one.
                int shown = Count(t, "");
                var proxy = WebRequest.DefaultWebProxy;
                WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:9");
                t.Phone.Tap("btnok"); // the submit fails: its error is shown
                Assert.True(t.Phone.WaitFor(() => Count(t, "") > shown));
                WebRequest.DefaultWebProxy = proxy;

                // With Wi-Fi off, pressing 免费 on MainUIPage is refused at once.
                t.Phone.Back();
                PhoneStandIn.PhoneDevice.SetWifi(false, null);
                t.Phone.Press("免费");
                Assert.True(t.Saw("未连接网络，请检查网络连接！"));
            }
        }
    }
}
