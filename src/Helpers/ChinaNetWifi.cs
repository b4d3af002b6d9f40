/*
 * Logs the phone in to and out of a ChinaNet hotspot's WISPr gateway and asks for the remaining
 * time, reporting each outcome as an integer status. Login first probes a fixed address. A page
 * with no gateway XML means the phone is already online. A redirect message supplies the login
 * URL, the credentials are posted there, and the reply is mapped to a status code. A successful
 * reply stores the logoff and login URLs in static fields, so Logout and getTime work from any
 * instance. Every network call goes through Request, which adds a 10-second timeout and hands over
 * each reply, or null on timeout, at most once.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;
using WlanDialer.Views;

namespace WlanDialer.Helpers
{
    /// <summary>
    /// 登录ChinaNet热点的Web网关（WISPr 1.0）。每一步的结果通过构造时传入的委托报告给页面，
    /// 网络回调不在UI线程上，页面自己切换到UI线程。
    /// </summary>
    public class ChinaNetWifi
    {
        /// <summary>
        /// Statuses handed to mUpdateState: the small values report progress or connection state,
        /// and the RESULT_CODE values name a failure.
        /// </summary>
        public const int NETWORK_OPEN_FAIL = 1;
        public const int LOGIN_SUCCESS = 2;
        public const int ORDER_CONNECTED_WIFI = 3;
        public const int CONNECTING = 4;
        public const int GET_VERSION = 5;
        public const int NETWORK_OPEN_OK = 6;
        public const int NOT_CONNECTED_CHINANET = 7;
        public const int CONNECTED_CHINANET = 8;
        public const int NEED_UPDATE = 9;
        public const int CAN_NOT_CONNECTED = 10;
        public const int ERROR_NOT_CONNECTED_WIFI = 11;
        public const int ERROR_CONNECTED_WRONG = 12;
        public const int TIME_IS_OVER = 200;
        public const int RESULT_CODE_21000 = 21000;//连接超时
        public const int RESULT_CODE_30100 = 30100;//用户名或密码错误
        public const int RESULT_CODE_30102 = 30102;//RADIUS出错
        public const int RESULT_CODE_30255 = 30255;//网关错误
        public const int RESULT_CODE_31000 = 31000;//服务器无响应
        public const int RESULT_CODE_91002 = 91002;//登录请求超时
        public const int RESULT_CODE_91005 = 91005;//登录应答无法识别

        /// <summary>
        /// 探测地址：未登录时网关把它重定向为WISPr页面，登录后返回普通页面。
        /// </summary>
        private const string PROBE_URL = "http://www.example.com/";
        private const string UA = "WlanDialer";
        private const int TIMEOUT = 10000;

        /// <summary>
        /// 下线地址属于手机当前的会话，页面重建ChinaNetWifi后仍可下线。
        /// </summary>
        private static string logoffUrl;
        private static string loginUrl;

        private MainUIPage.UpdateTitleStateDelegate mUpdateState;
        /// <summary>
        /// Set by Login. getTime reports 0 while it is null, so a new instance needs a Login before
        /// it can ask for the time.
        /// </summary>
        private string mUser;

        public ChinaNetWifi(MainUIPage.UpdateTitleStateDelegate updateState)
        {
            mUpdateState = updateState;
        }

        public void Login(string user, string pwd)
        {
            mUpdateState(CONNECTING);
            if (!MainUIPage.isConnectToChinaNet())
            {
                mUpdateState(NOT_CONNECTED_CHINANET);
                return;
            }
            mUser = user;
            Request(PROBE_URL, null, info =>
            {
                // A null reply is the Request timeout (21000), and a reply without a body counts
                // as no server response (31000).
                if (info == null)
                {
                    mUpdateState(RESULT_CODE_21000);
                    return;
                }
                if (info.mContent == null)
                {
                    mUpdateState(RESULT_CODE_31000);
                    return;
                }
                string xml = GetWisprXml(info.mContent);
                if (xml == null)
                {
                    //没有被网关重定向，说明已经在线
                    mUpdateState(ORDER_CONNECTED_WIFI);
                    return;
                }
                WisprReply reply = new WisprReply(xml);
                // Only a redirect message that carries a login URL goes on; any other gateway
                // reply ends as NETWORK_OPEN_FAIL.
                if (reply.Messagetype != WisprReply.MSG_REDIRECT || reply.Loginurl == null)
                {
                    mUpdateState(NETWORK_OPEN_FAIL);
                    return;
                }
                // Both values are percent-escaped for the form body, e.g. 'a@b' becomes 'a%40b',
                // so an '&' or '=' in a password cannot break the fields.
                string postData = "UserName=" + Uri.EscapeDataString(user) + "&Password=" + Uri.EscapeDataString(pwd);
                Request(reply.Loginurl, postData, r => OnLoginReply(r, reply.Loginurl));
            });
        }

        private void OnLoginReply(HttpResInfo info, string url)
        {
            if (info == null)
            {
                mUpdateState(RESULT_CODE_91002);
                return;
            }
            // No body, no XML, another message type or no response code all end as 91005.
            string xml = info.mContent == null ? null : GetWisprXml(info.mContent);
            WisprReply reply = xml == null ? null : new WisprReply(xml);
            if (reply == null || reply.Messagetype != WisprReply.MSG_AUTHREP || reply.Responsecode == null)
            {
                mUpdateState(RESULT_CODE_91005);
                return;
            }
            if (reply.IsSuccess())
            {
                // The URLs are stored before LOGIN_SUCCESS is reported, so code that reacts to
                // that status can already log off or ask for the time.
                logoffUrl = reply.Logoffurl;
                loginUrl = url;
                mUpdateState(LOGIN_SUCCESS);
                new Update(null, false).behavior(mUser, GetcurrentTimeMillis());
                return;
            }
            // Trim allows whitespace around the code, e.g. ' 100 ' gives 30100; any code not
            // listed gives 91005.
            switch (reply.Responsecode.Trim())
            {
                case "100":
                    mUpdateState(RESULT_CODE_30100);
                    break;
                case "102":
                    mUpdateState(RESULT_CODE_30102);
                    break;
                case "255":
                    mUpdateState(RESULT_CODE_30255);
                    break;
                default:
                    mUpdateState(RESULT_CODE_91005);
                    break;
            }
        }

        public void Logout()
        {
            // Without a recorded logoff URL, nothing is sent and no status is reported.
            string url = logoffUrl;
            if (url == null)
            {
                return;
            }
            Request(url, null, info =>
            {
                // On a timeout or an empty reply, logoffUrl stays set, so Logout can be tried
                // again. A successful logoff reports nothing.
                if (info == null || info.mContent == null)
                {
                    mUpdateState(ERROR_NOT_CONNECTED_WIFI);
                    return;
                }
                logoffUrl = null;
            });
        }

        /// <summary>
        /// 会话检测：探测地址又被重定向或没有应答，说明会话已经结束。
        /// </summary>
        public void CheckNetConnect()
        {
            Request(PROBE_URL, null, info =>
            {
                if (info == null || info.mContent == null || GetWisprXml(info.mContent) != null)
                {
                    mUpdateState(CAN_NOT_CONNECTED);
                }
            });
        }

        /// <summary>
        /// 向网关查询帐号剩余时长（毫秒），0或负数表示不限时。
        /// </summary>
        public void getTime(MainUIPage.SetTimeProgressDelegate setTime)
        {
            if (loginUrl == null || mUser == null)
            {
                setTime(0);
                return;
            }
            // GetLeftPart(Authority) keeps the scheme, host and port of the login URL and drops
            // its path and query. The time query therefore goes to /wispr/time on the same
            // gateway, with UserName added by BuildUrl.
            string url = BuildUrl(new Uri(loginUrl).GetLeftPart(UriPartial.Authority) + "/wispr/time", "UserName", Uri.EscapeDataString(mUser));
            Request(url, null, info =>
            {
                long time;
                // A timeout, an empty body or a non-number all become 0. Larger values are
                // clamped, e.g. 3000000000 becomes 2147483647 instead of wrapping to a negative
                // number.
                if (info == null || info.mContent == null || !long.TryParse(info.mContent.Trim(), out time))
                {
                    time = 0;
                }
                setTime((int)Math.Min(time, int.MaxValue));
            });
        }

        /// <summary>
        /// 发出请求，应答交给done；超时未应答时done收到null，迟到的应答被丢弃。
        /// </summary>
        private void Request(string url, string postData, Action<HttpResInfo> done)
        {
            // Shared by the timer and the response callback: Interlocked.Exchange lets only the
            // first of them see 0 and call done.
            int finished = 0;
            // One-shot: it fires once after TIMEOUT and never repeats, since the period is
            // Infinite.
            Timer timer = new Timer(state =>
            {
                if (Interlocked.Exchange(ref finished, 1) == 0)
                {
                    done(null);
                }
            }, null, TIMEOUT, Timeout.Infinite);
            HttpUtil util = new HttpUtil(info =>
            {
                // Disposing stops a timeout that is still pending; if the timer has already fired,
                // the flag drops this late reply.
                timer.Dispose();
                if (Interlocked.Exchange(ref finished, 1) == 0)
                {
                    done(info);
                }
            });
            if (postData == null)
            {
                util.WebRequestMethod(url, UA, null);
            }
            else
            {
                util.WebRequestStream("POST", url, UA, "application/x-www-form-urlencoded", postData, null, null);
            }
        }

        private static string GetWisprXml(string content)
        {
            // The lazy [\s\S]*? crosses line breaks and stops at the first closing tag, so only
            // the first gateway block is returned, tags included.
            return FixWisprData("(<WISPAccessGatewayParam[\\s\\S]*?</WISPAccessGatewayParam>)", content, 1);
        }

        //获取当前UTC时间的毫秒数
        public static long GetcurrentTimeMillis()
        {
            DateTime dtNow = DateTime.UtcNow;
            // Ticks between now in UTC and the Unix epoch, truncated to whole milliseconds by the
            // long cast.
            TimeSpan toNow = new TimeSpan(dtNow.Ticks - (new DateTime(1970, 1, 1, 0, 0, 0)).Ticks);
            return (long)toNow.TotalMilliseconds;
        }

        /// <summary>
        /// 在url的查询串后加上key=value。
        /// </summary>
        public static string BuildUrl(string url, string key, string value)
        {
            // Examples: 'x' gives 'x?k=v', 'x?a=1' gives 'x?a=1&k=v', and 'x?' gives 'x?k=v'. The
            // value is added as given, so callers escape it.
            string sep = "&";
            if (url.IndexOf('?') < 0)
            {
                sep = "?";
            }
            else if (url.EndsWith("?") || url.EndsWith("&"))
            {
                sep = "";
            }
            return url + sep + key + "=" + value;
        }

        /// <summary>
        /// 返回第一个匹配（不区分大小写）的指定分组，没有匹配时返回null。
        /// </summary>
        public static string FixWisprData(string regexp, string str, int index)
        {
            // The pattern is compiled anew on each call. A group that took no part in the match
            // yields an empty string, not null.
            Regex r = new Regex(regexp, RegexOptions.IgnoreCase);
            Match mc = r.Match(str);
            if (mc.Success)
            {
                return mc.Groups[index].Value;
            }
            return null;
        }
    }
}
