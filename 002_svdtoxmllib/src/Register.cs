/*
 * Models one register element for XmlSerializer. Its text properties normalize or parse the XML
 * strings on assignment and produce the serialized form on read. Offset, size, dim and
 * dimIncrement accept "0x" hex, "#" binary or decimal, and keep the parsed values in public UInt32
 * fields marked XmlIgnore. The readAction and access strings are kept as given and are also mapped
 * to enums. The copy constructor sends the source's values through the same setters and
 * normalizers, so the copy is parsed and normalized again.
 */
using System;
using System.Xml.Serialization;

namespace svdtoxmllib
{
    [Serializable()]
    public class Register
    {
        /// <summary>
        /// Both enums start as Unknown, which is also their zero value. A readAction or access
        /// string that matches no known value leaves them there.
        /// </summary>
        public Register()
        {
            m_e_readAction = ReadActionType.Unknown;
            m_e_access = AccessType.Unknown;
        }

        /// <summary>
        /// Null source strings are skipped, so the copy keeps its defaults for those members.
        /// Numeric members are copied by formatting them to text and re-parsing. For example, a
        /// source offset of 31 becomes "0x1F", takes the hex branch and returns to 31. Size 4 goes
        /// "4" through the decimal branch.
        /// </summary>
        public Register(Register source)
        {
            if (source.m_s_access != null)
            {
                this.m_access = source.m_s_access;
            }
            if (source.m_p_derivated != null)
            {
                m_p_derivated = StringNormalizator.Normalize(source.m_p_derivated, false);
            }
            if (source.m_p_description != null)
            {
                m_p_description = StringNormalizator.NormalizeDescString(source.m_p_description);
            }
            if (source.m_i_dim.ToString() != null)
            {
                this.m_dim = source.m_i_dim.ToString();
            }
            if (source.m_i_dimIncrement.ToString() != null)
            {
                this.m_dimIncrement = source.m_i_dimIncrement.ToString();
            }
            if (source.m_p_displayName != null)
            {
                m_p_displayName = StringNormalizator.Normalize(source.m_p_displayName, false);
            }
            if (source.m_p_name != null)
            {
                m_p_name = StringNormalizator.Normalize(source.m_p_name, false);
            }

            if (source.m_offset != null)
            {
                this.m_offset = source.m_offset;
            }

            // Assigning through the setter rebuilds m_e_readAction from the source's raw text
            // instead of copying the enum value directly.
            if (source.m_s_readAction != null)
            {
                this.m_readAction = source.m_s_readAction;
            }

            if (source.m_i_size.ToString() != null)
            {
                this.m_size = source.m_i_size.ToString();
            }
        }

        /// <summary>
        /// Names are normalized without upper-casing. Null or blank input is stored as
        /// "UNKN_MNEMO".
        /// </summary>
        [XmlElement("name")]
        public string m_name
        {
            get { return m_p_name; }
            set { m_p_name = StringNormalizator.Normalize(value, false); }
        }
        [XmlElement("displayName")]
        public string m_displayName {
            get { return m_p_displayName; }
            set { m_p_displayName = StringNormalizator.Normalize(value, false); }
        }
        /// <summary>
        /// Parsed into m_i_offset. "0x1f" gives 31, "#101" gives 5 and "16" gives 16. The getter
        /// always renders uppercase hex, so 31 reads back as "0x1F". A null value fails at Trim.
        /// </summary>
        [XmlElement("addressOffset")]
        public string m_offset
        {
            get
            {
                return String.Format("0x{0:X}", m_i_offset);
            }
            set
            {
                var val = value.Trim();
                if (val.StartsWith("0x"))
                {
                    m_i_offset = UInt32.Parse(val.Substring(2), System.Globalization.NumberStyles.HexNumber);
                }
                else if (val.StartsWith("#"))
                {
                    m_i_offset = Convert.ToUInt32(val.Substring(1), 2);
                }
                else
                {
                    m_i_offset = UInt32.Parse(val, System.Globalization.NumberStyles.Integer);
                }
            }
        }
        /// <summary>
        /// Uses the same prefix rules as the offset but reads back in decimal, so "0x20" is stored
        /// as 32 and serialized as "32".
        /// </summary>
        [XmlElement("size")]
        public string m_size
        {
            get { return m_i_size.ToString(); }
            set
            {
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
            }
        }
        [XmlElement("description")]
        public string m_description
        {
            get { return m_p_description; }
            set { m_p_description = StringNormalizator.NormalizeDescString(value); }
        }

        public enum ReadActionType
        {
            Unknown = 0,
            Clear,
            Set,
            Modify,
            ModifyExternal,
        }

