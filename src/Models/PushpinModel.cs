/*
 * Holds a map point's name, sid, address and coordinates as a data contract, using the same keys
 * as the matching AccessPoint members.
 */
using System.Runtime.Serialization;

namespace WlanDialer.Models
{
    [DataContract]
    public class PushpinModel
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }
        [DataMember(Name = "sid")]
        public string Sid { get; set; }
        [DataMember(Name = "address")]
        public string Address { get; set; }
        [DataMember(Name = "longitude")]
        public double Longitude { get; set; }
        [DataMember(Name = "latitude")]
        public double Latitude { get; set; }
    }
}
