// Stand-in for the Windows Phone 7 device: runs the app on the phone stand-in and lets a person (or a script on
// stdin) use it: the screen is printed as text, message boxes and launchers are printed and answered.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows;
using PhoneStandIn;

namespace PhoneHost
{
    /// <summary>
    /// ConsoleScreen prints message boxes and launcher text to the console. A message box call
    /// blocks its own thread on the gate lock until a line is handed over by Pump or Answer, and
    /// the ask lock keeps other boxes waiting until the current one is answered. Main reads the
    /// options, starts the app through Phone.Start, and then loops. On each pass it prompts for any
    /// waiting box, reads one line, gives that line to a waiting box if there is one, and otherwise
    /// runs it as a command through Execute and prints the screen again. Once input ends, Eof is
    /// set and every later box gets an empty answer: OK for a message box, the first button for a
    /// guide box.
    /// </summary>
    internal sealed class ConsoleScreen : IPhoneScreen, IPumpingScreen
    {
        private readonly object gate = new object(), ask = new object();
        private string prompt, answer;
        private bool answered;
        internal bool Eof;

        public MessageBoxResult ShowMessageBox(string text, string caption, MessageBoxButton button)
        {
            var a = Ask("[Message box] " + caption + "\n  " + text.Replace("\n", "\n  ") + "\n  (" + (button == MessageBoxButton.OK ? "OK" : "OK / Cancel") + ")",
                button == MessageBoxButton.OK ? "answer (ok)> " : "answer (ok/cancel)> ");
            return button == MessageBoxButton.OKCancel && a.Trim().ToLowerInvariant().StartsWith("c") ? MessageBoxResult.Cancel : MessageBoxResult.OK;
        }

        public int? ShowGuideMessageBox(string title, string text, string[] buttons)
        {
            var a = Ask("[Guide message box] " + title + "\n  " + text.Replace("\n", "\n  ") + "\n  " + string.Join("  ", buttons.Select((b, i) => i + ") " + b)),
                "answer (button number, or back)> ").Trim();
            int n;
            if (a == "") return 0;
            return int.TryParse(a, out n) && n >= 0 && n < buttons.Length ? n : (int?)null;
        }

        public void ShowLauncher(string what) { Console.WriteLine("[Launcher] " + what); }

        private string Ask(string box, string question)
        {
            lock (ask)
            {
                Console.WriteLine(box);
                lock (gate)
                {
                    prompt = question;
                    answered = false;
                    while (!answered) Monitor.Wait(gate);
                    prompt = null;
                    return answer ?? "";
                }
            }
        }

        /// <summary>Gives a line to a waiting message box; false when none waits.</summary>
        internal bool Answer(string line)
        {
            lock (gate)
            {
                if (prompt == null || answered) return false;
                answer = line;
                answered = true;
                Monitor.PulseAll(gate);
                return true;
            }
        }

        public void Pump()
        {
            string p;
            lock (gate) { if (prompt == null || answered) return; p = prompt; }
            Console.Write(p);
            var line = Eof ? null : Console.ReadLine();
            if (line == null) { Eof = true; Console.WriteLine(); }
            else if (Console.IsInputRedirected) Console.WriteLine(line);
            Answer(line ?? "");
        }
    }

    internal static class Program
    {
        private const string Help =
@"Commands:
  show                      print the screen
  tap NAME [X Y]            tap an element (button, check box, image, ...)
  type NAME TEXT...         type into a text or password box
  pick NAME ITEM            pick an item (its text, or its index) in a list
  press TEXT                press an application bar button or menu item
  back                      press the Back key
  follow NAME [N]           follow link N (from 0) in a web browser
  wifi off | wifi on [NAME] switch Wi-Fi; NAME is the network it is connected to
  cellular on|off           switch cellular data
  gps LAT LON               set the GPS fix
  wait SECONDS              let the app run
  switch                    switch away from the app and back
  quit                      close the app
When a message box waits, the next line answers it (ok/cancel, or a button number; empty = ok/first).";

