/*
 * Runs a free-registration form on a remote page. On load, a GET to the registration URL only
 * captures the JSESSIONID cookie. A second GET with that cookie returns the form HTML, and
 * SetImageAuth takes the form action and hidden nowtime value from it, builds the absolute postUrl
 * and loads the captcha image. When the user submits a phone number and code, a POST carries
 * nowtime, account and code to postUrl, and the reply's message is pulled out of the HTML and
 * shown. Every step chains through async callbacks, which share the cookie, postUrl,
 * mnowtimeValue, maccount and mcode fields. UI work goes through the dispatcher. The cookie comes
 * from App.mcookie and is written back there, so the session outlives the page.
 */
using System;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.Text;
using System.IO;
using System.Windows.Media.Imaging;
using WlanDialer.Helpers;
using System.Text.RegularExpressions;
using System.Windows.Threading;


namespace WlanDialer.Views
{
    public partial class FreePage : PhoneApplicationPage
    {
        /// <summary>
        /// Both start-up GETs use this URL, and SetUrl resolves the form's relative action against
        /// it.
        /// </summary>
        const String FREE_EXPR_URL = "http://203.0.113.10:9010/wlan/regUser.jsp?flag=1&userNum=";

        /// <summary>
        /// 处理表单提交
        /// </summary>
        String postUrl;
        /// <summary>
        /// maccount and mcode are copied in btnok_Click so the request-stream callback, which runs
        /// later off the UI thread, builds the body from fixed values.
        /// </summary>
        string maccount;
        string mcode;
        /// <summary>
        /// The form's hidden nowtime field, set by SetImageAuth and echoed unencoded in the POST
        /// body.
        /// </summary>
        string mnowtimeValue;
        /// <summary>
        /// The JSESSIONID cookie, added by hand to each request's new CookieContainer; the
        /// containers are never reused.
        /// </summary>
        Cookie cookie;
        App mapp;




        // 构造函数
        public FreePage()
        {
            InitializeComponent();
            mapp = Application.Current as App;
            // Starts from the App's saved cookie, so a return visit can reuse the earlier session.
            this.cookie = mapp.mcookie;
        }

        private void btnok_Click(object sender, RoutedEventArgs e)
        {            
            
             string  account = txtPhoneNumber.Text.Trim();
             if (account.Length == 0)
             {
                 txtViewTip.Text = "*请输入手机号";
                 txtViewTip.Visibility = Visibility.Visible;
                 return;
             }

            //检查手机号是否符合要求
            if (account.Length != 11 || !(account.StartsWith("13")
                || account.StartsWith("15")
                || account.StartsWith("18")
                || account.StartsWith("14"))) 
            {
                txtPhoneNumber.Text = "";
                txtViewTip.Text = "*请输入正确的手机号";
                txtViewTip.Visibility = Visibility.Visible;
                return;
            }  
            //如果输入的是天翼手机号弹出提示并清空输入框
            if (ProvinceMapper.getInstance().isChinaTelecomMobile(account))
            {
                txtPhoneNumber.Text = "";
                txtViewTip.Text = "*本活动针对非天翼手机用户，请检查您输入的手机号码。";
                txtViewTip.Visibility = Visibility.Visible;
                return;
            }
            
                 
             string  code = txtAuthNumber.Text.Trim();
             if (code.Length == 0)
             {
                 txtViewTip.Text = "*请输入验证码";
                 txtViewTip.Visibility = Visibility.Visible;
                 return;
             }

             maccount = account;
             mcode = code;
             // postUrl stays null until SetImageAuth has parsed the form, so a click before then
             // does nothing and shows no message.
             if (postUrl != null)
             {
                 // The result is stored back into postUrl, so the next click starts from this URL.
                 postUrl = ChinaNetWifi.BuildUrl(postUrl, "ts", ChinaNetWifi.GetcurrentTimeMillis().ToString());
                 HttpWebRequest Authrequest = (HttpWebRequest)WebRequest.Create(postUrl);
                 Authrequest.Method = "POST";
                 Authrequest.ContentType = "application/x-www-form-urlencoded";
                 // Redirects are not followed, so the body read later is the POST's own reply.
                 Authrequest.AllowAutoRedirect = false;
                 Authrequest.CookieContainer = new CookieContainer();
                 if (cookie != null)
                 {
                     Authrequest.CookieContainer.Add(new Uri(postUrl), cookie);
                 }
                 // The body is written in GetResultRequestStreamCallback once the stream is
                 // available.
                 Authrequest.BeginGetRequestStream(new AsyncCallback(GetResultRequestStreamCallback), Authrequest);
             }
        }

