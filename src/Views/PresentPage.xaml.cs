/*
 * Runs a gift-card claim page in two server steps: the user enters a phone number and asks for a
 * verification code, then submits the number and code to receive a time-card account and password.
 * Both steps POST form data with the same three headers to one endpoint through HttpUtil, and each
 * names its own reply handler, which parses a JSON result code and shows the matching message.
 * Several outcomes store a flag in isolated storage and return to the main page, so the offer
 * counts as used. On success a dialog offers to log in, and OnMessageBoxClosed passes the returned
 * account to the account page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using System.ServiceModel.Web;
using System.IO;
using System.Text;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;
using WlanDialer.Helpers;
using Microsoft.Xna.Framework.GamerServices;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.IO.IsolatedStorage;
using Microsoft.Phone.Shell;
using System.Windows.Controls.Primitives;
using System.Device.Location;
using Microsoft.Phone.Info;
using System.Windows.Threading;


namespace WlanDialer.Views
{
    public partial class PresentPage : PhoneApplicationPage
    {
        /// <summary>
        /// Both requests go to this one endpoint; the act form field (getCode or getCard) selects
        /// what the server does.
        /// </summary>
        string PRESENT_URL = "https://update.giftcard.example:8080/wlanapi/giftcard";

        /// <summary>
        /// Placeholder text shown in the phone box while it is empty; both submit paths compare the
        /// trimmed input to it to detect that no number was typed.
        /// </summary>
        private const string STR_ACCOUNT_MSG = "请输入您的手机号码";
        /// <summary>
        /// Trimmed phone input, read again from the box on each submit.
        /// </summary>
        string phonenum;
        string sessionID ;
        string verificaCode;
        /// <summary>
        /// Filled from a successful getCard reply and kept in fields because OnMessageBoxClosed
        /// reads them later, after the dialog closes.
        /// </summary>
        string returnAccount;
        string returnPassword;
        /// <summary>
        /// Only result 12 in the getCode reply raises it; results 0 and 1 clear it, and reaching 3
        /// ends the offer.
        /// </summary>
        int enterwrongnum;  //连续输入错误手机号码的次数
        /// <summary>
        /// Raised by result -2 in the getCard reply; cleared by results 0 and 1 and reset after it
        /// reaches 3.
        /// </summary>
        int enterwrongcode; //连续输入错误验证码的次数
        /// <summary>
        /// Raised by result 12 in the getCard reply, apart from enterwrongnum, so each request step
        /// counts its own format errors.
        /// </summary>
        int enterwrongnum2; //连续输入错误的手机号码2
        /// <summary>
        /// True while a getCard request is outstanding; btnBtn_Click refuses a second submit until
        /// showHttpReturnPasswordResult clears it.
        /// </summary>
        Boolean nextBtnClick;

        /// <summary>
        /// Settings key written with "YES" once the offer is used up or declined; each write first
        /// checks Contains because IsolatedStorageSettings.Add throws when the key already exists.
        /// </summary>
        const string EXPR_KEY = "experience_key";
        private IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;

        /// <summary>
        /// Shape of the getCode reply read from the JSON body; only the numeric result code is
        /// used.
        /// </summary>
        public class RestResult
        {
            [DataMember(Name = "result")]
            public int result
            {
                set;
                get;
            }
        }

        /// <summary>
        /// Shape of the getCard reply: the result code plus, on success, the account and password
        /// of the granted time card.
        /// </summary>
        public class ReturnPasswordResult
        {
            [DataMember(Name = "result")]
            public int result
            {
                set;
                get;
            }
            [DataMember(Name = "account")]
            public String account
            {
                set;
                get;
            }
            [DataMember(Name = "password")]
            public String password
            {
                set;
                get;
            }
        }

        /// <summary>
        /// Starts the counters at zero and the in-flight flag at false, hooks Enter handling on
        /// both text boxes, and prepares the one-second timer that getPwdRequest starts to throttle
        /// code requests.
        /// </summary>
        public PresentPage()
        {
            InitializeComponent();
            nextBtnClick = false;
            enterwrongnum = 0;
            enterwrongcode = 0;
            enterwrongnum2 = 0;

            phonenumber.KeyUp += new KeyEventHandler(phonenumber_KeyUp);
            verificacode.KeyUp += new KeyEventHandler(verificacode_KeyUp);

            getPwdtimer = new DispatcherTimer();
            getPwdtimer.Interval = TimeSpan.FromSeconds(1);
            getPwdtimer.Tick += new EventHandler(getPwdtimer_Tick);
        }

        /// <summary>
        /// Drives the countdown on the get-code button; created in the constructor and started by
        /// getPwdRequest.
        /// </summary>
        DispatcherTimer getPwdtimer;
        /// <summary>
        /// Seconds left in the countdown; set back to 30 when it ends so the next request starts
        /// fresh.
        /// </summary>
        int count = 30;
        /// <summary>
        /// Each tick decrements before displaying, so the first tick shows 29 and the thirtieth
        /// shows 0; the next tick finds count at 0, stops the timer, restores 30 and re-enables the
        /// button, so the button stays disabled for about 31 seconds.
        /// </summary>
        void getPwdtimer_Tick(object sender, EventArgs e)
        {
            if(count > 0)
            {
                btnGetVerificaCode.Content = string.Format("稍等{0:d}秒", --count);
            }
            else
            {
                getPwdtimer.Stop();
                count = 30;
                btnGetVerificaCode.IsEnabled = true;
                btnGetVerificaCode.Content = "获取密码";
            }
        }
        /**获取验证码**/
        private void btnGetVerificaCode_Click(object sender, RoutedEventArgs e)
        {
            // Clears any earlier code before asking for a new one; getPwdRequest repeats the
            // network check itself.
            if (NetworkInterface.GetIsNetworkAvailable())
            {
                verificacode.Text = "";
                getPwdRequest(PRESENT_URL);
            }
            else
            {
                MessageBox.Show("系统检测您不在天翼宽带WiFi网络覆盖区，暂不能获取验证码，建议您先查找周边热点。");
            }
        }

        private void ApplicationBarIconButton_Click(object sender, EventArgs e)
        {
        }
        /// <summary>
        /// Claims the card with the phone number and code; checks run in order: no request in
        /// flight, code not empty, phone box not showing the placeholder, network available.
        /// </summary>
        private void btnBtn_Click(object sender, EventArgs e)
        {
            if (nextBtnClick == true)
            {
                MessageBox.Show("网络请求中，请稍后...");
            }
            else
            {
                // Trimmed, so a code of only spaces counts as empty.
                verificaCode = verificacode.Text.Trim();
                if (verificaCode.Equals(""))
                {
                    MessageBox.Show("请输入验证码");
                } else
                {
                    phonenum = phonenumber.Text.Trim();
                    // txtAccount_LostFocus puts the placeholder back into a blank box, so matching
                    // it means no number was typed.
                    if (phonenum.Equals(STR_ACCOUNT_MSG))
                    {
                        MessageBox.Show(STR_ACCOUNT_MSG);
                    } else
                    {
                        if (!NetworkInterface.GetIsNetworkAvailable())
                        {
                            MessageBox.Show("系统检测您不在天翼宽带WiFi网络覆盖区，暂不能获取密码，建议您先查找周边热点。");
                        }
                        else
                        {
                            // The reply goes to showHttpReturnPasswordResult, which also clears
                            // nextBtnClick.
                            HttpUtil.SetHttpResultDelegate handler = new HttpUtil.SetHttpResultDelegate(showHttpReturnPasswordResult);
                            HttpUtil httpUtil = new HttpUtil(handler);

                            List<HttpHeader> headers = new List<HttpHeader>();
                            headers.Add(new HttpHeader("APID", "WLANDIALER.WP"));
                            // The client id is sent with a leading @; getPwdRequest builds the
                            // same three headers.
                            headers.Add(new HttpHeader("CLIENTID", "@" + Update.getClientID()));
                            headers.Add(new HttpHeader("VERSION", "1.5"));

                            // Both values are URL-encoded so characters such as & or = in the
                            // input cannot split the form fields.
                            string postData = "act=getCard&phone=" + HttpUtility.UrlEncode(phonenum) + "&code=" + HttpUtility.UrlEncode(verificaCode);
                            httpUtil.WebRequestStream("POST", PRESENT_URL, null, "application/x-www-form-urlencoded", postData, headers, null);
                            // Set only after the request is issued; blocks repeat submits until
                            // the reply handler runs.
                            nextBtnClick = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Declining the offer also stores the used-up flag, so it ends the offer just as the
        /// server outcomes do, then returns to the main page.
        /// </summary>
        private void cancelBtn_Click(object sender, EventArgs e)
        {
            if (!settings.Contains(EXPR_KEY))
            {
                settings.Add(EXPR_KEY, "YES");
                settings.Save();
            }
            NavigationService.Navigate(new Uri("/Views/MainUIPage.xaml", UriKind.Relative));
        }

        /// <summary>
        /// Asks for a verification code for the typed phone number; the button is disabled and the
        /// countdown started as soon as the request is sent, without waiting for the reply.
        /// </summary>
        private void getPwdRequest(string url)
        {
            // 检查是否处于天翼宽带wifi，不是，提示并退出。是，继续
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                MessageBox.Show("系统检测您不在天翼宽带WiFi网络覆盖区，暂不能获取密码，建议您先查找周边热点。");
            }
            else
            {
                phonenum = phonenumber.Text.Trim();
                if (phonenum.Equals(STR_ACCOUNT_MSG))
                {
                    MessageBox.Show(STR_ACCOUNT_MSG);
                }
                else
                {
                    // Routes the reply to SetHttpResult.
                    HttpUtil.SetHttpResultDelegate handler = new HttpUtil.SetHttpResultDelegate(SetHttpResult);
                    HttpUtil httpUtil = new HttpUtil(handler);

                    List<HttpHeader> headers = new List<HttpHeader>();
                    headers.Add(new HttpHeader("APID", "WLANDIALER.WP"));
                    headers.Add(new HttpHeader("CLIENTID", "@" + Update.getClientID()));
                    headers.Add(new HttpHeader("VERSION", "1.5"));

                    // Only the phone number is sent here; the success message in SetHttpResult
                    // says the code is delivered to the phone.
                    string postData = "act=getCode&phone=" + HttpUtility.UrlEncode(phonenum);
                    httpUtil.WebRequestStream("POST", url, null, "application/x-www-form-urlencoded", postData, headers, null);
                    // Re-enabled only by getPwdtimer_Tick once the countdown runs out.
                    this.btnGetVerificaCode.IsEnabled = false;
                    this.getPwdtimer.Start();
                }
            }
        }

        /// <summary>
        /// Handles the getCode reply: a null info, a non-OK status, a body without the text result
        /// or a thrown exception all end in the same failure message; otherwise the JSON result
        /// code picks the message and whether the offer ends.
        /// </summary>
        void SetHttpResult(HttpResInfo info)
        {
            try
            {
                if ((info != null) && (info.status == HttpStatusCode.OK))
                {
                    if (info.mContent.IndexOf("result") >= 0)
                    {
                        // The body is decoded as UTF-8 and read into RestResult; malformed JSON
                        // throws and is caught below.
                        MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(info.mContent));
                        DataContractJsonSerializer djs = new DataContractJsonSerializer(typeof(RestResult));
                        RestResult result = djs.ReadObject(stream) as RestResult;
                        stream.Close();

                        // Value stored under EXPR_KEY whenever an outcome ends the offer.
                        String expr = "YES";

                        if (result != null)
                        {
                            // Every message box and navigation below goes through
                            // Dispatcher.BeginInvoke, so it runs on the page's UI thread whatever
                            // thread calls this handler.
                            switch (result.result)
                            {
                                // Success and an already-claimed number both reset the consecutive
                                // format-error count.
                                case 0:
                                    enterwrongnum = 0;
                                    Dispatcher.BeginInvoke(() => {
                                        MessageBox.Show("验证码已发送至您手机上，请注意查收");
                                    });
                                    break;
                                case 1:
                                    enterwrongnum = 0;
                                    Dispatcher.BeginInvoke(() =>
                                    {
                                        MessageBox.Show("您输入的手机号码已有获赠记录，请重新输入手机号");
                                    });
                                    break;
                                // Results 3, 11 and 13 end the offer at once: the flag is stored
                                // and the user is sent to the main page.
                                case 3:
                                    if (!settings.Contains(EXPR_KEY))
                                    {
                                        settings.Add(EXPR_KEY, expr);
                                        settings.Save();
                                    }
                                    Dispatcher.BeginInvoke(() =>
                                    {
                                        MessageBox.Show("验证码输入次数过多，将取消本次赠送机会");
                                        //体验期到
                                        NavigationService.Navigate(new Uri("/Views/MainUIPage.xaml", UriKind.Relative));
                                    });
                                    break;
                                case 11:
                                    if (!settings.Contains(EXPR_KEY))
                                    {
                                        settings.Add(EXPR_KEY, expr);
                                        settings.Save();
                                    }
                                    Dispatcher.BeginInvoke(() =>
                                    {
                                        MessageBox.Show("您所使用的客户端版本不参加此次赠送活动");
                                        NavigationService.Navigate(new Uri("/Views/MainUIPage.xaml", UriKind.Relative));
                                    });
                                    break;
                                // Format error; the third in a row ends the offer. Example: two
                                // replies of 12 show the plain message twice, a third makes
                                // enterwrongnum 3, stores the flag, resets the count to 0 and
                                // navigates away; a 0 or 1 in between starts the count over.
                                case 12:
                                    enterwrongnum++;
                                    if (enterwrongnum >= 3)
                                    {
                                        if (!settings.Contains(EXPR_KEY))
                                        {
                                            settings.Add(EXPR_KEY, expr);
                                            settings.Save();
                                        }
                                        enterwrongnum = 0;
                                        //没用信息记录，记用户体验到了
                                        Dispatcher.BeginInvoke(() =>
                                        {
                                            MessageBox.Show("手机号码格式错误，您已取消本次赠送机会");
                                            //体验期到
                                            NavigationService.Navigate(new Uri("/Views/MainUIPage.xaml", UriKind.Relative));
                                        });
                                    }
                                    else
                                    {
                                        Dispatcher.BeginInvoke(() =>
                                        {
                                            MessageBox.Show("手机号码格式错误");
                                        });
                                    }
                                    break;
                                case 13:
                                    if (!settings.Contains(EXPR_KEY))
                                    {
                                        settings.Add(EXPR_KEY, expr);
                                        settings.Save();
                                    }
                                    Dispatcher.BeginInvoke(() =>
                                    {
                                        MessageBox.Show("验证码发送次数太多，取消本次赠送机会");
                                        NavigationService.Navigate(new Uri("/Views/MainUIPage.xaml", UriKind.Relative));
                                    });
                                    break;
                                // Any unlisted code only shows a generic error and leaves the
                                // counter unchanged.
                                default:
                                    Dispatcher.BeginInvoke(() => {
                                        MessageBox.Show("未知错误");
                                    });
                                    break;
                            }
                        }
                    }
                    else
                    {
                        Dispatcher.BeginInvoke(() => {
                            MessageBox.Show("获取验证码失败！");
                        });
                    }
                }
                else
                {
                    Dispatcher.BeginInvoke(() => {
                        MessageBox.Show("获取验证码失败！");
                    });
                }
            }
            catch (Exception ex)
            {
                // Parse failures and any other exception are reported as a failed code request.
                Dispatcher.BeginInvoke(() => {
                    MessageBox.Show("获取验证码失败！");
                });
            }
        }

        /// <summary>
        /// Handles the getCard reply. nextBtnClick is cleared before any check that can fail, so
        /// every reply, including errors and exceptions, lets the user submit again.
        /// </summary>
        void showHttpReturnPasswordResult(HttpResInfo info)
        {
            nextBtnClick = false;
            try
            {
                if ((info != null) && (info.status == HttpStatusCode.OK))
                {
                    if (info.mContent.IndexOf("result") >= 0)
                    {
                        // Parsed like SetHttpResult, but into ReturnPasswordResult to also pick up
                        // account and password.
                        MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(info.mContent));
                        DataContractJsonSerializer djs = new DataContractJsonSerializer(typeof(ReturnPasswordResult));
                        ReturnPasswordResult result = djs.ReadObject(stream) as ReturnPasswordResult;
                        stream.Close();
                        if (result != null)
                        {
                            string expr = "YES";
                            switch (result.result)
                            {
                                // Success: both counters reset, the credentials are kept for
                                // OnMessageBoxClosed and the offer is marked used before the
                                // dialog appears.
                                case 0:
                                    enterwrongcode = 0;
                                    enterwrongnum2 = 0;
                                    returnAccount = result.account;
                                    returnPassword = result.password;
                                    if (!settings.Contains(EXPR_KEY))
                                    {
                                        settings.Add(EXPR_KEY, expr);
                                        settings.Save();
                                    }

                                    // A missing password, or the literal text null, selects the
                                    // second message, which says the time was added to the
                                    // returned account instead of listing a new account and
                                    // password.
                                    if (returnPassword != null && !returnPassword.Equals("null"))
                                    {
                                        Dispatcher.BeginInvoke(() =>
                                        {
                                            // Button 0 logs in with the account and button 1
                                            // cancels; the 1 after the button list puts default
                                            // focus on Cancel, and OnMessageBoxClosed acts on the
                                            // choice.
                                            Guide.BeginShowMessageBox(
                                                "装客户端送3小时免费上网",
                                                "本次您获赠的时长卡帐号为:\n  帐号: " + returnAccount + " \n  密码: " + returnPassword + "  \n时长卡上网时长3小时，有效期30天，请妥善保存，帐号密码将同时发送到您手机，请注意查收。",
                                                new[] { "使用帐号登录", "取消" },
                                                1,
                                                MessageBoxIcon.None,
                                                new AsyncCallback(OnMessageBoxClosed),
                                                null);
                                        });
                                    }
                                    else
                                    {
                                        Dispatcher.BeginInvoke(() =>
                                        {
                                            Guide.BeginShowMessageBox(
                                                "装客户端送3小时免费上网",
                                                "本次获赠时长已经成功充值到您的" + returnAccount + "帐号中，本次赠送上网时长3小时。帐号发送到您的手机，请注意查收。",
                                                new[] { "使用帐号登录", "取消" },
                                                1,
                                                MessageBoxIcon.None,
                                                new AsyncCallback(OnMessageBoxClosed),
                                                null);
                                        });
                                    }
                                    break;
                                // Wrong code; counted like the format errors, so the third -2 in a
                                // row stores the flag, resets the count and returns to the main
                                // page.
                                case -2:
                                    enterwrongcode += 1;
                                    if (enterwrongcode >= 3)
                                    {
                                        if (!settings.Contains(EXPR_KEY))
                                        {
                                            settings.Add(EXPR_KEY, expr);
                                            settings.Save();
                                        }
                                        enterwrongcode = 0;
                                        Dispatcher.BeginInvoke(() =>
                                        {
                                            MessageBox.Show("您已连续输入3次错误的验证码或手机号码，将取消本次赠送机会");
                                            NavigationService.Navigate(new Uri("/Views/MainUIPage.xaml", UriKind.Relative));
                                        });
                                    } else
                                    {
                                        Dispatcher.BeginInvoke(() =>
                                        {
                                            MessageBox.Show("验证码输入错误，如连续输入3次错误的验证码或者手机号码，将取消本次的获赠机会。");
                                        });
                                    }
                                    break;
                                // An already-claimed number resets both counters and leaves the
                                // user on the page.
                                case 1:
                                    enterwrongcode = 0;
                                    enterwrongnum2 = 0;
                                    Dispatcher.BeginInvoke(() =>
                                    {
                                        MessageBox.Show("您输入的手机号码已有获赠记录");
                                    });
                                    break;
                                // Results 3, 11, 13 and 14 end the offer the same way as in
                                // SetHttpResult.
                                case 3:
                                    if (!settings.Contains(EXPR_KEY))
                                    {
                                        settings.Add(EXPR_KEY, expr);
                                        settings.Save();
                                    }
                                    Dispatcher.BeginInvoke(() =>
                                    {
                                        MessageBox.Show("验证码输入次数过多,将取消本次赠送机会");
                                        NavigationService.Navigate(new Uri("/Views/MainUIPage.xaml", UriKind.Relative));
                                    });
                                    break;
                                case 11:
                                    if (!settings.Contains(EXPR_KEY))
                                    {
                                        settings.Add(EXPR_KEY, expr);
                                        settings.Save();
                                    }
                                    Dispatcher.BeginInvoke(() =>
                                    {
                                        MessageBox.Show("您所使用的客户端版本不参加此次赠送活动");
                                        NavigationService.Navigate(new Uri("/Views/MainUIPage.xaml", UriKind.Relative));
                                    });
                                    break;
                                // Uses enterwrongnum2, not enterwrongnum, so format errors seen
                                // while requesting a code do not count toward this limit.
                                case 12:
                                    enterwrongnum2++;
                                    if (enterwrongnum2 >= 3)
                                    {
                                        if (!settings.Contains(EXPR_KEY))
                                        {
                                            settings.Add(EXPR_KEY, expr);
                                            settings.Save();
                                        }
                                        enterwrongnum2 = 0;
                                        Dispatcher.BeginInvoke(() =>
                                        {
                                            MessageBox.Show("您已连续输入3次错误格式的手机号码，将取消本次赠送机会");
                                            NavigationService.Navigate(new Uri("/Views/MainUIPage.xaml", UriKind.Relative));
                                        });
                                    } else
                                    {
                                        Dispatcher.BeginInvoke(() =>
                                        {
                                            MessageBox.Show("手机号码格式错误");
                                        });
                                    }
                                    break;
                                case 13:
                                    if (!settings.Contains(EXPR_KEY))
                                    {
                                        settings.Add(EXPR_KEY, expr);
                                        settings.Save();
                                    }
                                    Dispatcher.BeginInvoke(() =>
                                    {
                                        MessageBox.Show("验证码发送次数太多，将取消本次赠送机会");
                                        NavigationService.Navigate(new Uri("/Views/MainUIPage.xaml", UriKind.Relative));
                                    });
                                    break;
                                case 14:
                                    if(!settings.Contains(EXPR_KEY))
                                    {
                                        settings.Add(EXPR_KEY, expr);
                                        settings.Save();
                                    }
                                    Dispatcher.BeginInvoke(() =>
                                    {
                                        MessageBox.Show("取卡次数太多");
                                        NavigationService.Navigate(new Uri("/Views/MainUIPage.xaml", UriKind.Relative));
                                    });
                                    break;
                                // Results 15, 16 and 17 only report the problem; the offer stays
                                // open and the counters are unchanged.
                                case 15:
                                    Dispatcher.BeginInvoke(() =>
                                    {
                                        MessageBox.Show("从Noc取卡失败");
                                    });
                                    break;
                                case 16:
                                    Dispatcher.BeginInvoke(() =>
                                    {
                                        MessageBox.Show("从Noc发送卡信息短信失败");
                                    });
                                    break;
                                case 17:
                                    Dispatcher.BeginInvoke(() =>
                                    {
                                        MessageBox.Show("您还未获取验证码，请先获取验证码");
                                    });
                                    break;
                                default:
                                    // Any unlisted code shows a generic error and leaves the
                                    // counters unchanged.
                                    Dispatcher.BeginInvoke(() =>
                                    {
                                        MessageBox.Show("未知错误");
                                    });
                                    break;
                            }

                        }
                    } else
                    {
                        // The body lacked the text result, so nothing was parsed.
                        Dispatcher.BeginInvoke(() => {
                            MessageBox.Show("获取帐号密码失败！");
                        });
                    }

                } else
                {
                    // Reached for a null info or a status other than OK.
                    Dispatcher.BeginInvoke(() => {
                        MessageBox.Show("未知错误！");
                    });
                }
            }
            catch (Exception ex)
            {
                Dispatcher.BeginInvoke(() => {
                    MessageBox.Show("获取帐号密码失败！");
                });
            }
        }


        /// <summary>
        /// Clears the placeholder when the phone box gains focus so typing does not append to it.
        /// </summary>
        private void txtAccount_GotFocus(object sender, RoutedEventArgs e)
        {
            if (phonenumber.Text.Trim().Equals(STR_ACCOUNT_MSG))
            {
                phonenumber.Text = "";
            }
        }

        /// <summary>
        /// Restores the placeholder when the box is left blank or holds only spaces; btnBtn_Click
        /// and getPwdRequest rely on this to detect a missing number.
        /// </summary>
        private void txtAccount_LostFocus(object sender, RoutedEventArgs e)
        {
            if (phonenumber.Text.Trim().Length == 0)
            {
                phonenumber.Text = STR_ACCOUNT_MSG;
            }
        }

        private void txtAccount_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        /// <summary>
        /// Keeps the default back-key behaviour.
        /// </summary>
        protected override void OnBackKeyPress(CancelEventArgs e)
        {
            base.OnBackKeyPress(e);
        }

        //当处于模拟器的时候 键盘按下回车运行下面的方法
        void phonenumber_KeyUp(object sender, KeyEventArgs e)
        {
            // Moving focus to the page takes it from the phone box, so Enter ends editing there.
            if (e.Key == Key.Enter)
            {
                this.Focus();
            }
        }
        void verificacode_KeyUp(object sender, KeyEventArgs e)
        {
            // Same as for the phone box: Enter takes focus away from the code box.
            if (e.Key == Key.Enter)
            {
                this.Focus();
            }
        }

        /// <summary>
        /// Runs when the success dialog closes. EndShowMessageBox gives the index of the pressed
        /// button, or null if the dialog was dismissed without one, which falls to default and
        /// leaves the page as it is.
        /// </summary>
        private void OnMessageBoxClosed(IAsyncResult ar)
        {
            int? returnValue = Guide.EndShowMessageBox(ar);
            switch (returnValue)
            {
                case 0:
                    string naviurl = "/Views/AccountPage.xaml";
                    // Account and password reach the account page as URL-encoded query values, so
                    // for example a + in the password arrives intact instead of as a space.
                    naviurl = naviurl + "?returnAccount=" + HttpUtility.UrlEncode(returnAccount);
                    naviurl = naviurl + "&returnPassword=" + HttpUtility.UrlEncode(returnPassword);
                    // Queued through the Dispatcher so the navigation runs on the page's UI
                    // thread.
                    this.Dispatcher.BeginInvoke(() =>
                    {
                        NavigationService.Navigate(new Uri(naviurl, UriKind.Relative));
                    });
                    break;
                case 1:
                    this.Dispatcher.BeginInvoke(() =>
                    {
                        NavigationService.Navigate(new Uri("/Views/MainUIPage.xaml", UriKind.Relative));
                    });
                    break;
                default:
                    break;
            }
        }
    }
}
