/*
 * Collects the login account and password, chooses the account's province, and stores them in
 * isolated storage settings before handing them to the App object and going back. On load it
 * restores the saved values unless OnNavigatedTo found returned credentials in the query. Typing
 * an account of 11 or 12 characters looks it up in ProvinceMapper, which can select and lock the
 * province and enable the get-password button. That button sends a request and starts a one-second
 * countdown, and SetHttpResult follows meta refresh redirects before ShowGetPwdState reports the
 * code found in the reply.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using System.IO;
using WlanDialer.Helpers;
using System.IO.IsolatedStorage;
using WlanDialer.Views;
using System.Xml.Linq;
using System.Windows;
using System.Windows.Threading;
using System.ComponentModel;

namespace WlanDialer.Views
{
    /// <summary>
    /// 登陆界面帐号管理.
    /// </summary>
    public partial class AccountPage : PhoneApplicationPage
    {
        /// <summary>
        /// These are the keys under which the page keeps its values in the application's isolated
        /// storage settings, and every value is stored as a string.
        /// </summary>
        private const string SETING_KEY_ACCOUNT = "account";

        private const string SETING_KEY_PWD = "pwd";

        private const string SETING_KEY_PROVINCE = "province";

        private const string SETING_KEY_CHECK = "check";

        private const string SETING_KEY_ADDRESS = "address";

        /// <summary>
        /// The trimmed account text is appended to this address when a password is requested.
        /// </summary>
        private const string GET_PSW_URL = "https://wlan.ct10000.com/wclient/PasswordReq?MobileNumber=";

        private const string STR_ACCOUNT_MSG = "手机号/时长卡/其他";

        private const string STR_PWD_MSG = "*请输入密码";

        /// <summary>
        /// These are messages for the numeric result of a password request. ShowGetPwdState shows
        /// entries 1 to 5 for codes 1 to 5, and it never picks entry 0.
        /// </summary>
        private string[] pswret = { "获取密码成功，系统稍候会发送密码到您的手机。", 

        "尊敬的用户：该号码是空号，请检查号码是否存在或开户地输入错误，详情咨询开户地客服热线 10000。", 

        "尊敬的用户：您的手机已停机，不能开通此项业务，请咨询开户地客服热线 10000。", 

        "尊敬的用户：您的手机欠费，不能开通此项业务，请咨询开户地客服热线 10000。", 

        "尊敬的用户：您的手机号码办理了相关天翼宽带WiFi (ChinaNet) 套餐业务,请使用套餐开通的密码登录，详情咨询开户地客服热线10000。", 

        "尊敬的用户：业务开通失败，详细原因请咨询开户地客服热线 10000。" };

        /// <summary>
        /// Countdown for the disabled get-password button. Each tick decrements before showing, so
        /// a run shows 15 down to 0, and the seventeenth tick restores the button and resets this
        /// to 16.
        /// </summary>
        private int count = 16;

        private List<ProvinceItem> mProvince;

        private IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;

        /// <summary>
        /// Province picker. Its list box selection index is the province index saved under the
        /// province key and used to index mProvince.
        /// </summary>
        private PopUpListBoxControl popList;

        private DispatcherTimer getPwdtimer;

        /// <summary>
        /// Initializes a new instance of the <see cref="AccountPage"/> class.
        /// 登陆界面帐号页面.
        /// </summary>
        public AccountPage()
        {
            InitializeComponent();
            popList = new PopUpListBoxControl();
            // One-second timer that drives the countdown. The get-password click starts it, and it
            // stops itself.
            getPwdtimer = new DispatcherTimer();
            getPwdtimer.Interval = TimeSpan.FromSeconds(1);
            getPwdtimer.Tick += getPwdtimer_Tick;
            fromPresent = false;
        }

        private void getPwdtimer_Tick(object sender, EventArgs e)
        {
            if (count > 0)
            {
                btnGetpwd.Content = string.Format("稍等{0:d}秒", --count);
            }
            else
            {
                getPwdtimer.Stop();
                count = 16;
                btnGetpwd.Content = "获取密码";
                // Enabled again only if the account now in the box may get a password.
                txtAccount_TextChanged(null, null);
            }
        }

        /// <summary>
        /// Validates, saves and hands the credentials to the App object, then returns to the
        /// previous page. An account still showing the hint text, or an empty password, stops here
        /// with a message.
        /// </summary>
        private void btnOk_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var account = txtAccount.Text.Trim();
            if (account.Equals(STR_ACCOUNT_MSG))
            {
                MessageBox.Show(STR_ACCOUNT_MSG);
                return;
            }

            var pwd = txtPwd.Password.Trim();
            if (pwd.Length == 0)
            {
                MessageBox.Show(STR_PWD_MSG);
                return;
            }

            SaveInformation(SETING_KEY_ACCOUNT, account);
            SaveInformation(SETING_KEY_PROVINCE, popList.listBox1.SelectedIndex.ToString());
            SaveInformation(SETING_KEY_CHECK, chkRemeberPwd.IsChecked.ToString());
            // The login name gets its domain suffix from the account's own match, or else from the
            // selected province, as GetAddress decides.
            var address = GetAddress(account, mProvince[popList.listBox1.SelectedIndex].Sid);
            // When the remember box is cleared the stored password is removed, but a previously
            // saved address is left as it was.
            if (chkRemeberPwd.IsChecked == true)
            {
                SaveInformation(SETING_KEY_PWD, pwd);
                SaveInformation(SETING_KEY_ADDRESS, address);
            }
            else
            {
                settings.Remove(SETING_KEY_PWD);
            }

            var app = Application.Current as App;
            // Username is the account followed by the at-sign and domain returned by GetAddress.
            app.Username = account + address;
            app.Pwd = pwd;

            app.IsRecord = Boolean.Parse(chkRemeberPwd.IsChecked.ToString());

            NavigationService.GoBack();
        }

        /// <summary>
        /// Prefers the domain matched from the account text itself. Only when nothing matches does
        /// it fall back to the domain for the given province sid. The result always begins with an
        /// at-sign.
        /// </summary>
        private string GetAddress(string name, string citysid)
        {
            var mapper = ProvinceMapper.getInstance();
            string address;
            var match = mapper.GetMatch(name);
            if (match != null)
            {
                address = match.doMain;
            }
            else
            {
                address = mapper.GetDomainWithSidPHS(citysid);
            }

            return "@" + address;
        }

        /// <summary>
        /// Adds the key on first save and overwrites it later, so callers need not know whether it
        /// exists.
        /// </summary>
        private void SaveInformation(string key, string value)
        {
            if (!settings.Contains(key))
            {
                settings.Add(key, value);
            }
            else
            {
                settings[key] = value;
            }
        }

        /// <summary>
        /// A missing key leaves value at its default of null, which is why callers test for both
        /// null and empty.
        /// </summary>
        private string GetInformation(string key)
        {
            string value = "";
            settings.TryGetValue<string>(key, out value);
            return value;
        }

        /// <summary>
        /// Rebuilds the province list and resets the picker to the first entry on every load. When
        /// the page was opened with returned credentials it stops there, so the query values are
        /// not overwritten; otherwise it restores the saved account, province, remember flag and
        /// password.
        /// </summary>
        private void LayoutRoot_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            mProvince = ProvinceMapper.getInstance().GetProvinceList();

            popList.listBox1.ItemsSource = ProvinceMapper.getInstance().GetProvinceNameList();
            popList.listBox1.SelectedIndex = 0;

            if (fromPresent)
            {
                return;
            }
            //用户名
            var name = GetInformation(SETING_KEY_ACCOUNT);
            if (name != null && name != "")
            {
                txtAccount.Text = name;
            }

            var province = GetInformation(SETING_KEY_PROVINCE);
            if (province != null && province != "")
            {
                // The saved index is parsed back from the string written by btnOk_Click or
                // btnBuy_Click.
                popList.listBox1.SelectedIndex = int.Parse(province);
            }

            var check = GetInformation(SETING_KEY_CHECK);
            if (check != null && check != "")
            {
                bool checkFlag;
                Boolean.TryParse(check, out checkFlag);
                chkRemeberPwd.IsChecked = checkFlag;
            }
            // Shows the name of whichever province is now selected, whether saved or the first
            // one.
            txtAccountLocation.Content = popList.listBox1.SelectedValue.ToString();

            var psw = GetInformation(SETING_KEY_PWD);
            if (psw != null && psw != "")
            {
                txtPwd.Password = psw;
            }
        }

        /// <summary>
        /// Adds a ts parameter holding the current time in milliseconds before sending. The reply
        /// goes to SetHttpResult, which may call this again for a redirect.
        /// </summary>
        private void getPwdRequest(string url)
        {
            url = ChinaNetWifi.BuildUrl(url, "ts", ChinaNetWifi.GetcurrentTimeMillis().ToString());
            LogUtil.WriteMessage("*****获取密码**" + url);
            HttpUtil.SetHttpResultDelegate handler = SetHttpResult;
            var httpUtil = new HttpUtil(handler);
            httpUtil.WebRequestMethod(url, null, null);
        }

        /// <summary>
        /// Without a network the request is not sent and the button stays enabled. With one, the
        /// button is disabled and the countdown starts at once, without waiting for the reply.
        /// </summary>
        private void btnGetpwd_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (NetworkInterface.GetIsNetworkAvailable())
            {
                getPwdRequest(GET_PSW_URL + txtAccount.Text.Trim());
                btnGetpwd.IsEnabled = false;
                getPwdtimer.Start();
            }
            else
            {
                MessageBox.Show("系统检测您不在天翼宽带WiFi网络覆盖区，暂不能获取密码，建议您先查找周边热点。");
            }
        }

        /// <summary>
        /// Turns a reply into a result code. It gives -1 for a non-OK status, a null body or a page
        /// that only redirects, the number inside a code tag when one is present, and 10 otherwise.
        /// A meta refresh page is followed by requesting its url again, so a chain of redirects
        /// ends in one shown message.
        /// </summary>
        private void SetHttpResult(HttpResInfo info)
        {
            int ret = -1;
            if (info.status == System.Net.HttpStatusCode.OK)
            {
                string ecode_match = "<code>\\s*(\\d+)\\s*</code>";
                if (info.mContent != null)
                {
                    // Capture group 1 is the target of a meta refresh tag, and null means the body
                    // has no such tag.
                    var url = ChinaNetWifi.FixWisprData("<meta\\s+http-equiv\\s*=\\s*\"\\s*refresh\\s*\"\\s*content\\s*=\\s*\".+?url=(.+?)\\s*\"", info.mContent, 1);
                    if (url != null)
                    {
                        getPwdRequest(url);
                    }
                    else
                    {
                        //请求内容中有<code>，<code>包含时为1~5，发送获取密码指令以后返回一个http请求不带有<code>
                        var code = ChinaNetWifi.FixWisprData(ecode_match, info.mContent, 1);
                        if (code != null)
                        {
                            // For example, a body containing <code> 2 </code> gives 2, which
                            // selects the third message of pswret.
                            ret = Convert.ToInt32(code);
                        }
                        else
                        {
                            // 10 lies outside the pswret range, so the generic sent message is
                            // shown.
                            ret = 10;
                        }
                    }
                }
            }
            ShowGetPwdState(ret);
        }

        /// <summary>
        /// A code of -1 shows nothing. Codes 1 to 5 pick their pswret message, and any other code,
        /// including 0 and 10, shows the generic message that the password was sent.
        /// </summary>
        private void ShowGetPwdState(int ret)
        {
            string result = "";
            if (ret == -1)
            {
                return;
            }
            else
            {
                LogUtil.WriteMessage("****获取密码结果**ret=" + ret);
            }

            if (ret > 0 && ret < pswret.Length)
            {
                result = pswret[ret];
            }
            else
            {
                result = "尊敬的天翼宽带用户，密码已发送！请注意查看短信获取密码,如一分钟内未收到密码请重新获取！";
            }
            // The HTTP callback may run off the UI thread, so the message box is raised through
            // the dispatcher.
            Dispatcher.BeginInvoke(() =>
            {
                MessageBox.Show(result);
            });
        }

        /// <summary>
        /// Clears the hint text on focus, so typing starts from an empty box.
        /// </summary>
        private void txtAccount_GotFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            if (txtAccount.Text.Trim().Equals(STR_ACCOUNT_MSG))
            {
                txtAccount.Text = "";
            }
        }

        /// <summary>
        /// An empty box gets the hint text back, which btnOk_Click treats as no account. An account
        /// that is a time card in upper case is kept in upper case.
        /// </summary>
        private void txtAccount_LostFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            if (txtAccount.Text.Trim().Length == 0)
            {
                txtAccount.Text = STR_ACCOUNT_MSG;
                return;
            }

            var account = txtAccount.Text.Trim().ToUpper();
            if (ProvinceMapper.getInstance().isTimeCard(account))
            {
                txtAccount.Text = account;
            }
        }

        /// <summary>
        /// The selected province is saved even when there is no network.
        /// </summary>
        private void btnBuy_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            SaveInformation(SETING_KEY_PROVINCE, popList.listBox1.SelectedIndex.ToString());
            if (NetworkInterface.GetIsNetworkAvailable())
            {
                NavigationService.Navigate(new Uri(@"/Views/FreePage.xaml", UriKind.Relative));
            }
            else
            {
                MessageBox.Show("未连接网络，请检查网络连接！");
            }
        }

        /// <summary>
        /// Only an 11- or 12-character account is looked up. On a match, the province with the same
        /// sid is selected and the picker is locked, and the get-password button is enabled only
        /// for a domain starting with "cw."; every other case leaves the button disabled and the
        /// picker free.
        /// </summary>
        private void txtAccount_TextChanged(object sender, TextChangedEventArgs e)
        {
            btnGetpwd.IsEnabled = false;
            txtAccountLocation.IsEnabled = true;
            var account = txtAccount.Text.Trim();
            if (account.Length == 11 || account.Length == 12)
            {
                var match = ProvinceMapper.getInstance().GetMatch(account);
                if (match != null)
                {
                    for (var i = 0; i < mProvince.Count; i++)
                    {
                        if (match.sid.Equals(mProvince[i].Sid))
                        {
                            popList.listBox1.SelectedIndex = i;
                            txtAccountLocation.Content = popList.listBox1.SelectedValue.ToString();
                            txtAccountLocation.IsEnabled = false;

                            if (match.doMain.StartsWith("cw."))
                            {
                                btnGetpwd.IsEnabled = true;
                            }
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// While the province popup is open, Back closes it and the navigation is cancelled;
        /// otherwise Back acts as usual.
        /// </summary>
        private void PhoneApplicationPage_BackKeyPress(object sender, CancelEventArgs e)
        {
            //在省列表开启时，按手机back按键，关闭省列表

            if (popList.gPopupControl.IsOpen)
            {
                popList.gPopupControl.IsOpen = false;
                e.Cancel = true;
                return;
            }
        }

        /// <summary>
        /// Leaves without saving anything.
        /// </summary>
        private void btnCancle_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            NavigationService.GoBack();
        }

        private void txtAccountLocation_GotFocus(object sender, System.Windows.RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Only the first newly selected item is shown. A change that only removes a selection
        /// leaves the label as it was.
        /// </summary>
        private void popList_PageListSelectHandler(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                txtAccountLocation.Content = e.AddedItems[0].ToString();
            }
        }

        /// <summary>
        /// Opens the province popup and subscribes to its selection event on each click.
        /// </summary>
        private void txtAccountLocation_Click(object sender, RoutedEventArgs e)
        {
            popList.Create(0, 0);

            popList.PageListSelectHandler += popList_PageListSelectHandler;
        }

        /// <summary>
        /// Set on each navigation to this page. It is true when the query carries returned
        /// credentials, which tells LayoutRoot_Loaded not to restore saved values.
        /// </summary>
        private bool fromPresent;
        /// <summary>
        /// Both returnAccount and returnPassword must be present; without them the page loads its
        /// saved values as usual.
        /// </summary>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            var query = NavigationContext.QueryString;
            if (query.ContainsKey("returnAccount") && query.ContainsKey("returnPassword"))
            {
                fromPresent = true;
            }
            else
            {
                fromPresent = false;
                base.OnNavigatedTo(e);
                return;
            }

            var account = NavigationContext.QueryString["returnAccount"];
            var pwd = NavigationContext.QueryString["returnPassword"];
            if (account != null && pwd != null)
            {
                txtAccount.Text = account;
                // The text "null" as the password value means no password was passed, so the box
                // keeps what it had.
                if (!pwd.Equals("null"))
                {
                    txtPwd.Password = pwd;
                }

                // The page that passed these values is removed from the back stack, so Back does
                // not return to it. Coming back to this page from another removes nothing more.
                if (NavigationService.CanGoBack && e.NavigationMode == NavigationMode.New)
                {
                    NavigationService.RemoveBackEntry();
                }
            }

            base.OnNavigatedTo(e);
        }
}
}
