using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace svdtoxmllib
{
    public partial class SvdToXmlConverter
    {
        /// <summary>
        /// Writes one SubSystem named after the group, holding a Module per peripheral. A Module's
        /// id is "xml" and the index under which the peripheral's IPCore document is written.
        /// Without a group name, each peripheral gets a SubSystem of its own, named after itself,
        /// because a subsystem without a name is not written.
        /// </summary>
        private void CreateTopXML(XmlWriter wr, List<object> peripherals, Hashtable nameToIndex, string groupName)
        {
            bool grouped = !string.IsNullOrEmpty(groupName);
            if (grouped)
            {
                wr.WriteStartElement("SubSystem");
                wr.WriteAttributeString("Name", groupName);
            }
            foreach (Peripheral periph in peripherals)
            {
                if (!grouped)
                {
                    wr.WriteStartElement("SubSystem");
                    wr.WriteAttributeString("Name", periph.m_name);
                }
                wr.WriteStartElement("Module");
                wr.WriteAttributeString("id", "xml" + nameToIndex[periph.m_name]);
                wr.WriteAttributeString("base", periph.m_baseaddr);
                wr.WriteElementString("ShortName", periph.m_name);
                // Written even when empty, since the per file compiler reads its length.
                wr.WriteElementString("LongName", periph.m_description ?? "");
                wr.WriteEndElement();
                if (!grouped)
                {
                    wr.WriteEndElement();
                }
            }
            if (grouped)
            {
                wr.WriteEndElement();
            }
        }

        /// <summary>
        /// Writes one register as a Slice at the register's address offset, holding that register
        /// at offset 0x0 with its fields. Sizes are written in bytes. A field's values are named
        /// after their names when ElementChildDescribeBitfiledState is 0, else after their
        /// descriptions; oversize descriptions give way to the names, and oversize names to no
        /// values at all.
        /// </summary>
        private void CreateXML(string ownerName, XmlWriter wr, object register, bool RegUpperCase, int ElementChildDescribeBitfiledState)
        {
            Register reg = (Register)register;
            string size = (reg.m_i_size / 8).ToString();
            string access;
            switch (reg.m_e_access)
            {
                case Register.AccessType.Hidden: access = "hidden"; break;
                case Register.AccessType.ReadOnly: access = "read-only"; break;
                case Register.AccessType.WriteOnly: access = "write-only"; break;
                default: access = "read-write"; break;
            }

            wr.WriteStartElement("Slice");
            wr.WriteAttributeString("offset", reg.m_offset);
            wr.WriteAttributeString("size", size);
            wr.WriteAttributeString("access", access);
            wr.WriteElementString("Name", reg.m_name);
            wr.WriteStartElement("Registers");
            wr.WriteStartElement("Register");
            wr.WriteAttributeString("offset", "0x0");
            wr.WriteAttributeString("size", size);
            wr.WriteElementString("ShortName", RegUpperCase ? reg.m_name.ToUpper() : reg.m_name);
            wr.WriteElementString("LongName", reg.m_description ?? "");

            if (reg.m_fields != null && reg.m_fields.m_field != null && reg.m_fields.m_field.Count > 0)
            {
                wr.WriteStartElement("Fields");
                foreach (Field field in reg.m_fields.m_field)
                {
                    uint msb = field.m_i_msb;
                    uint lsb = field.m_i_lsb;
                    if (field.m_i_bitWidth > 0)
                    {
                        lsb = field.m_i_bitOffset;
                        msb = field.m_i_bitOffset + field.m_i_bitWidth - 1;
                    }

                    string fieldAccess = "Normal";
                    if (field.m_e_access == Field.AccessType.W_Special)
                        fieldAccess = "W_Special";
                    else if (field.m_e_access == Field.AccessType.RW_Special)
                        fieldAccess = "RW_Special";

                    wr.WriteStartElement("Field");
                    wr.WriteAttributeString("range", msb + ":" + lsb);
                    wr.WriteElementString("ShortName", field.m_name);
                    wr.WriteElementString("LongName", field.m_description ?? "");
                    wr.WriteElementString("Access", fieldAccess);
                    // A field without an access of its own takes its register's.
                    if (field.m_e_access == Field.AccessType.R || (field.m_e_access == Field.AccessType.Unknown && reg.m_e_access == Register.AccessType.ReadOnly))
                        wr.WriteElementString("RGAccess", "Read_Only");
                    if (field.m_modifiedWriteValues != null)
                        wr.WriteElementString("modifiedWriteValues", field.m_modifiedWriteValues);

                    List<KeyValuePair<uint, string>> entries = CreateValues(field, ElementChildDescribeBitfiledState);
                    if (entries.Count > 0)
                    {
                        wr.WriteStartElement("Values");
                        foreach (KeyValuePair<uint, string> entry in entries)
                        {
                            wr.WriteStartElement("Entry");
                            wr.WriteElementString("Value", entry.Key.ToString());
                            wr.WriteElementString("Description", entry.Value);
                            wr.WriteEndElement();
                        }
                        wr.WriteEndElement();
                    }
                    wr.WriteEndElement();
                }
                wr.WriteEndElement();
            }

            wr.WriteEndElement();
            wr.WriteEndElement();
            wr.WriteEndElement();
        }

        /// <summary>
        /// Returns the value and text of each enumerated value of a field, once per value. A value
        /// with don't-care bits stands for every value it matches, and one without a value text
        /// (an isDefault entry) is left out.
        /// </summary>
        private List<KeyValuePair<uint, string>> CreateValues(Field field, int ElementChildDescribeBitfiledState)
        {
            List<KeyValuePair<uint, string>> entries = new List<KeyValuePair<uint, string>>();
            EnumeratedValues all = new EnumeratedValues();
            all.m_enumeratedValue = new List<EnumeratedValue>();
            if (field.m_enumeratedValues != null)
                foreach (EnumeratedValues values in field.m_enumeratedValues)
                    if (values.m_enumeratedValue != null)
                        all.m_enumeratedValue.AddRange(values.m_enumeratedValue);

            bool useNames = ElementChildDescribeBitfiledState == 0 || isBitfldValuesOversize(all, false);
            if (useNames && isBitfldValuesOversize(all, true))
                return entries;

            HashSet<uint> written = new HashSet<uint>();
            foreach (EnumeratedValue value in all.m_enumeratedValue)
            {
                if (value.mSValue == null)
                    continue;
                IEnumerable<uint> numbers = new uint[] { value.mIValue };
                if (value.CheckDontCareBits())
                    numbers = EnumeratedValue.ResolveDontCareBits(value.mSValue).Select(bits => Convert.ToUInt32(bits, 2));
                foreach (uint number in numbers)
                {
                    if (written.Add(number))
                        entries.Add(new KeyValuePair<uint, string>(number, useNames ? value.mName : value.mDescription));
                }
            }
            return entries;
        }
    }
}