        /// <summary>
        /// The enum is set only when the trimmed text exactly matches one of the four spellings,
        /// case included. For example, " modify\n" maps to Modify, while "Modify" leaves the enum
        /// unchanged.
        /// </summary>
        [XmlElement("readAction")]
        public string m_readAction
        {
            get { return m_s_readAction; }
            set
            {
                // The untrimmed text is stored first, so the getter returns the string exactly as
                // it was given.
                m_s_readAction = value;
                value = value.Trim(new char[] { ' ', '\t', '\r', '\n' });
                if (0 == value.CompareTo("clear"))
                {
                    m_e_readAction = ReadActionType.Clear;
                }
                else if (0 == value.CompareTo("set"))
                {
                    m_e_readAction = ReadActionType.Set;
                }
                else if (0 == value.CompareTo("modify"))
                {
                    m_e_readAction = ReadActionType.Modify;
                }
                else if (0 == value.CompareTo("modifyExternal"))
                {
                    m_e_readAction = ReadActionType.ModifyExternal;
                }
            }
        }

        public enum AccessType
        {
            Unknown = 0,
            ReadOnly,
            WriteOnly,
            ReadWrite,
            WriteOnce,
            ReadWriteOnce,
            Hidden
        }

        /// <summary>
        /// Works like readAction: the raw text is kept, and the enum is updated only for the five
        /// listed case-sensitive spellings. Any other text leaves m_e_access at its previous value.
        /// </summary>
        [XmlElement("access")]
        public string m_access {
            get { return m_s_access; }
            set
            {
                m_s_access = value;
                value = value.Trim(new char[] { ' ', '\t', '\r', '\n' });
                if (0 == value.CompareTo("read-write"))
                {
                    m_e_access = AccessType.ReadWrite;
                }
                else if (0 == value.CompareTo("read-only"))
                {
                    m_e_access = AccessType.ReadOnly;
                }
                else if (0 == value.CompareTo("write-only"))
                {
                    m_e_access = AccessType.WriteOnly;
                }
                else if (0 == value.CompareTo("writeOnce"))
                {
                    m_e_access = AccessType.WriteOnce;
                }
                else if (0 == value.CompareTo("read-writeOnce"))
                {
                    m_e_access = AccessType.ReadWriteOnce;
                }
            }
        }

        /// <summary>
        /// Holds the element count of a register array. It uses the same hex, binary and decimal
        /// rules and reads back in decimal.
        /// </summary>
        [XmlElement("dim")]
        public string m_dim
        {
            get { return m_i_dim.ToString(); }
            set
            {
                var val = value.Trim();
                if (val.StartsWith("0x"))
                {
                    m_i_dim = UInt32.Parse(val.Substring(2), System.Globalization.NumberStyles.HexNumber);
                }
                else if (val.StartsWith("#"))
                {
                    m_i_dim = Convert.ToUInt32(val.Substring(1), 2);
                }
                else
                {
                    m_i_dim = UInt32.Parse(val, System.Globalization.NumberStyles.Integer);
                }
            }
        }

        /// <summary>
        /// Holds the address step between array elements, parsed the same way. For example, "0x4"
        /// becomes 4 and serializes as "4".
        /// </summary>
        [XmlElement("dimIncrement")]
        public string m_dimIncrement
        {
            get { return m_i_dimIncrement.ToString(); }
            set
            {
                var val = value.Trim();
                if (val.StartsWith("0x"))
                {
                    m_i_dimIncrement = UInt32.Parse(val.Substring(2), System.Globalization.NumberStyles.HexNumber);
                }
                else if (val.StartsWith("#"))
                {
                    m_i_dimIncrement = Convert.ToUInt32(val.Substring(1), 2);
                }
                else
                {
                    m_i_dimIncrement = UInt32.Parse(val, System.Globalization.NumberStyles.Integer);
                }
            }
        }

        /// <summary>
        /// Stored exactly as read, with no parsing or normalization.
        /// </summary>
        [XmlElement("dimIndex")]
        public string m_dimIndex;

        [XmlElement("fields")]
        public Fields m_fields;

        [XmlAttribute("derivedFrom")]
        public string m_derivated {
            get { return m_p_derivated; }
            set { m_p_derivated = StringNormalizator.Normalize(value, false); }
        }

        /// <summary>
        /// These parsed values are excluded from XML output. Only the string properties above are
        /// serialized.
        /// </summary>
        [XmlIgnore]
        public UInt32 m_i_size;
        [XmlIgnore]
        public AccessType m_e_access;
        [XmlIgnore]
        public UInt32 m_i_offset;
        [XmlIgnore]
        public ReadActionType m_e_readAction;
        [XmlIgnore]
        public UInt32 m_i_dim;
        [XmlIgnore]
        public UInt32 m_i_dimIncrement;

        private string m_p_name;
        private string m_s_readAction;
        private string m_s_access;
        private string m_p_derivated;
        private string m_p_description;
        private string m_p_displayName;
    }
}
