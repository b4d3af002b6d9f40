// Stand-in for the servers the app talks to: update server, feedback, gift card service, hotspot map
// and the free-trial registration site.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace WlanServers
{
    /// <summary>update.daltevex.example: /Update/updater and /Update/behavior.</summary>
    public class UpdateService
    {
        public string Latest = "1.5";
        public string WebUrl = "http://update.daltevex.example/download";
        public string Notes = "";
        public readonly List<Dictionary<string, string>> Behaviors = new List<Dictionary<string, string>>();

        public UpdateService(string dataDir)
        {
            // Lines: version=..., weburl=..., notes=... (\n in notes is a line break)
            foreach (string line in Http.SeedLines(dataDir, "update.txt"))
            {
                int i = line.IndexOf('=');
                if (i < 0) continue;
                string k = line.Substring(0, i).Trim(), v = line.Substring(i + 1).Trim();
                if (k == "version") Latest = v;
                else if (k == "weburl") WebUrl = v;
                else if (k == "notes") Notes = v.Replace("\\n", "\n");
            }
        }

        /// <summary>Numeric dotted comparison: negative when a &lt; b.</summary>
        public static int Compare(string a, string b)
        {
            string[] x = (a ?? "0").Split('.'), y = (b ?? "0").Split('.');
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                int c = Lead(i < x.Length ? x[i] : "0").CompareTo(Lead(i < y.Length ? y[i] : "0"));
                if (c != 0) return c;
            }
            return 0;
        }

        static long Lead(string s)
        {
            string d = new string(s.TakeWhile(char.IsDigit).ToArray());
            return d.Length == 0 ? 0 : long.Parse(d, CultureInfo.InvariantCulture);
        }

        public HttpResponse Handle(HttpRequest req)
        {
            switch (req.Path)
            {
                case "/Update/updater":
                    if (Compare(Latest, req.Header("VERSION")) > 0)
                        return HttpResponse.Text(Notes).Add("VERSION", Latest).Add("WEBURL", WebUrl);
                    return HttpResponse.Text("ok");
                case "/Update/behavior":
                    var f = req.Form();
                    f["CLIENTID"] = req.Header("CLIENTID");
                    Behaviors.Add(f);
                    return HttpResponse.Text("ok");
            }
            return HttpResponse.NotFound();
        }
    }

    /// <summary>update.feedback.example: /Update/comment stores the posted text and shows it on the console.</summary>
    public class FeedbackService
    {
        public readonly List<string> Comments = new List<string>();
        readonly Operator op;

        public FeedbackService(Operator op) { this.op = op; }

        public HttpResponse Handle(HttpRequest req)
        {
            if (req.Path != "/Update/comment") return HttpResponse.NotFound();
            Comments.Add(req.BodyText);
            op.Log("Feedback: " + req.BodyText);
            return HttpResponse.Text("ok");
        }
    }

    /// <summary>/wlanapi/giftcard: act=check, getCode, getCard (these two over https only); the cards become gateway accounts.</summary>
    public class GiftCardService
    {
        public readonly HashSet<string> GiftedClients = new HashSet<string>();
        public readonly HashSet<string> GiftedPhones = new HashSet<string>();
        /// <summary>Per phone: the code last sent, how many were sent, how many wrong tries.</summary>
        public readonly Dictionary<string, string> Codes = new Dictionary<string, string>();
        public readonly Dictionary<string, int> CodesSent = new Dictionary<string, int>();
        public readonly Dictionary<string, int> WrongTries = new Dictionary<string, int>();
        readonly Gateway gateway;
        readonly Operator op;

        public GiftCardService(Gateway gateway, Operator op) { this.gateway = gateway; this.op = op; }

        static HttpResponse Result(int r) { return HttpResponse.Json("{\"result\":" + r + "}"); }

        public HttpResponse Handle(HttpRequest req)
        {
            if (req.Path != "/wlanapi/giftcard") return HttpResponse.NotFound();
            var f = req.Form();
            string client = req.Header("CLIENTID") ?? "", phone = f.Get("phone");
            bool valid = Http.IsDigits(phone, 11) && phone[0] == '1';
            bool gifted = GiftedClients.Contains(client) || (phone != null && GiftedPhones.Contains(phone));
            if (!req.Https && f.Get("act") != "check") return new HttpResponse(403, "text/plain; charset=utf-8", "https only");
            switch (f.Get("act"))
            {
                case "check":
                    return Result(GiftedClients.Contains(client) ? 1 : 0);
                case "getCode":
                    if (!valid) return Result(12);
                    if (gifted) return Result(1);
                    int sent = CodesSent.GetValueOrDefault(phone);
                    if (sent >= 3) return Result(13);
                    CodesSent[phone] = sent + 1;
                    Codes[phone] = Http.Digits(6);
                    op.Sms(phone, "您的赠送时长验证码为" + Codes[phone] + "。", Codes[phone]);
                    return Result(0);
                case "getCard":
                    if (!valid) return Result(12);
                    if (!Codes.ContainsKey(phone)) return Result(17);
                    if (gifted) return Result(1);
                    if (WrongTries.GetValueOrDefault(phone) >= 3) return Result(3);
                    if (f.Get("code") != Codes[phone])
                    {
                        WrongTries[phone] = WrongTries.GetValueOrDefault(phone) + 1;
                        return Result(-2);
                    }
                    Codes.Remove(phone);
                    GiftedClients.Add(client);
                    GiftedPhones.Add(phone);
                    Account own = gateway.FindByNumber(phone);
                    if (own != null)
                    {
                        gateway.AddTime(own.Name, 3 * 3600);
                        op.Sms(phone, "已为您的帐号" + phone + "充值3小时上网时长。", null);
                        return HttpResponse.Json("{\"result\":0,\"account\":" + Http.Json(phone) + ",\"password\":null}");
                    }
                    string card;
                    do card = "BJ" + Http.Digits(10); while (gateway.Find(card + "@bj.wlan.example") != null);
                    string pwd = Http.Digits(6);
                    gateway.Add(card + "@bj.wlan.example", pwd, 3 * 3600);
                    op.Sms(phone, "您获赠的时长卡帐号为" + card + "，密码为" + pwd + "，上网时长3小时。", pwd);
                    return HttpResponse.Json("{\"result\":0,\"account\":" + Http.Json(card) + ",\"password\":" + Http.Json(pwd) + "}");
            }
            return Result(-1);
        }
    }

    public class Hotspot
    {
        public string Sid, Name, Address, Province, City, District, Landmark, Type, Coverage;
        public double Longitude, Latitude;
        /// <summary>Opening hours Monday..Sunday, packed as open hour, open minute, close hour, close minute.</summary>
        public int[] Open = new int[7];
    }

    /// <summary>update.wlan-hotspots.example: /wlanapi/map by view box or by sid.</summary>
    public class HotspotMap
    {
        public readonly List<Hotspot> Hotspots = new List<Hotspot>();
        static readonly string[] Days = { "mon", "tue", "wed", "thu", "fri", "sat", "sun" };

        public HotspotMap(string dataDir)
        {
            // Line: sid|longitude|latitude|province|city|district|name|address|landmark|type|coverage|weekday hours|weekend hours
            // hours as HHMM-HHMM, e.g. 0800-2200
            foreach (string line in Http.SeedLines(dataDir, "hotspots.txt"))
            {
                string[] f = line.Split('|');
                if (f.Length < 13) continue;
                var h = new Hotspot
                {
                    Sid = f[0], Longitude = double.Parse(f[1], CultureInfo.InvariantCulture), Latitude = double.Parse(f[2], CultureInfo.InvariantCulture),
                    Province = f[3], City = f[4], District = f[5], Name = f[6], Address = f[7], Landmark = f[8], Type = f[9], Coverage = f[10]
                };
                for (int d = 0; d < 7; d++) h.Open[d] = Pack(d < 5 ? f[11] : f[12]);
                Hotspots.Add(h);
            }
        }

        static int Pack(string hours)
        {
            int v = 0;
            foreach (string p in new[] { hours.Substring(0, 2), hours.Substring(2, 2), hours.Substring(5, 2), hours.Substring(7, 2) })
                v = (v << 8) | int.Parse(p, CultureInfo.InvariantCulture);
            return v;
        }

        static double Num(Dictionary<string, string> f, string key)
        {
            double d;
            return double.TryParse(f.Get(key), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : double.NaN;
        }

        public HttpResponse Handle(HttpRequest req)
        {
            if (req.Path != "/wlanapi/map") return HttpResponse.NotFound();
            var f = req.Form();
            string sid = f.Get("sid");
            if (sid != null)
            {
                Hotspot h = Hotspots.FirstOrDefault(x => x.Sid == sid);
                if (h == null) return HttpResponse.NotFound();
                var sb = new StringBuilder("{");
                sb.Append("\"type\":").Append(Http.Json(h.Type)).Append(",\"province\":").Append(Http.Json(h.Province)).Append(",\"city\":").Append(Http.Json(h.City));
                sb.Append(",\"district\":").Append(Http.Json(h.District));
                sb.Append(",\"address\":").Append(Http.Json(h.Address)).Append(",\"landmark\":").Append(Http.Json(h.Landmark));
                sb.Append(",\"coverage\":").Append(Http.Json(h.Coverage)).Append(",\"longitude\":").Append(Http.Num(h.Longitude));
                sb.Append(",\"latitude\":").Append(Http.Num(h.Latitude));
                for (int d = 0; d < 7; d++) sb.Append(",\"open_").Append(Days[d]).Append("\":").Append(h.Open[d]);
                sb.Append(",\"sid\":").Append(Http.Json(h.Sid)).Append(",\"name\":").Append(Http.Json(h.Name)).Append('}');
                return HttpResponse.Json(sb.ToString());
            }
            double lon1 = Num(f, "nw_longitude"), lat1 = Num(f, "nw_latitude"), lon2 = Num(f, "se_longitude"), lat2 = Num(f, "se_latitude");
            var inside = Hotspots.Where(h => h.Longitude >= Math.Min(lon1, lon2) && h.Longitude <= Math.Max(lon1, lon2)
                && h.Latitude >= Math.Min(lat1, lat2) && h.Latitude <= Math.Max(lat1, lat2)).ToList();
            if (inside.Count == 0) return HttpResponse.Json("");
            return HttpResponse.Json("[" + string.Join(",", inside.Select(h => "{\"name\":" + Http.Json(h.Name) + ",\"sid\":" + Http.Json(h.Sid)
                + ",\"address\":" + Http.Json(h.Address) + ",\"longitude\":" + Http.Num(h.Longitude) + ",\"latitude\":" + Http.Num(h.Latitude) + "}")) + "]");
        }
    }

    /// <summary>The free-trial site on 203.0.113.10: form, captcha image, registration.</summary>
    public class FreeTrial
    {
        /// <summary>Session id → current captcha code (null until an image was fetched).</summary>
        public readonly Dictionary<string, string> Sessions = new Dictionary<string, string>();
        /// <summary>Registered number → gateway user name.</summary>
        public readonly Dictionary<string, string> Registered = new Dictionary<string, string>();
        public string LastSession;
        readonly Gateway gateway;
        readonly Operator op;

        public FreeTrial(Gateway gateway, Operator op) { this.gateway = gateway; this.op = op; }

        /// <summary>The captcha code of the most recent session.</summary>
        public string Captcha { get { lock (this) return LastSession == null ? null : Sessions.Get(LastSession); } }

        string Session(HttpRequest req, HttpResponse resp)
        {
            string id = req.Cookie("JSESSIONID");
            if (id == null || !Sessions.ContainsKey(id))
            {
                id = Guid.NewGuid().ToString("N").ToUpperInvariant();
                Sessions[id] = null;
                resp.Add("Set-Cookie", "JSESSIONID=" + id + "; Path=/");
            }
            LastSession = id;
            return id;
        }

        public HttpResponse Handle(HttpRequest req)
        {
            switch (req.Path.Split(';')[0])
            {
                case "/wlan/regUser.jsp":
                {
                    var resp = HttpResponse.Html("");
                    // As a servlet container does, the session id goes into the form's action only
                    // while the phone has not sent the session cookie back.
                    bool known = Sessions.ContainsKey(req.Cookie("JSESSIONID") ?? "");
                    string id = Session(req, resp);
                    long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    resp.Body = Encoding.UTF8.GetBytes("<html><head><title>免费体验</title></head><body>\r\n"
                        + "<form name=\"regForm\" method=\"post\" action=\"doReg.jsp" + (known ? "" : ";jsessionid=" + id) + "\">\r\n"
                        + "<input type=\"hidden\" name=\"flag\" value=\"1\">\r\n<input type=\"hidden\" name=\"nowtime\" value=\"" + now + "\">\r\n"
                        + "手机号码：<input type=\"text\" name=\"userAccount\">\r\n验证码：<input type=\"text\" name=\"validateCode\"><img src=\"/wlan/img_code.jpg\">\r\n"
                        + "<input type=\"submit\" value=\"申请\">\r\n</form></body></html>");
                    return resp;
                }
                case "/wlan/img_code.jpg":
                {
                    var resp = new HttpResponse(200, "image/jpeg", "");
                    string id = Session(req, resp);
                    string code = Http.Pick("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 4);
                    Sessions[id] = code;
                    op.Log("captcha for session " + id + ": " + code);
                    resp.Body = Image();
                    return resp;
                }
                case "/wlan/doReg.jsp":
                {
                    var f = req.Form();
                    string id = req.Cookie("JSESSIONID"), number = (f.Get("userAccount") ?? "").Trim(), given = f.Get("validateCode");
                    string expected = id == null ? null : Sessions.Get(id);
                    if (id != null && Sessions.ContainsKey(id)) Sessions[id] = null;
                    if (expected == null || !string.Equals(expected, (given ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                        return Message("您的验证码错误，请重新输入！");
                    if (!Http.IsDigits(number, 11)) return Message("手机号码格式错误，请输入11位手机号码！");
                    if (Registered.ContainsKey(number)) return Message("该手机号码已经申请过体验帐号，不能重复申请！");
                    string user = number + "@" + (Gateway.MobileDomain(number) ?? "bj.wlan.example");
                    if (gateway.Find(user) != null) return Message("该手机号码已经申请过体验帐号，不能重复申请！");
                    string pwd = Http.Digits(6);
                    gateway.Add(user, pwd, 3 * 3600);
                    Registered[number] = user;
                    op.Sms(number, "您的天翼宽带WiFi体验帐号为" + user + "，密码为" + pwd + "，上网时长3小时。", pwd);
                    return Message("申请成功！您的体验帐号为" + user + "，密码已通过短信发送到您的手机，请注意查收。");
                }
            }
            return HttpResponse.NotFound();
        }

        static HttpResponse Message(string text)
        {
            return HttpResponse.Html("<html><body><table><tr><td><strong><div style=\"margin-right:15px;\">" + text
                + "</div></strong></td></tr></table></body></html>");
        }

        /// <summary>A small 24-bit BMP of grey noise.</summary>
        static byte[] Image()
        {
            const int w = 48, h = 16, size = 54 + w * h * 3;
            var ms = new MemoryStream();
            var bw = new BinaryWriter(ms);
            bw.Write((byte)'B'); bw.Write((byte)'M'); bw.Write(size); bw.Write(0); bw.Write(54);
            bw.Write(40); bw.Write(w); bw.Write(h); bw.Write((short)1); bw.Write((short)24); bw.Write(0); bw.Write(w * h * 3);
            bw.Write(2835); bw.Write(2835); bw.Write(0); bw.Write(0);
            var rnd = new Random();
            for (int i = 0; i < w * h; i++) { byte g = (byte)rnd.Next(160, 256); bw.Write(g); bw.Write(g); bw.Write(g); }
            bw.Flush();
            return ms.ToArray();
        }
    }
}
