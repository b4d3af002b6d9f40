/*
 * Keeps the login state that all pages share (account, password, remember flag, remaining seconds,
 * login time and trial cookie) as public fields of the Application object, and builds the root
 * frame. The login time survives deactivation through the phone's transient state.
 */
using System;
using System.Net;
using System.Windows;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace WlanDialer
{
    public partial class App : Application
    {
        /// <summary>
        /// 登录用户名（帐号@域名）、密码及是否记住密码，由帐号页面设置。
        /// </summary>
        public string Username;
        public string Pwd;
        public bool IsRecord;

        /// <summary>
        /// 剩余时长（秒），-3600 表示不限时模式。
        /// </summary>
        public int mAlltime;

        /// <summary>
        /// 登录时刻（毫秒），0 表示未登录。
        /// </summary>
        public long StartLoginTime;

        /// <summary>
        /// 免费体验页面的会话 Cookie。
        /// </summary>
        public Cookie mcookie;

        public PhoneApplicationFrame RootFrame { get; private set; }

        public App()
        {
            InitializeComponent();

            RootFrame = new PhoneApplicationFrame();
            RootVisual = RootFrame;
        }

        // 程序重新激活时，恢复离开前仍在进行的会话时长和登录时刻
        private void Application_Activated(object sender, ActivatedEventArgs e)
        {
            object value;
            // When a key is absent, as after a fresh start, the field keeps its current value; the
            // casts need the stored values to be an int and a long.
            if (PhoneApplicationService.Current.State.TryGetValue("alltime", out value))
            {
                mAlltime = (int)value;
            }
            if (PhoneApplicationService.Current.State.TryGetValue("starttime", out value))
            {
                StartLoginTime = (long)value;
            }
        }

        private void Application_Deactivated(object sender, DeactivatedEventArgs e)
        {
            // A StartLoginTime of 0 is saved as well, so after reactivation 0 still means not
            // logged in.
            PhoneApplicationService.Current.State["starttime"] = StartLoginTime;
        }
    }
}
