/*
 * Represents the top-level device element for XmlSerializer, holding the device name, description,
 * version, bus width, default size and the peripherals list. Name and description are normalized
 * on assignment. Width and size accept "0x" hex, "#" binary or decimal text and keep the parsed
 * values in XmlIgnore fields, while their getters write them back in decimal. Processors are kept
 * as an untyped object.
 */
using System;
using System.Xml.Serialization;

namespace svdtoxmllib
{
    [Serializable()]
    public class device
    {
        /// <summary>
        /// The device name is stored in m_p_partnum, normalized without upper-casing. Null or blank
        /// input becomes "UNKN_MNEMO".
        /// </summary>
        [XmlElement("name")]
        public string m_name
        {
            get { return m_p_partnum; }
            set { m_p_partnum = StringNormalizator.Normalize(value, false); }
        }

        [XmlElement("description")]
        public string m_description
        {
            get { return m_p_description; }
            set { m_p_description = StringNormalizator.NormalizeDescString(value); }
        }

        [XmlElement("version")]
        public string m_version;
        /// <summary>
        /// Parsed into m_i_width. For example, "0x20" is stored as 32 and serialized as "32". A
        /// null value fails at Trim.
        /// </summary>
        [XmlElement("width")]
        public string m_width {
            set {
                var val = value.Trim();
                if (val.StartsWith("0x"))
                {
                    m_i_width = UInt32.Parse(val.Substring(2), System.Globalization.NumberStyles.HexNumber);
                }
                else if (val.StartsWith("#"))
                {
                    m_i_width = Convert.ToUInt32(val.Substring(1), 2);
                }
                else
                {
                    m_i_width = UInt32.Parse(val, System.Globalization.NumberStyles.Integer);
                }
            }
            get { return m_i_width.ToString(); } }
        [XmlIgnore]
        public UInt32 m_i_width;
        
        /// <summary>
        /// Follows the same parsing rules as width. For example, "#100000" gives 32.
        /// </summary>
        [XmlElement("size")]
        public string m_size {
            set {
                var val = value.Trim();
                if (val.StartsWith("0x"))
                {
                    m_i_size = UInt32.Parse(val.Substring(2), System.Globalization.NumberStyles.HexNumber);
                }
                else if (val.StartsWith("#"))
                {
                    m_i_size = Convert.ToUInt32(val.Substring(1), 2);
                }
                else
                {
                    m_i_size = UInt32.Parse(val, System.Globalization.NumberStyles.Integer);
                }
            } get { return m_i_size.ToString(); } }
        [XmlIgnore]
        public UInt32 m_i_size;

        [XmlElement("peripherals")]
        public Peripherals m_peripherals;

        [XmlElement("processors")]
        public object m_processors;

        private string m_p_partnum;
        private string m_p_description;

    }
}
