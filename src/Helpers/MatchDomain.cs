/*
 * Plain data holders. A ProvinceItem pairs an id and a name with two DomainItem entries, each of
 * which carries a list of expression strings, and a MatchResult holds an id, a name and a domain
 * string.
 */
using System.Collections.Generic;

namespace WlanDialer.Helpers
{
    public class DomainItem
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public List<string> exprs = new List<string>();
    }

    public class ProvinceItem
    {
        public string Sid { get; set; }
        public string Pname { get; set; }
        public DomainItem Phs { get; set; }
        public DomainItem Cdma { get; set; }
    }

    public class MatchResult
    {

        public string sid;
        public string pName;
        public string doMain;

        public MatchResult(string id, string name, string domain)
        {
            sid = id;
            pName = name;
            doMain = domain;
        }

        public MatchResult()
        {

        }


    }
}
