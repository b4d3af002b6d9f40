using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Controls;
using PhoneStandIn;
using WlanServers;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WlanDialer.Tests
{
    /// <summary>
    /// The app on the phone stand-in, its requests going through the servers stand-in on loopback.
    /// </summary>
    public sealed class TestPhone : IDisposable
    {
        public readonly ServerHost Servers;
        public readonly TestScreen Screen = new TestScreen();
        public readonly string Data = Path.Combine(Path.GetTempPath(), "wlandialer-" + Guid.NewGuid().ToString("N"));
        public Phone Phone;

        /// <param name="wifi">the Wi-Fi network the phone is connected to; null: Wi-Fi off</param>
        public TestPhone(string wifi = "ChinaNet", bool cellular = false)
        {
            Servers = ServerHost.Start();
            Servers.Operator.Echo = false;
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + Servers.Port);
            PhoneDevice.Reset();
            PhoneDevice.TrustRoot(Servers.RootCertificate);
            PhoneDevice.SetWifi(wifi != null, wifi);
            PhoneDevice.Cellular = cellular;
            Start();
        }

        public void Start()
        {
            Phone = Phone.Start(typeof(App).Assembly, Data, Screen);
        }

        public App App
        {
            get { return (App)System.Windows.Application.Current; }
        }

        /// <summary>From the start page to MainUIPage, as a person taps Start.</summary>
        public void Main()
        {
            Phone.Tap("btnStart");
            Assert.True(Phone.WaitFor(() => Phone.Page is Views.MainUIPage));
        }

        /// <summary>Presses an app-bar button or menu item and waits for the page it opens.</summary>
        public void Open<T>(string appBarText)
        {
            Phone.Press(appBarText);
            Assert.True(Phone.WaitFor(() => Phone.Page is T));
        }

        /// <summary>Saves an account with "记住密码" on the account page and returns to MainUIPage.</summary>
        public void SaveAccount(string account, string pwd)
        {
            Open<Views.AccountPage>("帐号");
            Phone.Type("txtAccount", account);
            Phone.Type("txtPwd", pwd);
            if (Phone.Run(() => Phone.Find<CheckBox>("chkRemeberPwd").IsChecked != true))
            {
                Phone.Tap("chkRemeberPwd");
            }
            Phone.Tap("btnOk");
            Assert.True(Phone.WaitFor(() => Phone.Page is Views.MainUIPage));
        }

        /// <summary>From MainUIPage: saves the account, connects, and waits for the login and its remaining time.</summary>
        public void LogIn(string account, string pwd)
        {
            SaveAccount(account, pwd);
            Phone.Tap("btn_conn");
            Assert.True(WaitText("txtState", "登录成功"));
            Assert.True(Phone.WaitFor(() => App.mAlltime != 0));
        }

        public string Text(string name)
        {
            return Phone.Run(() =>
            {
                object e = Phone.Find<object>(name);
                if (e is TextBlock) return ((TextBlock)e).Text;
                if (e is TextBox) return ((TextBox)e).Text;
                return Convert.ToString(((ContentControl)e).Content);
            });
        }

        public bool WaitText(string name, string text, int timeoutMs = 10000)
        {
            return Phone.WaitFor(() => Text(name) == text, timeoutMs);
        }

        /// <summary>Whether a message box or launcher has shown a text containing the given one.</summary>
        public bool Saw(string text)
        {
            lock (Screen.Shown) return Screen.Shown.Any(s => s != null && s.Contains(text));
        }

        public bool WaitSaw(string text, int timeoutMs = 10000)
        {
            return Phone.WaitFor(() => Saw(text), timeoutMs);
        }

        public void Dispose()
        {
            Phone.Dispose();
            Servers.Dispose();
            try { Directory.Delete(Data, true); } catch (IOException) { }
        }
    }
}
