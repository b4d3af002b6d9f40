/*
 * Loads the provinces and their login domains once from the bundled XML and matches accounts
 * against each domain's regular expressions to find the province and domain to log in with.
 * getInstance builds one shared mapper on first use. Each province carries a fixed-line (phs) and
 * a mobile (cdma) domain, each with its own patterns, and all lookups walk the provinces in file
 * order.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Xml.Linq;

namespace WlanDialer.Helpers
{
    /// <summary>
    /// 省份及其登录域名，从Resources/Files/provinces.xml读取；按帐号规则找出帐号所属的省份和域名。
    /// </summary>
    public class ProvinceMapper
    {
        private const string DATA_URI = "/WlanDialer;component/Resources/Files/provinces.xml";

        //时长卡：省份缩写加10位数字
        private const string TIME_CARD_EXPR = "^[A-Z]{2}\\d{10}$";

        //天翼手机号段
        private const string TELECOM_MOBILE_EXPR = "^1(33|53|73|77|80|81|89|99)\\d{8}$";

        private static ProvinceMapper instance;

        private List<ProvinceItem> mProvinces = new List<ProvinceItem>();

        private ProvinceMapper()
        {
            // Each province needs both phs and cdma children: ReadDomain dereferences its
            // argument, so a missing child throws and no mapper is built.
            XDocument doc = XDocument.Load(Application.GetResourceStream(new Uri(DATA_URI, UriKind.Relative)).Stream);
            foreach (XElement p in doc.Root.Elements("province"))
            {
                ProvinceItem item = new ProvinceItem();
                item.Sid = (string)p.Attribute("sid");
                item.Pname = (string)p.Attribute("name");
                item.Phs = ReadDomain(p.Element("phs"));
                item.Cdma = ReadDomain(p.Element("cdma"));
                mProvinces.Add(item);
            }
        }

        private static DomainItem ReadDomain(XElement e)
        {
            DomainItem domain = new DomainItem();
            domain.Name = e.Name.LocalName;
            // The string cast gives null when the domain attribute is missing.
            domain.Value = (string)e.Attribute("domain");
            foreach (XElement expr in e.Elements("expr"))
            {
                domain.exprs.Add(expr.Value);
            }
            return domain;
        }

        public static ProvinceMapper getInstance()
        {
            if (instance == null)
            {
                instance = new ProvinceMapper();
            }
            return instance;
        }

        public List<ProvinceItem> GetProvinceList()
        {
            return mProvinces;
        }

        public List<string> GetProvinceNameList()
        {
            List<string> names = new List<string>();
            foreach (ProvinceItem p in mProvinces)
            {
                names.Add(p.Pname);
            }
            return names;
        }

        /// <summary>
        /// 按省份顺序，先固话/时长卡后手机，返回第一个匹配帐号的省份和域名；都不匹配时返回null。
        /// </summary>
        public MatchResult GetMatch(string account)
        {
            // The first pattern that hits wins. If an account fits one province's phs pattern and
            // a later province's cdma pattern, the earlier province is returned.
            foreach (ProvinceItem p in mProvinces)
            {
                foreach (DomainItem domain in new DomainItem[] { p.Phs, p.Cdma })
                {
                    foreach (string expr in domain.exprs)
                    {
                        // IsMatch finds the pattern anywhere in the account unless the pattern has
                        // its own ^ and $ anchors; case is ignored.
                        if (Regex.IsMatch(account, expr, RegexOptions.IgnoreCase))
                        {
                            return new MatchResult(p.Sid, p.Pname, domain.Value);
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// 省份的固话域名，未知的sid返回null。
        /// </summary>
        public string GetDomainWithSidPHS(string sid)
        {
            foreach (ProvinceItem p in mProvinces)
            {
                if (p.Sid == sid)
                {
                    return p.Phs.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// 大写的帐号是否为某个省份的时长卡。
        /// </summary>
        public bool isTimeCard(string account)
        {
            // Both tests must pass. TIME_CARD_EXPR is case-sensitive, so 'ab0123456789' fails here
            // even though GetMatch would ignore the case.
            return Regex.IsMatch(account, TIME_CARD_EXPR) && GetMatch(account) != null;
        }

        public bool isChinaTelecomMobile(string account)
        {
            // Example: 13312345678 matches (1, then 33, then 8 digits), while 13412345678 does
            // not.
            return Regex.IsMatch(account, TELECOM_MOBILE_EXPR);
        }
    }
}