        private void GetResultRequestStreamCallback(IAsyncResult asynchronousResult)  
        {  
            HttpWebRequest request = (HttpWebRequest)asynchronousResult.AsyncState;  

            Stream postStream = request.EndGetRequestStream(asynchronousResult);  

            // For account "13812345678" and code "ab12" the body is
            // flag=1&nowtime=<nowtime>&userAccount=13812345678&validateCode=ab12.
            String tempData = "flag=1&nowtime=" + mnowtimeValue  + "&userAccount=" + HttpUtility.UrlEncode(maccount) + "&validateCode=" + HttpUtility.UrlEncode(mcode);
            byte[] byteArray = Encoding.UTF8.GetBytes(tempData);  

            postStream.Write(byteArray, 0, byteArray.Length);   
            postStream.Close();  
            request.BeginGetResponse(new AsyncCallback(GetMsgResponseCallback), request);  

        }          

        private void GetMsgResponseCallback(IAsyncResult asynchronousResult)  
        {  
            try
            {
                HttpWebRequest request = (HttpWebRequest)asynchronousResult.AsyncState;
                HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(asynchronousResult);
                Stream streamResponse = response.GetResponseStream();
                StreamReader streamRead = new StreamReader(streamResponse);
                string content = streamRead.ReadToEnd();
                streamResponse.Close();
                streamRead.Close();
                response.Close();
                if (content != null && content != "")
                {
                    // Removes markup spacing, quotes and line breaks so the message regex matches
                    // however the server formats the page.
                    content = content.Replace("<br/>", "");
                    content = content.Replace("&nbsp;", "");
                    content = content.Replace("\"", "");
                    content = content.Replace("'", "");
                    content = content.Replace("\\s*", "");
                    content = content.Replace(" ", "");
                    content = content.Replace("\t", "");
                    content = content.Replace("\r", "");
                    content = content.Replace("\n", "");

                    // After quotes and spaces are gone, <div
                    // style="margin-right:15px;">Done</div></strong> reads
                    // <divstyle=margin-right:15px;>Done</div></strong>, and the lazy group
                    // captures "Done".
                    string regMsg = "margin-right:15px;>(.+?)</div></strong>";
                    // An empty reply skips this block entirely and shows nothing.
                    content = FixWisprData(regMsg, content, 1) ?? "未知错误";

                    Dispatcher.BeginInvoke(() =>
                    {
                        mapp.mcookie = cookie;
                        // On a captcha error the page stays open and loads a new image; any other
                        // message is shown and the page closes.
                        if (content.IndexOf("您的验证码错误") >= 0)
                        {
                            string showMessage = "您的验证码错误，请重新输入。";
                            MessageBox.Show(showMessage);
                            GetAuthImage(@"http://203.0.113.10:9010/wlan/img_code.jpg");
                        }
                        else
                        {
                            MessageBox.Show(content);
                            NavigationService.GoBack();
                        }
                    });
                }

            }
            catch(Exception e)
            {
                // Exceptions from the request or the parsing surface as their message on the UI
                // thread.
                Dispatcher.BeginInvoke(() => MessageBox.Show(e.Message));
            }
        } 


