/*
 * Sends requests to an update endpoint and a statistics endpoint, tagging each one with the same
 * client headers: protocol, app id, version, device id, OS version, manufacturer and model.
 * CheckUpdate and behavior route their replies to ShowHttpUpdateResult, which forwards them
 * together with the isShow flag to the CheckUpdateDelegate given at construction. Each method
 * creates its own HttpUtil, so the request body that HttpUtil stores belongs to that single
 * request.
 */
using System;
using System.Collections.Generic;
using WlanDialer.Views;
using Microsoft.Phone.Info;
using System.Net.NetworkInformation;

namespace WlanDialer.Helpers
{
    public class Update
    {

        private MainUIPage.CheckUpdateDelegate mcheckup;
        private bool misShow = true;
        /// <summary>
        /// isShow is passed back unchanged with each update reply so the receiver can decide how to
        /// present it.
        /// </summary>
        public Update(MainUIPage.CheckUpdateDelegate checkup, bool isShow)
        {
            mcheckup = checkup;
            misShow = isShow;
          
        }

        public void behavior(string loginUser, long loginTs) {
            HttpUtil.SetHttpResultDelegate deleget = new HttpUtil.SetHttpResultDelegate(ShowHttpUpdateResult);
            HttpUtil util = new HttpUtil(deleget);

            string url = "http://update.daltevex.example:8080/Update/behavior?c=daltevex";


            List<HttpHeader> header = new List<HttpHeader>();
            header.Add(new HttpHeader("PV", "2"));
            header.Add(new HttpHeader("APID", "WLANDIALER.WP"));
            header.Add(new HttpHeader("VERSION", "1.5"));
            header.Add(new HttpHeader("CLIENTID", "@" + getClientID()));
            header.Add(new HttpHeader("OSVERSION", getOSVersion()));
            // These are the same values that getDeviceManufacturer and getDeviceModel return, read
            // here directly.
            header.Add(new HttpHeader("MANUFACTURER", DeviceExtendedProperties.GetValue("DeviceManufacturer").ToString()));
            header.Add(new HttpHeader("MODEL", DeviceExtendedProperties.GetValue("DeviceName").ToString()));


            // Integer division drops the last three digits; for example, a loginTs of 1234567
            // gives id=1234.
            string postData = "op=login&account=" + loginUser + "&id=" + loginTs / 1000;
            // Because the method is POST, HttpUtil replaces the content type given here with its
            // own form-urlencoded UTF-8 value.
            util.WebRequestStream("POST", url, "UUE", "application/x-www-form-urlencoded", postData, header, null);
 
        }
        public void CheckUpdate()
        {

            HttpUtil.SetHttpResultDelegate deleget = new HttpUtil.SetHttpResultDelegate(ShowHttpUpdateResult);
            HttpUtil util = new HttpUtil(deleget);

            string url = "http://update.daltevex.example:8080/Update/updater";

            List<HttpHeader> header = new List<HttpHeader>();
            header.Add(new HttpHeader("PV", "2"));
            header.Add(new HttpHeader("APID", "WLANDIALER.WP"));
            header.Add(new HttpHeader("VERSION", "1.5"));
            header.Add(new HttpHeader("CLIENTID", "@" + getClientID()));
            header.Add(new HttpHeader("OSVERSION", getOSVersion()));
            header.Add(new HttpHeader("MANUFACTURER", getDeviceManufacturer()));
            header.Add(new HttpHeader("MODEL", getDeviceModel()));

           
            // Plain GET with no body, and its reply also goes through ShowHttpUpdateResult.
            util.WebRequestMethod(url, "UUE", header);
          
          
        }


        public void uploadStatics() {
            HttpUtil.SetHttpResultDelegate deleget = new HttpUtil.SetHttpResultDelegate(ShowHttpUploadStatics);
            HttpUtil util = new HttpUtil(deleget);


            string url = "https://wificlient.portal.example/PostStatistics.ashx";

            List<HttpHeader> header = new List<HttpHeader>();
            header.Add(new HttpHeader("PV", "2"));
            header.Add(new HttpHeader("APID", "WLANDIALER.WP"));
            header.Add(new HttpHeader("VERSION", "1.5"));
            header.Add(new HttpHeader("CLIENTID", "@" + getClientID()));
            header.Add(new HttpHeader("OSVERSION", getOSVersion()));
            header.Add(new HttpHeader("MANUFACTURER", getDeviceManufacturer()));
            header.Add(new HttpHeader("MODEL", getDeviceModel()));

            string postData = "account=test&dialuptype=21&stattype=0";

            // No User-Agent is set for this request, because a null ua is skipped.
            util.WebRequestStream("POST", url, null, "application/x-www-form-urlencoded", postData, header, null);

        }



        /**
         * 获取手机类型
         * @return
         */
        public static string getDeviceModel()
        {
            return DeviceExtendedProperties.GetValue("DeviceName").ToString();
        }

        /**
         * 获取手机制造商
         * @return
         */
        public static string getDeviceManufacturer()
        {
            return DeviceExtendedProperties.GetValue("DeviceManufacturer").ToString();
        }

        /**
        * 获取系统版本号
        * @return
        */
        public static string getOSVersion()
        {
            return System.Environment.OSVersion.Version.ToString();
        }

        /// <summary>
        /// Turns each byte of the unique id into two lowercase hex digits, padding values below 16
        /// with a zero. For example, bytes 10 and 171 give "0aab".
        /// </summary>
        public static string getClientID() {
            try
            {
                Byte[] uniqueIdAsArray = DeviceExtendedProperties.GetValue("DeviceUniqueId") as Byte[]; //Binary
                // Convert the ID bytes to a hexadecimal string:  
                string myDeviceIdAsString = "";
                foreach (Byte b in uniqueIdAsArray)
                {
                    if (b >= 16)
                    {
                        myDeviceIdAsString += Convert.ToString(b, 16);
                    }
                    else
                    {
                        myDeviceIdAsString += "0" + Convert.ToString(b, 16);
                    }
                }

                return myDeviceIdAsString;
            }
            catch (Exception e)
            {
                // Any failure yields an empty id, so the CLIENTID header is sent as just "@".
                return "";
            }
        }


        /// <summary>
        /// Failed replies are forwarded too, and the receiver sees status NotImplemented for them.
        /// </summary>
        private void ShowHttpUpdateResult(HttpResInfo info)
        {
            if (mcheckup != null)
            {
                mcheckup(info, misShow);
            }
        
        }

        private void ShowHttpUploadStatics(HttpResInfo info) {
            if (info != null) {
                switch (info.status)
                {
                }
            }
        }
    }
}
