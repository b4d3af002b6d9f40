/*
 * Describes one access point record for data-contract serialization. Each public field and
 * property is mapped to the key named in its DataMember attribute, so the C# member names never
 * appear in the serialized data.
 */
using System;
using System.Runtime.Serialization;

namespace WlanDialer.Models
{
    [DataContract]
    public class AccessPoint
    {
        [DataMember(Name = "type")]
        public string Type;
        [DataMember(Name="province")]
        public string Province;
        [DataMember(Name="city")]
        public string City;
        [DataMember(Name="district")]
        public string District;
        [DataMember(Name="address")]
        public string Address;
        [DataMember(Name="landmark")]
        public string Landmark;
        [DataMember(Name="coverage")]
        public string Coverage;
        [DataMember(Name="longitude")]
        public double Longitude;
        [DataMember(Name="latitude")]
        public double Latitude;
        /// <summary>
        /// Each weekday has its own int member, keyed open_mon through open_sun, that the
        /// serializer reads and writes as a plain integer.
        /// </summary>
        [DataMember(Name="open_mon")]
        public int Open_mon;
        [DataMember(Name="open_tue")]
        public int Open_tue;
        [DataMember(Name="open_wed")]
        public int Open_wed;
        [DataMember(Name="open_thu")]
        public int Open_thu;
        [DataMember(Name="open_fri")]
        public int Open_fri;
        [DataMember(Name="open_sat")]
        public int Open_sat;
        [DataMember(Name="open_sun")]
        public int Open_sun;
        /// <summary>
        /// Sid and Name are properties while the other members are fields; DataMember serializes
        /// both kinds in the same way under the given names.
        /// </summary>
        [DataMember(Name="sid")]
        public string Sid { get; set; }
        [DataMember(Name="name")]
        public string Name { get; set; }
    }
}
