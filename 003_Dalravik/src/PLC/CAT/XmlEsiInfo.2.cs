/*
 * Defines the object model that XmlSerializer maps an EtherCATInfo XML document onto: a root with
 * a Version attribute, a Vendor, and Descriptions holding lists of groups and devices. Each device
 * carries its type, a name with a language code, FMMU and sync-manager entries, and its transmit
 * and receive PDOs, whose entries give the bit lengths that RxBitLength and TxBitLength add up.
 * Properties without attributes map to child elements of the same name; attributes and text
 * content are marked explicitly. Values stay strings as written in the XML, except SortOrder and
 * BitLen, which are parsed as integers.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Dalravik.PLC.CAT;

[XmlRoot("EtherCATInfo")]
public class XmlEsiInfo : IXmlModel
{
    [XmlAttribute]
    public string Version { get; set; }

    [XmlElement]
    public Vendor Vendor { get; set; }

    [XmlElement]
    public Descriptions Descriptions { get; set; }
}

public class Descriptions
{
    /// <summary>
    /// XmlArray expects a Groups wrapper with Group children, unlike EsiGroups and Devices, whose
    /// XmlElement lists read repeated elements directly without a wrapper.
    /// </summary>
    [XmlArray("Groups"), XmlArrayItem("Group")]
    public List<EsiGroup> Groups { get; set; }

    [XmlArray("Devices"), XmlArrayItem("Device")]
    public List<EsiDevice> Devices { get; set; }
}

public class Vendor
{
    public string Id { get; set; }

    public string Name { get; set; }
}

//group

public class EsiGroups
{
    [XmlElement("Group")]
    public List<EsiGroup> GroupList { get; set; }
}

// <Group>
//     <Type>Coupler</Type>
//     <Name LcId="1031">Bus Couplers</Name>
// </Group>
// <Group SortOrder="11">
//     <Type>Couplers</Type>
//     <Name LcId="1030">Giga-Couplers</Name>
//     <Name LcId="1031">Bus Couplers</Name>
// </Group>
public class EsiGroup
{
    [XmlAttribute]
    public int SortOrder { get; set; }

    public string Type { get; set; }

    public NameWithLcId Name { get; set; }
}

public class Devices
{
    [XmlElement("Device")]
    public List<EsiDevice> DeviceList { get; set; }
}

public class NameWithLcId
{
    /// <summary>
    /// The attribute and the element text map to separate properties: &lt;Name LcId="1031"&gt;Bus
    /// Couplers&lt;/Name&gt; gives LangCodeId "1031" and Value "Bus Couplers".
    /// </summary>
    [XmlAttribute("LcId")]
    public string LangCodeId { get; set; }

    [XmlText]
    public string Value { get; set; }
}

public class DeviceGroupType
{
    [XmlText]
    public string Value { get; set; }
}

public class EsiDevice
{
    [XmlAttribute]
    public string Physics { get; set; }

    public DeviceType Type { get; set; }

    public NameWithLcId Name { get; set; }

    public string GroupType { get; set; }

    [XmlElement("Fmmu")]
    public List<Fmmu> FmmuList { get; set; }

    [XmlElement("Sm")]
    public List<Sm> SmList { get; set; }

    [XmlElement("TxPdo")]
    public List<Pdo> TxPdoList { get; set; }

    [XmlElement("RxPdo")]
    public List<Pdo> RxPdoList { get; set; }

    /// <summary>
    /// Delegates to DeviceType, so a type with Value "X", ProductCode "P" and RevisionNo "R" prints
    /// "X P.R".
    /// </summary>
    public override string ToString() => Type.ToString();

    /// <summary>
    /// Adds BitLen over every Entry of every RxPdo: two PDOs whose entries are 8 and 16, and 1,
    /// give 25; an empty list adds 0.
    /// </summary>
    public int RxBitLength => RxPdoList.Sum(x => x.Entries.Sum(b => b.BitLen));

    public int TxBitLength => TxPdoList.Sum(x => x.Entries.Sum(b => b.BitLen));
}

public class DeviceType
{
    [XmlAttribute("ProductCode")]
    public string ProductCode { get; set; }

    [XmlAttribute("RevisionNo")]
    public string RevisionNo { get; set; }

    [XmlText]
    public string Value { get; set; }

    /// <summary>
    /// Plain concatenation, so a missing ProductCode or RevisionNo leaves an empty slot around the
    /// dot.
    /// </summary>
    public override string ToString() => Value + " " + ProductCode + "." + RevisionNo;
}

//Fmmu
public class Fmmu
{
    [XmlAttribute("OpOnly")]
    public string OpModeOnly { get; set; }

    [XmlText]
    public string Value { get; set; }

    public override string ToString() => "OpModeOnly=" + OpModeOnly + " " + Value;
}

//Pdo
public class Pdo
{
    [XmlAttribute("Fixed")]
    public string Fixed { get; set; }

    [XmlAttribute("Mandatory")]
    public string Mandatory { get; set; }

    [XmlAttribute("Sm")]
    public string Sm { get; set; }

    public string Index { get; set; }

    public string Name { get; set; }

    [XmlElement("Entry")]
    public List<PdoEntry> Entries { get; set; }

    public override string ToString() => "Fixed=" + Fixed + " Mandatory=" + Mandatory + " Sm=" + this.Sm;
}

public class PdoEntry
{
    public string Index { get; set; }

    public string SubIndex { get; set; }

    public int BitLen { get; set; }

    public string Name { get; set; }

    public string DataType { get; set; }

    public override string ToString() => $"{Name} {DataType}[{BitLen}] {Index}.{SubIndex}";
}
