/*
 * Declares the operations a WiFi dialer offers: login, logout, status and timing.
 */
namespace WlanDialer.Helpers
{
    interface IWifiDialer
    {
        int Login(string ssid,string name, string password);
        void Logout();
        bool isLogin();
        int GetLoginTime();
        int GetTimeLeft();

    }
}
