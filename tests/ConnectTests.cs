/*
 * Runs the main page's connect button and the ChinaNetWifi client against TestPhone's simulated
 * gateway, update server and Wi-Fi. The tests cover login and time counting, wrong passwords,
 * disconnect, a session ended by the gateway, lost Wi-Fi, a used-up time card and gateway error
 * texts. ChinaNetWifi reports each step as a code through the callback given to its constructor;
 * the tests either pass the page's setTitleState and read txtState, or collect the codes
 * themselves. The last test sets WebRequest.DefaultWebProxy to a ScriptProxy so that it can script
 * the probe and login replies and check which result code each reply shape produces.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using PhoneStandIn;
using WlanDialer.Helpers;
using WlanServers;
using Xunit;

namespace WlanDialer.Tests
{
    public class ConnectTests
    {
        /// <summary>
        /// The full login name for the Beijing test account: the number plus the domain that
        /// ProvinceMapper returns for it.
        /// </summary>
        const string Bj = "18911000001@cw.bj.wlan.example";

        static bool ConnEnabled(TestPhone t)
        {
            return t.Phone.Run(() => t.Phone.Find<Button>("btn_conn").IsEnabled);
        }

        [Fact]
        public void ConnectLogsInCountsTimeStartsRingAndReportsLogin()
        {
            using (var t = new TestPhone())
            {
                t.Main();
                // After LogIn the gateway must hold a session for Bj, the timer must show 1 to 9
                // seconds, and mAlltime must be at most 10 below 10800, leaving room for seconds
                // already counted down.
                t.LogIn("18911000001", "518204");
                Assert.Equal("断开", t.Text("btn_conn"));
                Assert.Equal(Bj, t.Servers.Gateway.SessionUser);
                Assert.True(t.Phone.WaitFor(() => Regex.IsMatch(t.Text("txtConntime"), "^00:00:0[1-9]$")));
                Assert.InRange(t.App.mAlltime, 10790, 10800);
                // The login report's id is a time in seconds, taken here by dividing milliseconds
                // by 1000; it must lie within 10 s of now.
                long now = ChinaNetWifi.GetcurrentTimeMillis() / 1000;
                Assert.True(t.Phone.WaitFor(() =>
                {
                    // Behaviors is read under the lock on Updates, and WaitFor retries until the
                    // report has arrived.
                    lock (t.Servers.Updates) return t.Servers.Updates.Behaviors.Any(b => b.Get("op") == "login"
                        && b.Get("account") == Bj && Math.Abs(long.Parse(b.Get("id")) - now) < 10);
                }));
            }
        }

        [Fact]
        public void WrongPasswordTwiceLeadsToAccountPage()
        {
            using (var t = new TestPhone())
            {
                t.Main();
                // A wrong stored password: the first failure only sets the gateway text in
                // txtState, the second asks to re-enter and moves to the account page, and the
                // gateway never logs in.
                t.SaveAccount("18911000001", "000000");
                t.Phone.Tap("btn_conn");
                Assert.True(t.WaitText("txtState", "用户名和密码错误"));
                Assert.False(t.Saw("请重新输入帐号或密码"));
                t.Phone.Tap("btn_conn");
                Assert.True(t.WaitSaw("请重新输入帐号或密码"));
                Assert.True(t.Phone.WaitFor(() => t.Phone.Page is Views.AccountPage));
                Assert.False(t.Servers.Gateway.LoggedIn);
            }
        }

        [Fact]
        public void ConnectWithoutAccountAsksForOneThenLogsIn()
        {
            using (var t = new TestPhone())
            {
                t.Main();
                // With no saved account, connect opens the account page instead of logging in.
                t.Phone.Tap("btn_conn");
                Assert.True(t.Phone.WaitFor(() => t.Phone.Page is Views.AccountPage));
                // Back without an account leaves the connect button usable.
                t.Phone.Back();
                Assert.True(t.Phone.WaitFor(() => t.Phone.Page is Views.MainUIPage));
                Assert.True(ConnEnabled(t));
                t.Phone.Tap("btn_conn");
                Assert.True(t.Phone.WaitFor(() => t.Phone.Page is Views.AccountPage));
                t.Phone.Type("txtAccount", "18931000002");
                t.Phone.Type("txtPwd", "730615");
                t.Phone.Tap("btnOk");
                // Confirming on the account page continues the pending connect, so the login
                // follows without another tap.
                Assert.True(t.WaitText("txtState", "登录成功"));
                Assert.Equal("断开", t.Text("btn_conn"));
                // An untimed account puts the ring in the untimed mode.
                Assert.True(t.Phone.WaitFor(() => t.App.mAlltime == -3600));
            }
        }

        [Fact]
        public void DisconnectLogsOffAtGateway()
        {
            using (var t = new TestPhone())
            {
                t.Main();
                t.LogIn("18911000001", "518204");
                // A second tap on the button, now labelled 断开, logs off; the page then returns to
                // its welcome text, the 连接 label and a dash in place of the timer.
                t.Phone.Tap("btn_conn");
                Assert.True(t.Phone.WaitFor(() => !t.Servers.Gateway.LoggedIn));
                Assert.True(t.WaitText("txtState", "欢迎使用天翼宽带WiFi！"));
                Assert.Equal("连接", t.Text("btn_conn"));
                Assert.Equal("-", t.Text("txtConntime"));
            }
        }

        [Fact]
        public void SessionEndedByGatewayIsFoundByTheCheck()
        {
            using (var t = new TestPhone())
            {
                t.Main();
                t.LogIn("18911000001", "518204");
                // EndSession ends the session on the gateway side only; the app finds this through
                // its own check, hence the 40 s wait, and mAlltime returns to 0.
                t.Servers.Gateway.EndSession();
                Assert.True(t.WaitSaw("网络已经断开，请检查网络重新连接！", 40000));
                Assert.True(t.WaitText("btn_conn", "连接"));
                Assert.Equal(0, t.App.mAlltime);
            }
        }

        [Fact]
        public void WifiLinkGoneFiveSecondsStopsSession()
        {
            using (var t = new TestPhone())
            {
                t.Main();
                t.LogIn("18911000001", "518204");
                // The stopwatch starts just before the link drops, and the session must end
                // between 3.9 and 8 s later, which is the five-second grace with slack for timing.
                var sw = Stopwatch.StartNew();
                PhoneDevice.SetWifi(false, null);
                Assert.True(t.WaitText("btn_conn", "连接"));
                Assert.InRange(sw.ElapsedMilliseconds, 3900, 8000);
                Assert.True(t.WaitText("txtState", "请先连接ChinaNet再进行登录"));
                // With no network the logoff cannot be sent.
                Assert.True(t.WaitSaw("网络异常，无法断开"));
                // The session is still open on the gateway because the logoff could not be sent.
                Assert.True(t.Servers.Gateway.LoggedIn);
            }
        }

        [Fact]
        public void UsedUpTimeCardEndsSession()
        {
            using (var t = new TestPhone())
            {
                // 22 s left: the ring moves one of its 20 steps a second.
                t.Servers.Gateway.SetRemaining("BJ0000000001@bj.wlan.example", 22);
                t.Main();
                t.LogIn("BJ0000000001", "654321");
                // mAlltime starts at the 22 s the gateway reports, less at most two seconds
                // already counted.
                Assert.InRange(t.App.mAlltime, 20, 22);
                // The 30 s wait covers the 22 s left plus the time the app needs to notice.
                Assert.True(t.WaitSaw("您的时长卡已用完，请重新购买。", 30000));
                Assert.True(t.WaitText("btn_conn", "连接"));
                Assert.True(t.WaitText("txtState", "欢迎使用天翼宽带WiFi！"));
            }
        }

        [Fact]
        public void NotOnChinaNetAsksToJoinItFirst()
        {
            // The phone starts on another network's Wi-Fi; connect stays disabled until ChinaNet
            // is joined, and the state text follows the change without a restart.
            using (var t = new TestPhone(wifi: "CMCC"))
            {
                t.Main();
                Assert.True(t.WaitText("txtState", "请先连接ChinaNet再进行登录"));
                Assert.False(ConnEnabled(t));
                PhoneDevice.SetWifi(true, "ChinaNet");
                Assert.True(t.WaitText("txtState", "欢迎使用天翼宽带WiFi！"));
                Assert.True(ConnEnabled(t));
            }
        }

        [Fact]
        public void GatewayErrorsShowTheirTexts()
        {
            using (var t = new TestPhone())
            {
                t.Main();
                var page = (Views.MainUIPage)t.Phone.Page;
                // A first login with a silent callback creates the gateway session, so the second
                // login, reported through setTitleState, gets the already-connected text.
                new ChinaNetWifi(c => { }).Login(Bj, "518204");
                Assert.True(t.Phone.WaitFor(() => t.Servers.Gateway.LoggedIn));
                new ChinaNetWifi(page.setTitleState).Login(Bj, "518204");
                Assert.True(t.WaitText("txtState", "您已连接中国电信天翼宽带WiFi"));

                // The listener is started and stopped only to obtain a free loopback port; with
                // the default proxy pointing there the connection is refused, which produces the
                // no-response text.
                var closed = new TcpListener(IPAddress.Loopback, 0);
                closed.Start();
                WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)closed.LocalEndpoint).Port);
                closed.Stop();
                new ChinaNetWifi(page.setTitleState).Login(Bj, "518204");
                Assert.True(t.WaitText("txtState", "远程服务器无响应"));
            }
        }

        [Fact]
        public void ProbeAndLoginRepliesAreParsed()
        {
            // The proxy's answer reads probe, reply and slow at each request, so every step below
            // changes what the next login receives.
            string probe = null, reply = null;
            bool slow = false;
            using (var t = new TestPhone())
            using (var proxy = new ScriptProxy(r =>
            {
                if (slow) Thread.Sleep(11000);
                return r.StartsWith("GET http://www.example.com/") ? probe : r.StartsWith("POST http://portal.example/") ? reply : "ok";
            }))
            {
                // Logs in once and waits for exactly two codes, checks that the first is
                // CONNECTING and returns the second; the 15 s wait allows for the 11 s delay while
                // slow is set.
                Func<string, int> outcome = pwd =>
                {
                    var codes = new List<int>();
                    new ChinaNetWifi(c => { lock (codes) codes.Add(c); }).Login(Bj, pwd);
                    Assert.True(t.Phone.WaitFor(() => { lock (codes) return codes.Count == 2; }, 15000));
                    Assert.Equal(ChinaNetWifi.CONNECTING, codes[0]);
                    return codes[1];
                };
                // auth wraps an AuthenticationReply with the given ResponseCode in an HTML
                // comment, and redirect builds a probe page whose {0} slot takes an optional
                // LoginURL.
                Func<string, string> auth = code => "<html><body><!--<WISPAccessGatewayParam><AuthenticationReply><MessageType>120</MessageType>"
                    + "<ResponseCode>" + code + "</ResponseCode><LogoffURL>" + Gateway.Base + "logoff</LogoffURL></AuthenticationReply></WISPAccessGatewayParam>--></body></html>";
                string redirect = "<html><body>请登录<!--<?xml version=\"1.0\" encoding=\"UTF-8\"?><WISPAccessGatewayParam><Redirect>"
                    + "<LocationName>ChinaNet</LocationName><MessageType>100</MessageType>{0}<ResponseCode>0</ResponseCode></Redirect></WISPAccessGatewayParam>--></body></html>";

                // Off ChinaNet, Login stops before any request (nothing more is reported later).
                PhoneDevice.SetWifi(true, "CMCC");
                // off is checked only at the end, after all later logins, to show that the login
                // refused off ChinaNet never reported anything beyond its first two codes.
                var off = new List<int>();
                new ChinaNetWifi(off.Add).Login(Bj, "p");
                PhoneDevice.SetWifi(true, "ChinaNet");

                // A probe that is not answered within 10 seconds is a timeout.
                slow = true;
                Assert.Equal(ChinaNetWifi.RESULT_CODE_21000, outcome("p"));
                slow = false;

                // A redirect without LoginURL ends as NETWORK_OPEN_FAIL before any POST is made.
                probe = string.Format(redirect, "");
                Assert.Equal(ChinaNetWifi.NETWORK_OPEN_FAIL, outcome("p"));
                Assert.DoesNotContain(proxy.Requests, r => r.StartsWith("POST"));

                // With a LoginURL the login is posted there: a reply without AuthenticationReply
                // gives RESULT_CODE_91005, codes 102 and 255 give RESULT_CODE_30102 and
                // RESULT_CODE_30255, and 50 is LOGIN_SUCCESS.
                probe = string.Format(redirect, "<LoginURL>http://portal.example/auth?x=1</LoginURL>");
                reply = "<html><body>busy</body></html>";
                Assert.Equal(ChinaNetWifi.RESULT_CODE_91005, outcome("p"));
                reply = auth("102");
                Assert.Equal(ChinaNetWifi.RESULT_CODE_30102, outcome("p"));
                reply = auth("255");
                Assert.Equal(ChinaNetWifi.RESULT_CODE_30255, outcome("p"));
                reply = auth("50");
                // The password a&b=c shows that the form body is URL-encoded (@, & and = become
                // %40, %26 and %3D) and that the LoginURL query is kept.
                Assert.Equal(ChinaNetWifi.LOGIN_SUCCESS, outcome("a&b=c"));
                Assert.Contains("POST http://portal.example/auth?x=1 UserName=18911000001%40cw.bj.wlan.example&Password=a%26b%3Dc", proxy.Requests);
                Assert.Equal(new[] { ChinaNetWifi.CONNECTING, ChinaNetWifi.NOT_CONNECTED_CHINANET }, off);
            }
        }

        /// <summary>A proxy on loopback answering each request ("METHOD url body") with a scripted page.</summary>
        sealed class ScriptProxy : IDisposable
        {
            /// <summary>
            /// Port 0 lets the system choose a free port, which is read back from LocalEndpoint
            /// after Start.
            /// </summary>
            readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            readonly List<string> requests = new List<string>();

            public ScriptProxy(Func<string, string> answer)
            {
                listener.Start();
                // From here on, requests without a proxy of their own go through this listener, so
                // absolute URLs arrive in the request line.
                WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
                Task.Run(() =>
                {
                    // The loop ends when Stop makes AcceptTcpClient throw; each client is served
                    // on its own task.
                    while (true)
                    {
                        TcpClient c;
                        try { c = listener.AcceptTcpClient(); } catch (Exception) { return; }
                        Task.Run(() => Serve(c, answer));
                    }
                });
            }

            /// <summary>
            /// Returns a copy taken under the lock, so callers can enumerate it while requests keep
            /// arriving.
            /// </summary>
            public List<string> Requests { get { lock (requests) return requests.ToList(); } }

            void Serve(TcpClient c, Func<string, string> answer)
            {
                using (c)
                {
                    var s = c.GetStream();
                    var r = new StreamReader(s, Encoding.ASCII);
                    // Reads the request line, then headers up to the blank line; only
                    // Content-Length and Expect are acted on.
                    string line = r.ReadLine(), h;
                    int len = 0;
                    while (!string.IsNullOrEmpty(h = r.ReadLine()))
                    {
                        if (h.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) len = int.Parse(h.Substring(15));
                        // A client that sends Expect: 100-continue waits for this interim reply
                        // before sending its body, so the reply is written before the body is
                        // read.
                        if (h.StartsWith("Expect:", StringComparison.OrdinalIgnoreCase)) s.Write(Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));
                    }
                    var body = new char[len];
                    r.ReadBlock(body, 0, len);
                    string req = line.Substring(0, line.LastIndexOf(' ')) + " " + new string(body);
                    lock (requests) requests.Add(req);
                    // A null answer becomes an empty page; Content-Length and Connection: close
                    // let the client read it whole before the using block closes the socket.
                    byte[] page = Encoding.UTF8.GetBytes(answer(req.Trim()) ?? "");
                    s.Write(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: "
                        + page.Length + "\r\nConnection: close\r\n\r\n"));
                    s.Write(page);
                }
            }

            public void Dispose() { listener.Stop(); }
        }
    }
}
