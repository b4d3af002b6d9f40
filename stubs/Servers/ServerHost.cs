// Stand-in for the servers the app talks to: the HTTP proxy front on 127.0.0.1 that serves every
// host by name, over http and (through CONNECT) over https with certificates from its own root CA.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace WlanServers
{
    public class ServerHost : IDisposable
    {
        public int Port;
        public X509Certificate2 RootCertificate;
        public Operator Operator = new Operator();
        public Gateway Gateway;
        public PasswordService Passwords;
        public UpdateService Updates;
        public FeedbackService Feedback;
        public GiftCardService GiftCards;
        public HotspotMap Map;
        public FreeTrial FreeTrial;

        TcpListener listener;
        X509Certificate2 rootWithKey;
        readonly Dictionary<string, X509Certificate2> leaves = new Dictionary<string, X509Certificate2>(StringComparer.OrdinalIgnoreCase);
        readonly List<TcpClient> clients = new List<TcpClient>();
        volatile bool stopped;

        /// <summary>Starts the proxy on 127.0.0.1 (port 0 = any free port) with seed data from dataDir
        /// (default: the data folder beside the program).</summary>
        public static ServerHost Start(int port = 0, string dataDir = null)
        {
            var h = new ServerHost();
            string dir = dataDir ?? Path.Combine(AppContext.BaseDirectory, "data");
            h.Gateway = new Gateway(h.Operator, dir);
            h.Passwords = new PasswordService(h.Gateway, h.Operator);
            h.Updates = new UpdateService(dir);
            h.Feedback = new FeedbackService(h.Operator);
            h.GiftCards = new GiftCardService(h.Gateway, h.Operator);
            h.Map = new HotspotMap(dir);
            h.FreeTrial = new FreeTrial(h.Gateway, h.Operator);
            h.MakeRoot();
            h.listener = new TcpListener(IPAddress.Loopback, port);
            h.listener.Start();
            h.Port = ((IPEndPoint)h.listener.LocalEndpoint).Port;
            Task.Run(h.AcceptLoop);
            return h;
        }

        public string RootCertificatePem() { return RootCertificate.ExportCertificatePem() + "\n"; }

        public void Dispose()
        {
            stopped = true;
            try { listener.Stop(); } catch (Exception) { }
            lock (clients) { foreach (var c in clients) c.Dispose(); clients.Clear(); }
        }

        /// <summary>Serves one request by host and path.</summary>
        public HttpResponse Handle(HttpRequest req)
        {
            switch (req.Host.ToLowerInvariant())
            {
                case "wlan.gateway.example": lock (Gateway) return Gateway.Handle(req);
                case "wlan.ct10000.com": lock (Passwords) return Passwords.Handle(req);
                case "update.daltevex.example": lock (Updates) return Updates.Handle(req);
                case "update.feedback.example": lock (Feedback) return Feedback.Handle(req);
                case "update.example":
                case "update.giftcard.example": lock (GiftCards) return GiftCards.Handle(req);
                case "update.wlan-hotspots.example": lock (Map) return Map.Handle(req);
                case "203.0.113.10": lock (FreeTrial) return FreeTrial.Handle(req);
                default: lock (Gateway) return Gateway.Probe(req);
            }
        }

        async Task AcceptLoop()
        {
            while (!stopped)
            {
                TcpClient c;
                try { c = await listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                lock (clients) clients.Add(c);
                _ = Task.Run(() => Serve(c));
            }
        }

        void Serve(TcpClient c)
        {
            try
            {
                Stream s = c.GetStream();
                string tunnel = null;
                while (!stopped)
                {
                    HttpRequest req = ReadRequest(s);
                    if (req == null) break;
                    if (req.Method == "CONNECT")
                    {
                        tunnel = req.Url.Split(':')[0];
                        Write(s, "HTTP/1.1 200 Connection established\r\n\r\n");
                        Operator.Log("CONNECT " + req.Url + " 200");
                        var ssl = new SslStream(s);
                        ssl.AuthenticateAsServer(Leaf(tunnel), false, false);
                        s = ssl;
                        continue;
                    }
                    Resolve(req, tunnel);
                    HttpResponse resp;
                    try { resp = Handle(req); }
                    catch (Exception e) { resp = new HttpResponse(500, "text/plain", e.Message); }
                    Operator.Log(req.Method + " " + req.Url + " " + resp.Status);
                    bool close = string.Equals(req.Header("Connection") ?? req.Header("Proxy-Connection"), "close", StringComparison.OrdinalIgnoreCase);
                    WriteResponse(s, resp, close);
                    if (close) break;
                }
            }
            catch (Exception) { }
            finally
            {
                lock (clients) clients.Remove(c);
                c.Dispose();
            }
        }

        /// <summary>Fills Host, Path, Query, Url from an absolute-form target or the Host header.</summary>
        static void Resolve(HttpRequest req, string tunnel)
        {
            string target = req.Url;
            if (tunnel == null && target.StartsWith("http", StringComparison.OrdinalIgnoreCase) && target.Contains("://"))
            {
                var u = new Uri(target);
                req.Host = u.Host;
                target = u.PathAndQuery;
            }
            else
            {
                req.Https = tunnel != null;
                req.Host = tunnel ?? (req.Header("Host") ?? "localhost").Split(':')[0];
                req.Url = (req.Https ? "https://" : "http://") + req.Host + target;
            }
            int q = target.IndexOf('?');
            req.Path = q < 0 ? target : target.Substring(0, q);
            req.Query = q < 0 ? "" : target.Substring(q + 1);
        }

        static string ReadLine(Stream s)
        {
            var b = new List<byte>();
            while (true)
            {
                int x = s.ReadByte();
                if (x < 0) { if (b.Count == 0) return null; break; }
                if (x == '\n') break;
                b.Add((byte)x);
            }
            if (b.Count > 0 && b[b.Count - 1] == '\r') b.RemoveAt(b.Count - 1);
            return Encoding.UTF8.GetString(b.ToArray());
        }

        static HttpRequest ReadRequest(Stream s)
        {
            string line = ReadLine(s);
            while (line == "") line = ReadLine(s);
            if (line == null) return null;
            string[] parts = line.Split(' ');
            if (parts.Length < 3) return null;
            var req = new HttpRequest { Method = parts[0].ToUpperInvariant(), Url = parts[1] };
            while (!string.IsNullOrEmpty(line = ReadLine(s)))
            {
                int i = line.IndexOf(':');
                if (i > 0) req.Headers[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
            }
            if (line == null) return null;
            if (string.Equals(req.Header("Expect"), "100-continue", StringComparison.OrdinalIgnoreCase))
                Write(s, "HTTP/1.1 100 Continue\r\n\r\n");
            int len;
            // Only a Content-Length body is read. A chunked request body is not decoded here,
            // although HTTP/1.1 servers must accept chunked transfer coding.
            if (int.TryParse(req.Header("Content-Length"), out len) && len > 0) req.Body = ReadBytes(s, len);
            return req;
        }

        static byte[] ReadBytes(Stream s, int n)
        {
            var b = new byte[n];
            s.ReadExactly(b, 0, n);
            return b;
        }

        static void Write(Stream s, string text)
        {
            byte[] b = Encoding.ASCII.GetBytes(text);
            s.Write(b, 0, b.Length);
            s.Flush();
        }

        static void WriteResponse(Stream s, HttpResponse r, bool close)
        {
            string reason = r.Status == 200 ? "OK" : r.Status == 404 ? "Not Found" : "Error";
            var sb = new StringBuilder();
            sb.Append("HTTP/1.1 ").Append(r.Status).Append(' ').Append(reason).Append("\r\n");
            sb.Append("Content-Type: ").Append(r.ContentType).Append("\r\n");
            sb.Append("Content-Length: ").Append(r.Body.Length).Append("\r\n");
            sb.Append("Connection: ").Append(close ? "close" : "keep-alive").Append("\r\n");
            foreach (var h in r.Headers) sb.Append(h.Key).Append(": ").Append(h.Value).Append("\r\n");
            sb.Append("\r\n");
            var all = new MemoryStream();
            all.Write(Encoding.UTF8.GetBytes(sb.ToString()));
            all.Write(r.Body);
            all.WriteTo(s);
            s.Flush();
        }

        void MakeRoot()
        {
            using (RSA rsa = RSA.Create(2048))
            {
                var req = new CertificateRequest("CN=WlanDialer Stand-in Root CA, O=Servers Stand-in", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
                req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
                var now = DateTimeOffset.UtcNow;
                using (var made = req.CreateSelfSigned(now.AddDays(-1), now.AddYears(5)))
                    rootWithKey = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
            }
            RootCertificate = X509CertificateLoader.LoadCertificate(rootWithKey.RawData);
        }

        X509Certificate2 Leaf(string host)
        {
            lock (leaves)
            {
                X509Certificate2 cert;
                if (leaves.TryGetValue(host, out cert)) return cert;
                using (RSA rsa = RSA.Create(2048))
                {
                    var req = new CertificateRequest("CN=" + host, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
                    req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
                    req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                    req.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(rootWithKey, true, false));
                    var san = new SubjectAlternativeNameBuilder();
                    IPAddress ip;
                    if (IPAddress.TryParse(host, out ip)) san.AddIpAddress(ip); else san.AddDnsName(host);
                    req.CertificateExtensions.Add(san.Build());
                    var now = DateTimeOffset.UtcNow;
                    byte[] serial = new byte[12];
                    RandomNumberGenerator.Fill(serial);
                    serial[0] &= 0x7f;
                    using (var pub = req.Create(rootWithKey, now.AddDays(-1), now.AddYears(1), serial))
                    using (var withKey = pub.CopyWithPrivateKey(rsa))
                        cert = X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pfx), null);
                }
                leaves[host] = cert;
                return cert;
            }
        }
    }
}
