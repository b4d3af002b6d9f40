// Stand-in for the servers the app talks to: the hotspot's WISPr 1.0 gateway (captive probe, login,
// logoff, remaining time) with its accounts, and the password-by-SMS service that answers from them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace WlanServers
{
    public class Account
    {
        /// <summary>Full gateway user name, account@domain.</summary>
        public string Name;
        public string Password;
        /// <summary>Remaining time in milliseconds; -1 for an untimed account.</summary>
        public long RemainingMs;
        /// <summary>normal, vacant, suspended, arrears, package or failed.</summary>
        public string State = "normal";

        public string Number { get { int i = Name.IndexOf('@'); return i < 0 ? Name : Name.Substring(0, i); } }
    }

    public class Gateway
    {
        public const string Base = "http://wlan.gateway.example/wispr/";
        public readonly Dictionary<string, Account> Accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        readonly Operator op;
        Account session;
        DateTime lastTick;

        static readonly string[] Provinces = ("11 bj,12 tj,13 he,14 sx,15 nm,21 ln,22 jl,23 hl,31 sh,32 js,33 zj,34 ah,35 fj,36 jx,"
            + "37 sd,41 ha,42 hb,43 hn,44 gd,45 gx,46 hi,50 cq,51 sc,52 gz,53 yn,54 xz,61 sn,62 gs,63 qh,64 nx,65 xj").Split(',');
        static readonly string[] TelecomPrefixes = { "133", "153", "173", "177", "180", "181", "189", "199" };

        public Gateway(Operator op, string dataDir)
        {
            this.op = op;
            // Line: name@domain password remainingSeconds|untimed [state]
            foreach (string line in Http.SeedLines(dataDir, "accounts.txt"))
            {
                string[] f = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length < 3) continue;
                Add(f[0], f[1], f[2] == "untimed" ? -1 : long.Parse(f[2], CultureInfo.InvariantCulture), f.Length > 3 ? f[3] : "normal");
            }
        }

        /// <summary>The login domain of a China Telecom mobile number by the province scheme, or null.</summary>
        public static string MobileDomain(string number)
        {
            if (!Http.IsDigits(number, 11) || !TelecomPrefixes.Contains(number.Substring(0, 3))) return null;
            foreach (string p in Provinces)
                if (p.StartsWith(number.Substring(3, 2) + " ")) return "cw." + p.Substring(3) + ".wlan.example";
            return null;
        }

        /// <summary>Adds or replaces an account; remainingSeconds -1 makes it untimed.</summary>
        public Account Add(string user, string password, long remainingSeconds, string state = "normal")
        {
            lock (this)
            {
                var a = new Account { Name = user, Password = password, RemainingMs = remainingSeconds < 0 ? -1 : remainingSeconds * 1000, State = state };
                Accounts[user] = a;
                return a;
            }
        }

        public Account Find(string user)
        {
            lock (this) { Tick(); Account a; return user != null && Accounts.TryGetValue(user, out a) ? a : null; }
        }

        /// <summary>The account whose part before '@' is this number (first found), or null.</summary>
        public Account FindByNumber(string number)
        {
            lock (this) { Tick(); return Accounts.Values.FirstOrDefault(a => string.Equals(a.Number, number, StringComparison.OrdinalIgnoreCase)); }
        }

        public void SetRemaining(string user, long seconds)
        {
            lock (this) { Tick(); Find(user).RemainingMs = seconds < 0 ? -1 : seconds * 1000; Tick(); }
        }

        public void AddTime(string user, long seconds)
        {
            lock (this) { Tick(); var a = Find(user); if (a.RemainingMs >= 0) a.RemainingMs += seconds * 1000; }
        }

        /// <summary>User name of the running session, or null.</summary>
        public string SessionUser
        {
            get { lock (this) { Tick(); return session == null ? null : session.Name; } }
        }

        public bool LoggedIn { get { return SessionUser != null; } }

        public void EndSession()
        {
            lock (this) { Tick(); session = null; }
        }

        /// <summary>Deducts wall-clock time from a timed session and ends it at 0.</summary>
        void Tick()
        {
            DateTime now = DateTime.UtcNow;
            if (session != null && session.RemainingMs >= 0)
            {
                session.RemainingMs = Math.Max(0, session.RemainingMs - (long)(now - lastTick).TotalMilliseconds);
                if (session.RemainingMs == 0) { op.Log("gateway: time used up, session of " + session.Name + " ended"); session = null; }
            }
            lastTick = now;
        }

        public HttpResponse Probe(HttpRequest req)
        {
            if (LoggedIn) return HttpResponse.Html("<html><head><title>" + req.Host + "</title></head><body><p>" + req.Host + "</p></body></html>");
            return Reply("Redirect", "<AccessProcedure>1.0</AccessProcedure><AccessLocation>CTWLAN,BJ,0001</AccessLocation>"
                + "<LocationName>ChinaNet</LocationName><LoginURL>" + Base + "login</LoginURL><AbortLoginURL>" + Base
                + "abort</AbortLoginURL><MessageType>100</MessageType><ResponseCode>0</ResponseCode>",
                "<html><head><title>ChinaNet</title></head><body>请登录</body></html>");
        }

        static HttpResponse Reply(string element, string inner, string page = null)
        {
            string xml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><WISPAccessGatewayParam xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\""
                + " xsi:noNamespaceSchemaLocation=\"http://www.acmewisp.com/WISPAccessGatewayParam.xsd\"><" + element + ">" + inner + "</" + element + "></WISPAccessGatewayParam>";
            return HttpResponse.Html((page ?? "<html><body></body></html>").Replace("<body>", "<body>\r\n<!--" + xml + "-->\r\n"));
        }

        public HttpResponse Handle(HttpRequest req)
        {
            var f = req.Form();
            switch (req.Path.ToLowerInvariant())
            {
                case "/wispr/login":
                    string user = f.Get("UserName"), pwd = f.Get("Password");
                    if (string.IsNullOrEmpty(user) || pwd == null) return AuthReply(255, null, "Malformed request");
                    Account a = Find(user);
                    if (a == null || a.Password != pwd) return AuthReply(100, null, "Wrong user name or password");
                    if (a.State != "normal" && a.State != "package") return AuthReply(100, null, "Account " + a.State);
                    if (a.RemainingMs == 0) return AuthReply(100, null, "No time left");
                    lock (this) { Tick(); session = a; lastTick = DateTime.UtcNow; }
                    op.Log("gateway: " + a.Name + " logged in");
                    return AuthReply(50, Base + "logoff", "Login succeeded");
                case "/wispr/logoff":
                case "/wispr/abort":
                    string was = SessionUser;
                    EndSession();
                    if (was != null) op.Log("gateway: " + was + " logged off");
                    return Reply("LogoffReply", "<MessageType>130</MessageType><ResponseCode>" + (was == null ? 255 : 150) + "</ResponseCode>");
                case "/wispr/time":
                    Account t = Find(f.Get("UserName"));
                    return t == null ? HttpResponse.NotFound() : HttpResponse.Text(t.RemainingMs.ToString(CultureInfo.InvariantCulture));
            }
            return HttpResponse.NotFound();
        }

        static HttpResponse AuthReply(int code, string logoff, string message)
        {
            return Reply("AuthenticationReply", "<MessageType>120</MessageType><ResponseCode>" + code + "</ResponseCode>"
                + (logoff == null ? "" : "<LogoffURL>" + logoff + "</LogoffURL>") + "<ReplyMessage>" + message + "</ReplyMessage>");
        }
    }

    /// <summary>https://wlan.ct10000.com/wclient/PasswordReq: a meta refresh, then &lt;code&gt;K&lt;/code&gt;.</summary>
    public class PasswordService
    {
        static readonly string[] States = { "normal", "vacant", "suspended", "arrears", "package", "failed" };
        readonly Gateway gateway;
        readonly Operator op;

        public PasswordService(Gateway gateway, Operator op) { this.gateway = gateway; this.op = op; }

        public HttpResponse Handle(HttpRequest req)
        {
            if (!req.Path.Equals("/wclient/PasswordReq", StringComparison.OrdinalIgnoreCase)) return HttpResponse.NotFound();
            var f = req.Form();
            string number = (f.Get("MobileNumber") ?? "").Trim();
            if (f.Get("step") != "2")
                return HttpResponse.Html("<html><head><meta http-equiv=\"refresh\" content=\"0;url=https://wlan.ct10000.com/wclient/PasswordReq?step=2&MobileNumber="
                    + Uri.EscapeDataString(number) + "\"></head><body>请稍候...</body></html>");
            Account a = Gateway.MobileDomain(number) == null ? null : gateway.FindByNumber(number);
            int code = a == null ? 1 : Math.Max(0, Array.IndexOf(States, a.State));
            if (code == 0) op.Sms(number, "您的天翼宽带WiFi登录密码为" + a.Password + "，请妥善保管。", a.Password);
            return HttpResponse.Html("<html><body><code>" + code + "</code></body></html>");
        }
    }
}
