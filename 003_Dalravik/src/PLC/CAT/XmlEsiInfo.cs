/*
 * Maps an XML document whose root element is EtherCATInfo onto objects for XmlSerializer: the
 * root's Version attribute plus Vendor and Descriptions child elements, where Descriptions holds
 * Groups and Devices wrapper elements around repeated Group and Device items.
 */
#region

using System.Collections.Generic;
using System.Xml.Serialization;

#endregion

namespace Dalravik.PLC.CAT
{
    [XmlRoot("EtherCATInfo")]
    public class XmlEsiInfo : IXmlModel
    {
        [XmlAttribute] public string Version { get; set; }

        [XmlElement] public Vendor Vendor { get; set; }

        [XmlElement] public Descriptions Descriptions { get; set; }
    }

    public class Descriptions
    {
        [XmlArray("Groups")]
        [XmlArrayItem("Group")]
        public List<EsiGroup> Groups { get; set; }

        [XmlArray("Devices")]
        [XmlArrayItem("Device")]
        public List<EsiDevice> Devices { get; set; }
    }

    public class Vendor
    {
        public string Id { get; set; }

        public string Name { get; set; }
    }
}
