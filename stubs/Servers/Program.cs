// Stand-in for the servers the app talks to: the console program.
// Options: --port N (default 8888), --data DIR (seed folder), --root-cert PATH (writes the root CA as PEM).
using System;
using System.IO;
using System.Threading;

namespace WlanServers
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 8888;
            string data = null, rootCert = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--data": data = args[i + 1]; break;
                    case "--root-cert": rootCert = args[i + 1]; break;
                    default: Console.Error.WriteLine("usage: Servers [--port N] [--data DIR] [--root-cert PATH]"); return 2;
                }
            }
            using (var host = ServerHost.Start(port, data))
            {
                if (rootCert != null) File.WriteAllText(rootCert, host.RootCertificatePem());
                Console.WriteLine("Servers stand-in: HTTP proxy on 127.0.0.1:" + host.Port + (rootCert != null ? ", root certificate in " + rootCert : ""));
                var done = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; done.Set(); };
                done.WaitOne();
            }
            return 0;
        }
    }
}
