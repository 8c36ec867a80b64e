/*
 * Holds one peripheral of the XML device description, read and written by XmlSerializer through
 * its public members. Name and derivedFrom are normalized and upper-cased on assignment, while
 * description and group name go through their own normalizers. The base address text is parsed
 * into a 64-bit number and written back as uppercase hex. Peripherals wraps the list of peripheral
 * elements.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace svdtoxmllib
{
    [Serializable()]
    public class Peripherals
    {
        [XmlElement("peripheral")]
        public List<Peripheral> m_peripheral;
    }

    [Serializable()]
    public class Peripheral
    {
        /// <summary>
        /// A name that was never assigned reads as "UNKN_MNEMO". An assigned one is upper-cased and
        /// underscored by Normalize, so "  uart0 " is stored as "UART0".
        /// </summary>
        [XmlElement("name")]
        public string m_name
        {
            get
            {
                if (m_p_name == null)
                {
                    return "UNKN_MNEMO";
                }
                else
                {
                    return m_p_name;
                }
            }
            set { m_p_name = StringNormalizator.Normalize(value, true); }
        }

        [XmlElement("description")]
        public string m_description
        {
            get { return m_p_description; }
            set { m_p_description = StringNormalizator.NormalizeDescString(value); }
        }

        [XmlElement("groupName")]
        public string m_groupName
        {
            get { return m_p_groupName; }
            set { m_p_groupName = StringNormalizator.NormalizeGroupName(value); }
        }

        [XmlAttribute("derivedFrom")]
        public string m_derivated
        {
            get { return m_p_derivated; }
            set { m_p_derivated = StringNormalizator.Normalize(value, true); }
        }

        /// <summary>
        /// Accepts "0x" hex, "#" binary or plain decimal, so "0x40000000", "#1000" and "1073741824"
        /// parse to 0x40000000, 8 and 1073741824. The getter returns uppercase hex, so "0x4000abcd"
        /// reads back as "0x4000ABCD".
        /// </summary>
        [XmlElement("baseAddress")]
        public string m_baseaddr { get { return String.Format("0x{0:X}", m_i_baseaddr); } set {
                value = value.Trim();
                // The flag starts false, so it separates an explicitly given address of 0 from one
                // that was never assigned. It is set before parsing is attempted.
                m_i_baseaddrSet = true;
            if (value.StartsWith("0x"))
                {
                    m_i_baseaddr = UInt64.Parse(value.Substring(2), System.Globalization.NumberStyles.HexNumber);
                }
                else if (value.StartsWith("#"))
                {
                    m_i_baseaddr = Convert.ToUInt64(value.Substring(1), 2);
                }
                else
                {
                    m_i_baseaddr = UInt64.Parse(value, System.Globalization.NumberStyles.Integer);
                }
            }
        }

        [XmlElement("registers")]
        public Registers m_registers;

        [XmlIgnore]
        public UInt64 m_i_baseaddr;
        [XmlIgnore]
        public bool m_i_baseaddrSet;

        private string m_p_derivated;
        private string m_p_name;
        private string m_p_groupName;
        private string m_p_description;
    }
}