        private static int Main(string[] args)
        {
            string appPath = null, data = "phone-data";
            for (int i = 0; i < args.Length; i++)
            {
                string next = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--app": appPath = next; i++; break;
                    case "--data": data = next; i++; break;
                    case "--proxy": WebRequest.DefaultWebProxy = new WebProxy(next); i++; break;
                    case "--wifi": if (next == "off") PhoneDevice.SetWifi(false, null); else PhoneDevice.SetWifi(true, next); i++; break;
                    case "--cellular": PhoneDevice.Cellular = true; break;
                    default: Console.Error.WriteLine("Unknown option " + args[i]); return 2;
                }
            }
            if (appPath == null)
            {
                Console.Error.WriteLine("usage: PhoneHost --app <path to WlanDialer.dll> [--data DIR] [--proxy URL] [--wifi NAME|off] [--cellular]");
                return 2;
            }
            var screen = new ConsoleScreen();
            var phone = Phone.Start(Assembly.LoadFrom(Path.GetFullPath(appPath)), data, screen);
            Console.WriteLine(phone.Show());
            while (!phone.IsClosed)
            {
                screen.Pump();
                Console.Write("> ");
                var line = screen.Eof ? null : Console.ReadLine();
                if (line == null) { Console.WriteLine(); break; }
                if (Console.IsInputRedirected) Console.WriteLine(line);
                if (screen.Answer(line)) continue;
                line = line.Trim();
                if (line == "") continue;
                try
                {
                    if (!Execute(phone, line)) break;
                }
                catch (Exception ex) { Console.WriteLine("! " + ex.Message); }
                if (!phone.IsClosed) Console.WriteLine(phone.Show());
            }
            Console.WriteLine(phone.IsClosed ? "(the app has closed)" : "(end of input)");
            phone.Dispose();
            return 0;
        }

        private static string Rest(string line, int words)
        {
            var s = line;
            for (int i = 0; i < words; i++)
            {
                s = s.TrimStart();
                int sp = s.IndexOf(' ');
                s = sp < 0 ? "" : s.Substring(sp + 1);
            }
            return s;
        }

        private static bool Execute(Phone phone, string line)
        {
            var w = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string arg = w.Length > 1 ? w[1] : null;
            switch (w[0].ToLowerInvariant())
            {
                case "show": break;
                case "help": Console.WriteLine(Help); break;
                case "tap":
                    if (w.Length >= 4) phone.Tap(arg, double.Parse(w[2]), double.Parse(w[3])); else phone.Tap(arg);
                    break;
                case "type": phone.Type(arg, Rest(line, 2)); break;
                case "pick": phone.Pick(arg, Rest(line, 2)); break;
                case "press": phone.Press(Rest(line, 1)); break;
                case "back": phone.Back(); break;
                case "follow": phone.Follow(arg, w.Length > 2 ? int.Parse(w[2]) : 0); break;
                case "wifi":
                    if (arg == "off") PhoneDevice.SetWifi(false, null);
                    else if (arg == "on") PhoneDevice.SetWifi(true, w.Length > 2 ? Rest(line, 2) : null);
                    else throw new ArgumentException("wifi off | wifi on [NAME]");
                    break;
                case "cellular": PhoneDevice.Cellular = arg == "on"; break;
                case "gps":
                    PhoneDevice.SetGps(double.Parse(w[1], System.Globalization.CultureInfo.InvariantCulture), double.Parse(w[2], System.Globalization.CultureInfo.InvariantCulture));
                    phone.WaitFor(() => false, 200);
                    break;
                case "wait":
                    phone.WaitFor(() => false, (int)(double.Parse(arg, System.Globalization.CultureInfo.InvariantCulture) * 1000));
                    if (!phone.IsClosed) phone.Idle();
                    break;
                case "switch":
                    phone.Deactivate();
                    Console.WriteLine("(switched away from the app)");
                    phone.Activate();
                    break;
                case "quit": phone.Close(); return false;
                default: Console.WriteLine("Unknown command; try help"); break;
            }
            return true;
        }
    }
}
