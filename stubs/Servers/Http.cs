// Stand-in for the servers the app talks to: HTTP request/response types, form and JSON helpers,
// and the operator's console (SMS outbox, captchas, feedback).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;

namespace WlanServers
{
    public class HttpRequest
    {
        public string Method, Url, Host, Path, Query = "";
        public bool Https;
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public byte[] Body = new byte[0];

        public string Header(string name)
        {
            string v;
            return Headers.TryGetValue(name, out v) ? v : null;
        }

        public string BodyText { get { return Encoding.UTF8.GetString(Body); } }

        /// <summary>Query parameters and (for form posts) body fields; body wins.</summary>
        public Dictionary<string, string> Form()
        {
            var d = Http.ParseForm(Query);
            string ct = Header("Content-Type");
            if (Body.Length > 0 && (ct == null || ct.IndexOf("form-urlencoded", StringComparison.OrdinalIgnoreCase) >= 0))
                foreach (var kv in Http.ParseForm(BodyText)) d[kv.Key] = kv.Value;
            return d;
        }

        public string Cookie(string name)
        {
            string c = Header("Cookie");
            if (c == null) return null;
            foreach (string part in c.Split(';'))
            {
                int i = part.IndexOf('=');
                if (i > 0 && part.Substring(0, i).Trim() == name) return part.Substring(i + 1).Trim();
            }
            return null;
        }
    }

    public class HttpResponse
    {
        public int Status = 200;
        public string ContentType = "text/html; charset=utf-8";
        public List<KeyValuePair<string, string>> Headers = new List<KeyValuePair<string, string>>();
        public byte[] Body = new byte[0];

        public HttpResponse(int status, string contentType, string text)
        {
            Status = status;
            ContentType = contentType;
            Body = Encoding.UTF8.GetBytes(text ?? "");
        }

        public HttpResponse Add(string name, string value)
        {
            Headers.Add(new KeyValuePair<string, string>(name, value));
            return this;
        }

        public static HttpResponse Html(string html) { return new HttpResponse(200, "text/html; charset=utf-8", html); }
        public static HttpResponse Text(string text) { return new HttpResponse(200, "text/plain; charset=utf-8", text); }
        public static HttpResponse Json(string json) { return new HttpResponse(200, "application/json; charset=utf-8", json); }
        public static HttpResponse NotFound() { return new HttpResponse(404, "text/plain; charset=utf-8", "Not Found"); }
    }

    public static class Http
    {
        public static Dictionary<string, string> ParseForm(string s)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string part in (s ?? "").Split('&'))
            {
                if (part.Length == 0) continue;
                int i = part.IndexOf('=');
                string k = WebUtility.UrlDecode(i < 0 ? part : part.Substring(0, i));
                d[k] = i < 0 ? "" : WebUtility.UrlDecode(part.Substring(i + 1));
            }
            return d;
        }

        public static string Get(this Dictionary<string, string> d, string key)
        {
            string v;
            return d.TryGetValue(key, out v) ? v : null;
        }

        public static string Json(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in s ?? "")
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < ' ') sb.AppendFormat("\\u{0:x4}", (int)c);
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }

        public static string Num(double d) { return d.ToString("R", CultureInfo.InvariantCulture); }

        public static bool IsDigits(string s, int length)
        {
            if (s == null || s.Length != length) return false;
            foreach (char c in s) if (c < '0' || c > '9') return false;
            return true;
        }

        static readonly Random rnd = new Random();

        public static string Digits(int n) { return Pick("0123456789", n); }

        public static string Pick(string chars, int n)
        {
            var sb = new StringBuilder();
            lock (rnd) for (int i = 0; i < n; i++) sb.Append(chars[rnd.Next(chars.Length)]);
            return sb.ToString();
        }

        /// <summary>Reads the non-empty, non-comment lines of a seed file ('#' starts a comment).</summary>
        public static List<string> SeedLines(string dir, string file)
        {
            var list = new List<string>();
            string path = dir == null ? null : System.IO.Path.Combine(dir, file);
            if (path == null || !File.Exists(path)) return list;
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                if (line.Trim().Length > 0 && !line.TrimStart().StartsWith("#")) list.Add(line.Trim());
            return list;
        }
    }

    /// <summary>What an operator would see: every SMS a phone would receive, each captcha code and each feedback comment.</summary>
    public class Operator
    {
        public bool Echo = true;
        public readonly List<string> Outbox = new List<string>();
        readonly Dictionary<string, string> lastCode = new Dictionary<string, string>();

        public void Log(string line)
        {
            if (Echo) Console.WriteLine(line);
        }

        /// <summary>Sends an SMS to a phone; code is the secret it carries (code or password).</summary>
        public void Sms(string phone, string text, string code)
        {
            string line = "SMS to " + phone + ": " + text;
            lock (this)
            {
                Outbox.Add(line);
                if (code != null) lastCode[phone] = code;
            }
            Log(line);
        }

        public string LastCode(string phone) { lock (this) return Http.Get(lastCode, phone); }
    }
}
