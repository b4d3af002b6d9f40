/*
 * Lets the user type feedback and posts it through HttpUtil, keeping unsent text as a draft in
 * isolated storage application settings. The constructor puts any saved draft into the text box.
 * The focus handlers swap a placeholder in and out of an empty box. btnOK_Click copies the text
 * into strDetail and starts the request. ShowHttpUpdateResult later removes the saved draft or
 * overwrites it with strDetail, depending on the HTTP status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.IO.IsolatedStorage;
using WlanDialer.Helpers;
using Microsoft.Phone.Info;
using System.Windows.Threading;

namespace WlanDialer.Views
{
    public partial class CommentPage : PhoneApplicationPage
    {
        /// <summary>
        /// The placeholder doubles as the empty marker: LostFocus puts it into a blank box,
        /// GotFocus clears it, and btnOK_Click refuses to send it.
        /// </summary>
        private const string DefaultText = "反馈信息";
        private const string SettingKey = "CommentDetail";
        /// <summary>
        /// Set on each OK click, so the result callback saves the text that was actually sent, not
        /// whatever the box holds later.
        /// </summary>
        private string strDetail;
        private IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;

        public CommentPage()
        {
            InitializeComponent();
            // TryGetValue leaves null when the key is missing, so both null and "" mean no draft
            // and the box keeps its XAML text.
            string tempSetting = "";
            settings.TryGetValue(SettingKey, out tempSetting);
            if (tempSetting != null && tempSetting != "")
            {
                txtDetail.Text = tempSetting;
            }
        }

        private void txtDetail_LostFocus(object sender, RoutedEventArgs e)
        {
            // Whitespace counts as empty, so "   " is replaced by the placeholder.
            if (txtDetail.Text.Trim().Length == 0)
            {
                txtDetail.Text = DefaultText;
            }
        }

        private void txtDetail_GotFocus(object sender, RoutedEventArgs e) 
        {
            if (txtDetail.Text.Trim().Equals(DefaultText)) 
            {
                txtDetail.Text = "";
            }
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Compares the untrimmed text; an emptied box reaches here as DefaultText because
            // LostFocus refilled it.
            if (txtDetail.Text.Equals(DefaultText))
            {
                MessageBox.Show("您未填写反馈信息，请填写反馈信息后再提交，谢谢!");
                return;
            }
            strDetail = txtDetail.Text;

            // ShowHttpUpdateResult gets the HttpResInfo for this request once HttpUtil finishes.
            HttpUtil.SetHttpResultDelegate mResultDelegate = new HttpUtil.SetHttpResultDelegate(ShowHttpUpdateResult);
            HttpUtil mHttpUtil = new HttpUtil(mResultDelegate);

            String strUrl = "http://update.feedback.example:8080/Update/comment";
            List<HttpHeader> mHeaderList = new List<HttpHeader>();
            mHeaderList.Add(new HttpHeader("PV", "2"));
            mHeaderList.Add(new HttpHeader("APID", "WLANDIALER.AD"));
            mHeaderList.Add(new HttpHeader("VERSION", "1.0.8beta8"));
            mHeaderList.Add(new HttpHeader("CLIENTID", "310260000000000@000000000000000"));
            mHeaderList.Add(new HttpHeader("OSVERSION", "7"));
            mHeaderList.Add(new HttpHeader("MANUFACTURER", "unknow"));
            mHeaderList.Add(new HttpHeader("MODEL", "google_sdk"));

            // Returns before any reply arrives; the outcome is reported only through
            // ShowHttpUpdateResult.
            mHttpUtil.WebRequestStream("POST", strUrl, "UUE", "text/html; charset=utf-8", strDetail, mHeaderList, null);  
        }

        /// <summary>
        /// Runs as the HttpUtil result callback, so UI work goes through Dispatcher. A null info
        /// shows nothing and stores nothing. OK drops any kept draft; any other status keeps the
        /// text as a draft for next time.
        /// </summary>
        private void ShowHttpUpdateResult(HttpResInfo info)
        {
            if (info != null)
            {
                if (info.status.Equals(HttpStatusCode.OK))
                {
                    // A draft kept from an earlier failed send has now been sent.
                    settings.Remove(SettingKey);
                    Dispatcher.BeginInvoke(() =>
                    {
                        MessageBox.Show("亲爱的用户，您的反馈信息我们已经收到，我们会认真考虑您的反馈信息，非常感谢您对我们产品的支持和厚爱!");
                        NavigationService.GoBack();
                    });
                    return;
                }
                //否则保存反馈信息给下次使用。

                if (settings.Contains(SettingKey) == false)
                {
                    settings.Add(SettingKey, strDetail);
                }
                else
                {
                    settings[SettingKey] = strDetail;
                }
                Dispatcher.BeginInvoke(() =>
                {
                    MessageBox.Show("非常抱歉，您的反馈信息已保存，但暂时无法提交，请稍后再试");
                });
            }
        }

        /// <summary>
        /// Leaves without touching the saved draft or the current text.
        /// </summary>
        private void btnCancal_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.GoBack();
        }
    }
}