        /// <summary>
        /// Handles the second GET: it reads the form page as text and passes it to SetImageAuth on
        /// this worker thread.
        /// </summary>
        private void GetImageCallback(IAsyncResult asynchronousResult)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)asynchronousResult.AsyncState;
                HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(asynchronousResult);
                Stream streamResponse = response.GetResponseStream();
                StreamReader streamRead = new StreamReader(streamResponse);
                string responseString = streamRead.ReadToEnd();
                streamResponse.Close();
                streamRead.Close();
                response.Close();
                SetImageAuth(responseString);
            }
            catch (Exception e)
            {
                Dispatcher.BeginInvoke(() => MessageBox.Show(e.Message));
            }
        }


        /// <summary>
        /// The first GET's body is never read; it only sets up JSESSIONID for the form request that
        /// follows.
        /// </summary>
        private void GetResponseCallback(IAsyncResult asynchronousResult)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)asynchronousResult.AsyncState;
                HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(asynchronousResult);
                Stream streamResponse = response.GetResponseStream();
                StreamReader streamRead = new StreamReader(streamResponse);
                // The cookie indexer yields null when no JSESSIONID is present, and later requests
                // then go out without one.
                cookie = request.CookieContainer.GetCookies(request.RequestUri)["JSESSIONID"];
                streamResponse.Close();
                streamRead.Close();
                response.Close();
                HttpWebRequest Reqrequest = (HttpWebRequest)WebRequest.Create(FREE_EXPR_URL);
                Reqrequest.Method = "GET";
                Reqrequest.CookieContainer = new CookieContainer();
                if (cookie != null)
                {
                    Reqrequest.CookieContainer.Add(new Uri(FREE_EXPR_URL), cookie);
                }
                Reqrequest.BeginGetResponse(new AsyncCallback(GetImageCallback), Reqrequest);
            }
            catch (Exception e)
            {
                Dispatcher.BeginInvoke(() => MessageBox.Show(e.Message));
            }
        }


        private void SetImageAuth(String content)
        {
            if (content != null && content != "")
            {

                // The lazy group needs at least one character, so for action="doReg.jsp" it
                // captures the opening quote too, giving "doReg.jsp with a leading quote.
                String regAction = "action=(.+?)\"";
                // For value="12345" the capture is "12345 with a leading quote, which the
                // Substring below drops.
                String regValue = "name=\"nowtime\" value=(.+?)\"";

                postUrl=FixWisprData(regAction, content, 1);
                if (postUrl != null)
                {
                    // Drops the first character and everything from the first ';', if any. For
                    // example, "doReg.jsp;jsessionid=A1 becomes doReg.jsp.
                    int end = postUrl.IndexOf(';');
                    postUrl = postUrl.Substring(1, (end < 0 ? postUrl.Length : end) - 1);
                }

                mnowtimeValue = FixWisprData(regValue, content, 1);
                if (mnowtimeValue != null)
                {
                    mnowtimeValue = mnowtimeValue.Substring(1, mnowtimeValue.Length-1);
                }

                // Loaded with the same cookie so that the captcha belongs to the session that
                // submits it.
                GetAuthImage(@"http://203.0.113.10:9010/wlan/img_code.jpg");

                if (postUrl != null)
                {
                    // Makes the relative action absolute against the registration URL.
                    postUrl = SetUrl(FREE_EXPR_URL, postUrl);
                }
                
            }
        }




        /// <summary>
        /// Reads the whole image body into memory, then builds the BitmapImage on the UI thread.
        /// The Dispatcher is needed because BitmapImage and imageAuth belong to that thread.
        /// </summary>
        private void GetAuthImage(string imgUrl)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(imgUrl);
                request.Method = "GET";
                request.CookieContainer = new CookieContainer();
                if (cookie != null)
                {
                    request.CookieContainer.Add(new Uri(imgUrl), cookie);
                }
                request.BeginGetResponse(new AsyncCallback(ar =>
                {
                    try
                    {
                        using (var response = request.EndGetResponse(ar))
                        {
                            var s = response.GetResponseStream();
                            BinaryReader br = new BinaryReader(s);
                            Byte[] totalBytes = new Byte[s.Length];
                            br.Read(totalBytes, 0, totalBytes.Length);
                            MemoryStream msa = new MemoryStream(totalBytes);
                            Deployment.Current.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                var bi = new BitmapImage();
                                bi.SetSource(msa);
                                imageAuth.Source = bi;
                            }));
                        }
                    }
                    catch (Exception e)
                    {
                        Dispatcher.BeginInvoke(() => MessageBox.Show(e.Message));
                    }
                }), null);
            }
            catch (Exception e)
            {

            }
        }


        /// <summary>
        /// Case-insensitive search for the first match only; returns the requested group, or null
        /// when there is no match, and callers test for that null.
        /// </summary>
        private string FixWisprData(string regexp, string str, int index)
        {

            Regex r = new Regex(regexp, RegexOptions.IgnoreCase);
            Match mc = r.Match(str);
            if (mc.Success)
            {
                return mc.Groups[index].Value;

            }
            return null;
        }


        private string SetUrl(string headUrl, string endUrl)
        {
            string[] headUrlArray = headUrl.Split('/');
            // With no segment in common, endUrl is relative to the page's own folder.
            int currMatch = headUrlArray.Length - 1;
            int k = 0;
            // Every match overwrites currMatch, so the last matching segment wins.
            for (k = 0; k < headUrlArray.Length; k++)
            {
                if (headUrlArray[k].Length > 0 && endUrl.Contains(headUrlArray[k]))
                {
                    currMatch = k;

                }
            }
            // The -1 also drops the '/' in front of the matched segment; it is put back only when
            // endUrl does not begin with one.
            string HeadUrl = headUrl.Substring(0, headUrl.IndexOf(headUrlArray[currMatch]) - 1);
            return HeadUrl + (endUrl.StartsWith("/") ? "" : "/") + endUrl;
        }



        /// <summary>
        /// Starts the chain: GetResponseCallback, then GetImageCallback, then SetImageAuth.
        /// </summary>
        private void PhoneApplicationPage_Loaded(object sender, RoutedEventArgs e)
        {
            HttpWebRequest Reqrequest = (HttpWebRequest)WebRequest.Create(FREE_EXPR_URL);
            Reqrequest.Method = "GET";
            Reqrequest.CookieContainer = new CookieContainer();
            if (cookie != null)
            {
                Reqrequest.CookieContainer.Add(new Uri(FREE_EXPR_URL), cookie);
            }
            Reqrequest.BeginGetResponse(new AsyncCallback(GetResponseCallback), Reqrequest);
            
            
        }

        private void btncancle_Click(object sender, RoutedEventArgs e)
        {
            // Hands the current session back to the App before leaving.
            mapp.mcookie = cookie;
            NavigationService.GoBack();
        }

        private void imageAuth_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Tapping the image fetches a new captcha in the same session.
            GetAuthImage(@"http://203.0.113.10:9010/wlan/img_code.jpg");
        }
    }
}
