/*
 * Parses an XML reply into flat string properties and judges whether it reports success. The
 * constructor calls parse, which takes the first element under the WISPAccessGatewayParam root,
 * stores that element's name in Type, and copies each recognized descendant, matched
 * case-insensitively, into its property. IsSuccess then compares Responsecode with the success
 * code for the parsed message type.
 */
using System;
using System.Xml.Linq;


namespace WlanDialer.Helpers
{
    public class WisprReply
    {

        /// <summary>
        /// Values that the parsed MessageType is compared with in IsSuccess.
        /// </summary>
        public const int MSG_UNKNOW = 0;
        public const int MSG_REDIRECT = 100;
        public const int MSG_AUTHREP = 120;
        public const int MSG_LOGOFFREP = 130;


        private const int RC_AUTH_SUCCESS = 50;
        private const int RC_AUTH_WRONGPWD = 100;
        private const int RC_AUTH_RADIUSERR = 102;
        private const int RC_AUTH_NORADIUS = 105;
        private const int RC_LOFF_SUCCESS = 150;
        private const int RC_ERROR = 255;

        public string Accessprocedure
        {
            get;
            set;
        }

        public string Accesslocation
        {
            get;
            set;
        }

        public int Messagetype
        {
            get;
            set;
        }

        public string Locationname
        {
            get;
            set;
        }

        public string Loginurl
        {
            get;
            set;
        }

        public string Responsecode
        {
            get;
            set;
        }

        public string Type
        {
            get;
            set;
        }

        public string Logoffurl
        {
            get;
            set;
        }

        public string AbortLoginURL
        {
            get;
            set;
        }

        // (Optional when using HTTP redirect login, 
        //  mandatory if using proxy authentication outside of a redirection environment.)
        public string LoginResultsURL
        {
            get;
            set;
        }

        // (Optional, should include a delivery language tag)
        public string ReplyMessage
        {
            get;
            set;
        }

        /// <summary>
        /// Parsing happens at construction. Afterwards the properties hold whatever was read before
        /// any failure, and properties that were never read keep their defaults.
        /// </summary>
        public WisprReply(string utf8Rep)
        {
            parse(utf8Rep);
        }

        /// <summary>
        /// An authentication reply (120) succeeds only when Responsecode is "50", and a logoff
        /// reply (130) only when it is "150". Type 0 fails, and every other type, including
        /// redirect (100), counts as success. For example, 120 with code "100" returns false.
        /// </summary>
        public bool IsSuccess()
        {

            switch (Messagetype)
            {

                case MSG_AUTHREP:
                    return Responsecode.Equals(RC_AUTH_SUCCESS.ToString());
                case MSG_LOGOFFREP:
                    return Responsecode.Equals(RC_LOFF_SUCCESS.ToString());
                case MSG_UNKNOW:
                    return false;
            }

            return true;

        }



        private void parse(string utf8Rep)
        {
            try
            {

                XDocument mydoc = XDocument.Parse(utf8Rep);
                // Element returns null when the root has another name, which makes the loop throw
                // and land in the empty catch with nothing set.
                var root = mydoc.Element("WISPAccessGatewayParam");
                foreach (var desc in root.Descendants())
                {

                    // Type records the name of the first element under the root, and its
                    // descendants supply the fields.
                    Type = desc.Name.ToString();
                    foreach (var item in desc.Descendants())
                    {

                        // Lowercasing lets "LoginURL" and "loginurl" match the same case. Names
                        // that are not listed are ignored.
                        switch (item.Name.ToString().ToLower())
                        {
                            case "accessprocedure":
                                Accessprocedure = item.Value;
                                break;
                            case "accesslocation":
                                Accesslocation = item.Value;
                                break;
                            case "messagetype":
                                // A non-numeric MessageType throws here and stops parsing, so
                                // fields that come later stay unset.
                                Messagetype = int.Parse(item.Value);
                                break;
                            case "locationname":
                                Locationname = item.Value;
                                break;
                            case "loginurl":
                                Loginurl = item.Value;
                                LogUtil.WriteMessage("loginurl:" + Loginurl);
                                break;
                            case "responsecode":
                                Responsecode = item.Value;
                                break;
                            case "logoffurl":
                                Logoffurl = item.Value;
                                break;
                            case "abortloginurl":
                                AbortLoginURL = item.Value;
                                break;
                            case "loginresultsurl":
                                LoginResultsURL = item.Value;
                                break;
                            case "replymessage":
                                ReplyMessage = item.Value;
                                break;
                        }

                    }
                    // Only the first element under the root is read, and later siblings are
                    // ignored.
                    break;

                }

            }
            catch (Exception e)
            {
            }
        }
    }
}
