/*
 * Reads register field descriptions from XML into objects and turns each field into one line of
 * text for two outputs at once. As the XmlSerializer assigns the public string properties, their
 * setters parse the text into typed fields: the bit range becomes numbers and the access strings
 * become enums. RegisterFields.CompileFields must run before Field.Write, because it builds each
 * field's value labels (mValuesCompiled) and label width (mValuesMaxWidth) from one of three
 * sources: explicit value entries, states parsed from the long name, or plain numbers. Write then
 * picks the command (eventfld, hexmask, bitfld, rbitfld or abitfld) from those results. SubSystem
 * and the wrapper classes give the surrounding XML tree its shape.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace perfilexmllib
{
    /// <summary>
    /// One bit range of a register as it appears in XML; the serializer fills the raw strings, and
    /// the setters keep the typed copies in step with them.
    /// </summary>
    [Serializable]
    public class Field : IComparable
    {
        /// <summary>
        /// Parsed from the Access element. Write emits a marker comment to the PH output only for
        /// W_Special and RW_Special, and uses RW_EventFld to pick the event path for single-bit
        /// fields; R_Hidden gets no special handling in Write.
        /// </summary>
        public enum AccessType
        {
            Normal,
            W_Special,
            RW_Special,
            R_Hidden,
            RW_EventFld
        }
        /// <summary>
        /// Only Read_Only has an effect: it turns bitfld into rbitfld in Write, unless oneToClear
        /// takes precedence.
        /// </summary>
        public enum RGAccessType
        {
            Other,
            Read_Only
        }
        /// <summary>
        /// OneToClear makes Write use eventfld for fields that have compiled values, ahead of the
        /// read-only check.
        /// </summary>
        public enum ModifiedWriteValuesType
        {
            Unknown,
            OneToClear
        }
        [XmlElement("ShortName")]
        public string ShortName;
        /// <summary>
        /// Dollar signs are stripped on assignment, so text set through this property never leaves
        /// a "$" in mLongName; writing the public field directly bypasses this.
        /// </summary>
        [XmlElement("LongName")]
        public string LongName
        {
            set
            {
                mLongName = value.Replace("$", "");
            }
            get
            {
                return mLongName;
            }
        }
        /// <summary>
        /// Decimal "upper:lower" text, e.g. "7:4" gives mUpperRange 7 and mLowerRange 4, and the
        /// getter rebuilds the same form. Regex.Match finds the first digits:digits pair anywhere
        /// in the string. Input without such a pair leaves empty groups, so ushort.Parse throws
        /// FormatException; a number above 65535 throws OverflowException.
        /// </summary>
        [XmlAttribute("range")]
        public string range
        {
            set
            {
                // The shared regex is created by the constructor, so it already exists by the time
                // the serializer calls this setter on an instance.
                Match match = mRangeRegex.Match(value);
                mUpperRange = ushort.Parse(match.Groups[1].Value);
                mLowerRange = ushort.Parse(match.Groups[2].Value);
            }
            get
            {
                return mUpperRange.ToString() + ":" + mLowerRange.ToString();
            }
        }
        [XmlElement("Values")]
        public FieldValues Values;
        /// <summary>
        /// The raw text is kept unchanged for the getter and for CompareWith, while the enum comes
        /// from a trimmed copy. Any text not listed here, e.g. "w_special" or "RO", falls back to
        /// Normal.
        /// </summary>
        [XmlElement("Access")]
        public string mAccess
        {
            set
            {
                mSAccess = value;
                value = value.Trim(' ', '\t', '\n', '\r');
                if (value.CompareTo("Normal") == 0)
                {
                    mEAccess = AccessType.Normal;
                }
                else if (value.CompareTo("W_Special") == 0)
                {
                    mEAccess = AccessType.W_Special;
                }
                else if (value.CompareTo("RW_Special") == 0)
                {
                    mEAccess = AccessType.RW_Special;
                }
                else if (value.CompareTo("R_Hidden") == 0)
                {
                    mEAccess = AccessType.R_Hidden;
                }
                else if (value.CompareTo("RW_EventFld") == 0)
                {
                    mEAccess = AccessType.RW_EventFld;
                }
                else
                {
                    mEAccess = AccessType.Normal;
                }
            }
            get
            {
                return mSAccess;
            }
        }
        /// <summary>
        /// Same pattern as the Access setter: the raw text is stored, and a trimmed copy equal to
        /// "Read_Only" gives Read_Only while anything else gives Other.
        /// </summary>
        [XmlElement("RGAccess")]
        public string mRGAccess
        {
            set
            {
                mSRGAccess = value;
                value = value.Trim(' ', '\t', '\n', '\r');
                if (value.CompareTo("Read_Only") == 0)
                {
                    mERGAccess = RGAccessType.Read_Only;
                }
                else
                {
                    mERGAccess = RGAccessType.Other;
                }
            }
            get
            {
                return mSRGAccess;
            }
        }
        /// <summary>
        /// Unlike the two access setters, this one does no trimming, so only exactly "oneToClear"
        /// maps to OneToClear; " oneToClear " with whitespace becomes Unknown.
        /// </summary>
        [XmlElement("modifiedWriteValues")]
        public string mModifiedWriteValues
        {
            get
            {
                return mSModifiedWriteValues;
            }
            set
            {
                mSModifiedWriteValues = value;
                if (value.CompareTo("oneToClear") == 0)
                {
                    mEModifiedWriteValues = ModifiedWriteValuesType.OneToClear;
                }
                else
                {
                    mEModifiedWriteValues = ModifiedWriteValuesType.Unknown;
                }
            }
        }
        /// <summary>
        /// Backing store for LongName; the serializer skips it and goes through the property
        /// instead.
        /// </summary>
        [XmlIgnore]
        public string mLongName;
        [XmlIgnore]
        public ushort mUpperRange;
        [XmlIgnore]
        public ushort mLowerRange;
        /// <summary>
        /// One label per state, built by CompileFields. It holds 2^width entries for narrow fields
        /// and one entry per parsed state for wide ones. Null means Write emits hexmask, or "0,1"
        /// for a single-bit event field.
        /// </summary>
        [XmlIgnore]
        public string[] mValuesCompiled;
        /// <summary>
        /// Longest label length, or the hex-digit width of the field, as set by CompileFields;
        /// Write returns max_field_value_width minus this value through alignment.
        /// </summary>
        [XmlIgnore]
        public int mValuesMaxWidth;
        [XmlIgnore]
        public AccessType mEAccess;
        [XmlIgnore]
        public RGAccessType mERGAccess;
        [XmlIgnore]
        public ModifiedWriteValuesType mEModifiedWriteValues;
        /// <summary>
        /// Shared by all instances and created by the first constructor call.
        /// </summary>
        [XmlIgnore]
        private static Regex mRangeRegex;
        /// <summary>
        /// Raw XML strings, kept so the getters return exactly what was read and CompareWith can
        /// check them.
        /// </summary>
        private string mSAccess;
        private string mSRGAccess;
        private string mSModifiedWriteValues;
        /// <summary>
        /// Builds the shared range regex once; mValuesMaxWidth starts at 0 until CompileFields sets
        /// it.
        /// </summary>
        public Field()
        {
            { if (mRangeRegex == null) { mRangeRegex = new Regex("([0-9]+)[:]([0-9]+)"); } }
            mValuesMaxWidth = 0;
        }
        /// <summary>
        /// Returns true when the name, long name, both range ends, the raw and parsed access
        /// values, the raw modifiedWriteValues and the value entries all match. mValuesCompiled and
        /// mValuesMaxWidth are not compared, so a compiled field and an uncompiled one can still
        /// match. A null other throws NullReferenceException.
        /// </summary>
        public bool CompareWith(Field other)
        {
            if (ShortName != other.ShortName)
            {
                return false;
            }
            if (mLongName != other.mLongName)
            {
                return false;
            }
            if (mUpperRange != other.mUpperRange)
            {
                return false;
            }
            if (mLowerRange != other.mLowerRange)
            {
                return false;
            }
            if (mSAccess != other.mSAccess)
            {
                return false;
            }
            if (mEAccess != other.mEAccess)
            {
                return false;
            }
            if (mSRGAccess != other.mSRGAccess)
            {
                return false;
            }
            if (mERGAccess != other.mERGAccess)
            {
                return false;
            }
            // Only the raw string is compared here; the enum is derived from it, so equal strings
            // imply equal enums.
            if (mSModifiedWriteValues != other.mSModifiedWriteValues)
            {
                return false;
            }
            // A null Values matches only a null Values. A Values object with null Items therefore
            // differs from a null Values, and two null Items arrays match each other.
            if (Values == null && other.Values == null)
            {
                return true;
            }
            else if (Values == null || other.Values == null)
            {
                return false;
            }
            else
            {
                FieldValuesEntry[] mItems = Values.Items;
                FieldValuesEntry[] oItems = other.Values.Items;
                if (mItems == null && oItems == null)
                {
                    return true;
                }
                else if (mItems == null || oItems == null)
                {
                    return false;
                }
                else
                {
                    // The comparison ignores order: the lengths must be equal and each entry needs
                    // an equal entry on the other side, checked in both directions. Duplicate
                    // counts are not compared, so entries [A,A,B] and [A,B,B] compare as equal.
                    if (mItems.Length != oItems.Length)
                    {
                        return false;
                    }
                    else
                    {
                        foreach (FieldValuesEntry mItem in mItems)
                        {
                            bool itemFoundInOther = false;
                            foreach (FieldValuesEntry oItem in oItems)
                            {
                                if (mItem.CompareWith(oItem))
                                {
                                    itemFoundInOther = true;
                                    break;
                                }
                            }
                            if (!itemFoundInOther)
                            {
                                return false;
                            }
                        }
                        foreach (FieldValuesEntry oItem in oItems)
                        {
                            bool itemFoundInM = false;
                            foreach (FieldValuesEntry mItem in mItems)
                            {
                                if (oItem.CompareWith(mItem))
                                {
                                    itemFoundInM = true;
                                    break;
                                }
                            }
                            if (!itemFoundInM)
                            {
                                return false;
                            }
                        }
                        return true;
                    }
                }
            }
        }
        /// <summary>
        /// Writes one line for the field to both the PH and PER outputs of wr; the access marker
        /// comments go to PH only. The line takes one of three shapes: a single-bit RW_EventFld
        /// event line, a hexmask line when there are no compiled values, or a bitfield command with
        /// its quoted value list. size_postfix is appended to the command name, and register_size
        /// decides whether hexmask needs an explicit size suffix.
        /// </summary>
        public void Write(PerfileXMLCompilationSettings settings, DoubleStreamWriter wr, string size_postfix, int register_size, int max_field_name_width, int max_field_value_width, ref int alignment)
        {
            string values_joined = null;
            switch (mEAccess)
            {
                case AccessType.RW_Special: wr.WriteToPHOnly("//! RW_Special\n"); break;
                case AccessType.W_Special: wr.WriteToPHOnly("//! W_Special\n"); break;
                default: break;
            }
            // Only single-bit event fields take this path; multi-bit RW_EventFld fields fall
            // through to the general path. For example, with bit 3, an empty postfix, ShortName
            // "IRQ", no long name and no compiled values, the line is: eventfld 0x00 3. "IRQ,"
            // "0,1". The long name is written whole here, not reduced to its first sentence.
            if (mEAccess == AccessType.RW_EventFld && mLowerRange == mUpperRange)
            {
                wr.WriteIndent();
                string cmd1 = "eventfld" + size_postfix + " 0x00 " + mLowerRange.ToString() + ". ";
                wr.WriteToPHOnly(cmd1);
                wr.WriteToPEROnly(cmd1);
                string s1;
                if (string.IsNullOrEmpty(mLongName))
                {
                    s1 = "";
                }
                else
                {
                    s1 = mLongName;
                }
                string textOut = "\"" + ShortName + "," + s1 + "\" \"";
                wr.WriteToPHOnly(textOut);
                wr.WriteToPEROnly(textOut);
                // Without compiled values the two states default to "0,1".
                if (mValuesCompiled == null)
                {
                    string val = "0,1";
                    wr.WriteToPHOnly(val);
                    wr.WriteToPEROnly(val);
                }
                else
                {
                    values_joined = string.Join(",", mValuesCompiled);
                    Utility.ReplaceCommasWithPlaceholder(ref values_joined);
                    wr.WriteToPHOnly(values_joined);
                    wr.WriteToPEROnly(values_joined);
                }
                string term = "\"";
                wr.WriteToPHOnly(term);
                wr.WriteToPEROnly(term);
            }
            else
            {
                if (mValuesCompiled == null)
                {
                    // Byte span of the field, computed as (upper-lower)/8+1. For bits 31..16 this
                    // is 15/8+1 = 2, which gives ".word " unless register_size is also 2, in which
                    // case only the postfix and a space are used. Spans wider than 4 bytes take
                    // ".quad ".
                    int full_size = (mUpperRange - mLowerRange) / 8 + 1;
                    string size;
                    if (register_size != full_size)
                    {
                        switch (full_size)
                        {
                            case 1: size = size_postfix + ".byte "; break;
                            case 2: size = size_postfix + ".word "; break;
                            case 3: size = size_postfix + ".tbyte "; break;
                            case 4: size = size_postfix + ".long "; break;
                            default: size = size_postfix + ".quad "; break;
                        }
                    }
                    else
                    {
                        size = size_postfix + " ";
                    }
                    wr.WriteIndent();
                    // For bits 31..16 with an empty postfix and the ".word " size this builds
                    // "hexmask.word 0x00 16.--31. 1. ".
                    string cmd1 = "hexmask" + size + "0x00 " + mLowerRange.ToString() + ".--" + mUpperRange.ToString() + ". 1. ";
                    wr.WriteToPHOnly(cmd1);
                    wr.WriteToPEROnly(cmd1);
                    string s1;
                    if (string.IsNullOrEmpty(mLongName))
                    {
                        s1 = "";
                    }
                    else
                    {
                        s1 = mLongName;
                    }
                    // Only the first sentence of the long name is kept, then it is cut to 254
                    // minus the short name's length; ShortName "CTRL", for example, leaves 250.
                    string textOut = Utility.GetFirstSentenceFromString(s1, true);
                    int available_width = 254 - ShortName.Length;
                    textOut = Utility.CutSentences(textOut, available_width);
                    string defOut = "\"" + ShortName + "," + textOut + "\"";
                    wr.WriteToPHOnly(defOut);
                    wr.WriteToPEROnly(defOut);
                }
                else
                {
                    // Precedence: oneToClear gives eventfld, otherwise read-only gives rbitfld,
                    // otherwise bitfld. Any label count other than 2^width then overrides all of
                    // these with abitfld, e.g. a field compiled from parsed states on the wide
                    // path.
                    string instructionName = "bitfld";
                    int numberOfStates = (1 << (mUpperRange - mLowerRange + 1));
                    if (mEModifiedWriteValues == ModifiedWriteValuesType.OneToClear)
                    {
                        instructionName = "eventfld";
                    }
                    else if (mERGAccess == RGAccessType.Read_Only)
                    {
                        instructionName = "rbitfld";
                    }
                    if (mValuesCompiled.Length != numberOfStates)
                    {
                        instructionName = "abitfld";
                    }
                    wr.WriteIndent();
                    // A single bit is printed as "lo. " and a range as "lo.--hi. ".
                    if (mUpperRange == mLowerRange)
                    {
                        string cmd1 = instructionName + size_postfix + " 0x00 " + mLowerRange.ToString() + ". ";
                        wr.WriteToPHOnly(cmd1);
                        wr.WriteToPEROnly(cmd1);
                    }
                    else
                    {
                        string cmd1 = instructionName + size_postfix + " 0x00 " + mLowerRange.ToString() + ".--" + mUpperRange.ToString() + ". ";
                        wr.WriteToPHOnly(cmd1);
                        wr.WriteToPEROnly(cmd1);
                    }
                    string s1;
                    if (string.IsNullOrEmpty(mLongName))
                    {
                        s1 = "";
                    }
                    else
                    {
                        s1 = mLongName;
                    }
                    string textOut = Utility.GetFirstSentenceFromString(s1, true);
                    int available_width = 254 - ShortName.Length;
                    textOut = Utility.CutSentences(textOut, available_width);
                    // The name text ends by opening the quoted value list. The labels are joined
                    // with commas and passed through Utility.ReplaceCommasWithPlaceholder before
                    // writing, and the closing quote follows.
                    string textLine = "\"" + ShortName + "," + textOut + "\" \"";
                    wr.WriteToPHOnly(textLine);
                    wr.WriteToPEROnly(textLine);
                    values_joined = string.Join(",", mValuesCompiled);
                    Utility.ReplaceCommasWithPlaceholder(ref values_joined);
                    wr.WriteToPHOnly(values_joined);
                    wr.WriteToPEROnly(values_joined);
                    string term = "\"";
                    wr.WriteToPHOnly(term);
                    wr.WriteToPEROnly(term);
                }
            }
            string eol = "\n";
            wr.WriteToPHOnly(eol);
            wr.WriteToPEROnly(eol);
            // Reports how far this field's value column falls short of the widest one, e.g. max 12
            // and mValuesMaxWidth 5 give 7.
            alignment = (max_field_value_width - mValuesMaxWidth);
        }
        /// <summary>
        /// Orders fields by their upper bit only, so two fields with the same upper bit compare as
        /// 0 whatever their lower bits. A non-Field argument throws InvalidCastException.
        /// </summary>
        public virtual int CompareTo(object o)
        {
            Field other = (Field)o;
            if (this.mUpperRange < other.mUpperRange)
                return -1;
            else if (this.mUpperRange > other.mUpperRange)
                return 1;
            else
                return 0;
        }
    }
    /// <summary>
    /// Holds the Field elements of one register and builds their value labels in CompileFields.
    /// </summary>
    [Serializable]
    public class RegisterFields
    {
        [XmlElement("Field")]
        public Field[] Items;
        /// <summary>
        /// This field has no XmlIgnore, so XmlSerializer reads and writes it as an element as well;
        /// nothing in this class reads it.
        /// </summary>
        public string[] sif_conds;
        public RegisterFields()
        {
        }
        /// <summary>
        /// Builds mValuesCompiled and mValuesMaxWidth for each field. Explicit Values entries come
        /// first, then states parsed from the long name, then plain numbers, formatted as settings
        /// choose. A field wider than maxBitfieldWidth gets a list only when states were parsed;
        /// otherwise its list stays null and Write uses hexmask. Items must not be null. On a
        /// second run, entries created from parsed states for narrow fields count as explicit
        /// entries.
        /// </summary>
        public void CompileFields(PerfileXMLCompilationSettings settings)
        {
            for (int item = 0; item < Items.Length; ++item)
            {
                Field field = Items[item];
                // For range 7:4, bitWidth is 4, hexDigits 1 and the format "0x{0:X1}"; a 5-bit
                // field needs 2 digits and gets "0x{0:X2}".
                int bitWidth = (1 + field.mUpperRange - field.mLowerRange);
                int partialDigit = ((bitWidth % 4 == 0) ? 0 : 1);
                int hexDigits = (bitWidth / 4) + partialDigit;
                string hexFormatString = string.Format("0x{{0:X{0}}}", hexDigits);
                field.mValuesCompiled = null;
                field.mValuesMaxWidth = 0;
                System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<ulong, string>> parsedBitDescriptions = null;
                bool copyToValues = false;
                // States are parsed only when the setting is on, a long name exists and the field
                // has no explicit value entries.
                if (settings.extractStatesFromDescriptions &&
                    field.mLongName != null && (field.Values == null || field.Values.Items == null))
                {
                    // DoesDescriptionContainStates takes its argument by ref, so it works on a
                    // copy and mLongName is left as it is; extraction then reads the original long
                    // name.
                    string tmpLongName = field.mLongName;
                    if (Utility.DoesDescriptionContainStates(ref tmpLongName))
                    {
                        parsedBitDescriptions = Utility.ExtractStatesFromDescription(field.mLongName, bitWidth);
                        // A result with fewer than two states is discarded, and the field is
                        // treated as having none.
                        if (parsedBitDescriptions.Count >= 2)
                        {
                            if (field.Values == null)
                                field.Values = new FieldValues();
                            copyToValues = true;
                        }
                        else
                            parsedBitDescriptions = null;
                    }
                }
                // Narrow path: each of the 2^width states gets its own label.
                if (bitWidth <= settings.maxBitfieldWidth)
                {
                    if (copyToValues)
                    {
                        // Builds a full table of 2^width entries with Values 0..n-1 and
                        // Description "?", then lets each parsed state overwrite its entry with a
                        // formatted key prefix. For a 2-bit field in Hexadecimal, state
                        // (3,"Enabled") becomes "0x3: Enabled". Each state key must be below
                        // 2^width, or the index is out of range.
                        int bitRangeLength = (1 << bitWidth);
                        field.Values.Items = new FieldValuesEntry[bitRangeLength];
                        for (int i = 0; i < bitRangeLength; ++i)
                        {
                            field.Values.Items[i] = new FieldValuesEntry();
                            field.Values.Items[i].Value = i.ToString();
                            field.Values.Items[i].Description = "?";
                        }
                        foreach (System.Collections.Generic.KeyValuePair<ulong, string> state in parsedBitDescriptions)
                        {
                            string value = null;
                            switch (settings.bitfieldValuesFormat)
                            {
                                case PerfileXMLCompilationSettings.BitFieldValuesFormat.Integer: value = state.Key.ToString(); break;
                                case PerfileXMLCompilationSettings.BitFieldValuesFormat.Hexadecimal: value = string.Format(hexFormatString, state.Key); break;
                                case PerfileXMLCompilationSettings.BitFieldValuesFormat.Binary: value = ConvertIntToBinaryString((int)state.Key, bitWidth); break;
                                default: break;
                            }
                            field.Values.Items[(int)state.Key].Description = value + ": " + state.Value;
                        }

                    }
                    if (field.Values != null && field.Values.Items != null)
                    {
                        // Sorting by mValue is what makes the BinarySearch calls below valid. If
                        // two entries share a value, the search may land on either of them.
                        Array.Sort(field.Values.Items);
                        uint numberOfValues = 1u << bitWidth;
                        field.mValuesCompiled = new string[numberOfValues];
                        FieldValuesEntry fakeValue = new FieldValuesEntry();
                        PerfileXMLCompilationSettings.BitFieldValuesFormat valuesFormat = settings.bitfieldValuesFormat;
                        // Forcing Integer here means states without an entry get "?" instead of a
                        // formatted number.
                        if (settings.leaveEmptyValuesInteadOfDefaultInBitFields)
                        {
                            valuesFormat = PerfileXMLCompilationSettings.BitFieldValuesFormat.Integer;
                        }
                        switch (valuesFormat)
                        {
                            // In this branch a missing state gets "?" and does not count toward
                            // the width.
                            case PerfileXMLCompilationSettings.BitFieldValuesFormat.Integer:
                                {
                                    field.mValuesMaxWidth = 0;
                                    for (uint i = 0; i < numberOfValues; ++i)
                                    {
                                        fakeValue.mValue = i;
                                        int index = Array.BinarySearch(field.Values.Items, fakeValue);
                                        if (index >= 0)
                                        {
                                            if (settings.DontUseFieldsValuesName)
                                            {
                                                field.mValuesCompiled[i] = i.ToString();
                                                field.mValuesMaxWidth = Math.Max(field.mValuesMaxWidth, i.ToString().Length);
                                            }
                                            else
                                            {
                                                // A description with a colon keeps its prefix before
                                                // the first colon, reduces the rest to its first
                                                // sentence and rejoins the two with ": ". The result
                                                // is then cut to 50 characters.
                                                string value = field.Values.Items[index].mDescription;
                                                if (value.Contains(":"))
                                                {
                                                    int colonIndex = value.IndexOf(':');
                                                    string prefix = value.Substring(0, colonIndex);
                                                    value = value.Substring(colonIndex + 1);
                                                    value = Utility.GetFirstSentenceFromString(value, false);
                                                    value = prefix + ": " + value;
                                                }
                                                value = Utility.CutSentences(value, 50);
                                                field.mValuesCompiled[i] = value;
                                                field.mValuesMaxWidth = Math.Max(field.mValuesMaxWidth, field.mValuesCompiled[i].Length);
                                            }
                                        }
                                        else
                                        {
                                            field.mValuesCompiled[i] = "?";
                                        }
                                    }
                                }
                                break;
                            case PerfileXMLCompilationSettings.BitFieldValuesFormat.Hexadecimal:
                                {
                                    int mod4 = ((bitWidth % 4) == 0) ? 0 : 1;
                                    // Width of a hex label including "0x", e.g. 5 bits give 1+1+2
                                    // = 4, the length of "0x1F".
                                    int hexLength = mod4 + (bitWidth / 4) + 2;
                                    field.mValuesMaxWidth = 0;
                                    for (uint i = 0; i < numberOfValues; ++i)
                                    {
                                        fakeValue.mValue = i;
                                        int index = Array.BinarySearch(field.Values.Items, fakeValue);
                                        if (index >= 0)
                                        {
                                            if (settings.DontUseFieldsValuesName)
                                            {
                                                // With DontUseFieldsValuesName the state's number is
                                                // used even when an entry exists.
                                                field.mValuesCompiled[i] = string.Format(hexFormatString, i);
                                                field.mValuesMaxWidth = Math.Max(field.mValuesMaxWidth, hexLength);
                                            }
                                            else
                                            {
                                                string value = field.Values.Items[index].mDescription;
                                                if (value.Contains(":"))
                                                {
                                                    int colonIndex = value.IndexOf(':');
                                                    string prefix = value.Substring(0, colonIndex);
                                                    value = value.Substring(colonIndex + 1);
                                                    value = Utility.GetFirstSentenceFromString(value, false);
                                                    value = prefix + ": " + value;
                                                }
                                                value = Utility.CutSentences(value, 50);
                                                field.mValuesCompiled[i] = value;
                                                field.mValuesMaxWidth = Math.Max(field.mValuesMaxWidth, field.mValuesCompiled[i].Length);
                                            }
                                        }
                                        else
                                        {
                                            // A state without an entry gets its plain hex number.
                                            field.mValuesCompiled[i] = string.Format(hexFormatString, i);
                                            field.mValuesMaxWidth = Math.Max(field.mValuesMaxWidth, hexLength);
                                        }
                                    }
                                }
                                break;
                            case PerfileXMLCompilationSettings.BitFieldValuesFormat.Binary:
                                {
                                    // Binary labels are always bitWidth digits long, so that is
                                    // their width.
                                    field.mValuesMaxWidth = 0;
                                    for (uint i = 0; i < numberOfValues; ++i)
                                    {
                                        fakeValue.mValue = i;
                                        int index = Array.BinarySearch(field.Values.Items, fakeValue);
                                        if (index >= 0)
                                        {
                                            if (settings.DontUseFieldsValuesName)
                                            {
                                                field.mValuesCompiled[i] = ConvertIntToBinaryString((int)i, bitWidth);
                                                field.mValuesMaxWidth = Math.Max(field.mValuesMaxWidth, bitWidth);
                                            }
                                            else
                                            {
                                                string value = field.Values.Items[index].mDescription;
                                                if (value.Contains(":"))
                                                {
                                                    int colonIndex = value.IndexOf(':');
                                                    string prefix = value.Substring(0, colonIndex);
                                                    value = value.Substring(colonIndex + 1);
                                                    value = Utility.GetFirstSentenceFromString(value, false);
                                                    value = prefix + ": " + value;
                                                }
                                                value = Utility.CutSentences(value, 50);
                                                field.mValuesCompiled[i] = value;
                                                field.mValuesMaxWidth = Math.Max(field.mValuesMaxWidth, field.mValuesCompiled[i].Length);
                                            }
                                        }
                                        else
                                        {
                                            field.mValuesCompiled[i] = ConvertIntToBinaryString((int)i, bitWidth);
                                            field.mValuesMaxWidth = Math.Max(field.mValuesMaxWidth, bitWidth);
                                        }
                                    }
                                }
                                break;
                            default: break;
                        }
                    }
                    else
                    {
                        // Fallback when there are no entries at all: every state is labelled by
                        // its number, or left empty if the setting asks for that.
                        uint numberOfValues = 1u << bitWidth;
                        field.mValuesCompiled = new string[numberOfValues];
                        // Empty labels give a width of 0.
                        if (settings.leaveEmptyValuesInteadOfDefaultInBitFields)
                        {
                            field.mValuesMaxWidth = 0;
                            for (uint i = 0; i < numberOfValues; ++i)
                            {
                                field.mValuesCompiled[i] = "";
                            }
                        }
                        else
                        {
                            switch (settings.bitfieldValuesFormat)
                            {
                                case PerfileXMLCompilationSettings.BitFieldValuesFormat.Integer:
                                    {
                                        // Width of the largest number, e.g. 4 bits: "15" gives 2.
                                        field.mValuesMaxWidth = (numberOfValues - 1).ToString().Length;
                                        for (uint i = 0; i < numberOfValues; ++i)
                                        {
                                            field.mValuesCompiled[i] = i.ToString();
                                        }
                                    }
                                    break;
                                case PerfileXMLCompilationSettings.BitFieldValuesFormat.Hexadecimal:
                                    {
                                        int mod4 = ((bitWidth % 4) == 0) ? 0 : 1;
                                        // Hex width including "0x", e.g. 4 bits give 0+1+2 = 3 for
                                        // "0xF".
                                        field.mValuesMaxWidth = mod4 + (bitWidth / 4) + 2;
                                        for (uint i = 0; i < numberOfValues; ++i)
                                        {
                                            field.mValuesCompiled[i] = string.Format(hexFormatString, i);
                                        }
                                    }
                                    break;
                                case PerfileXMLCompilationSettings.BitFieldValuesFormat.Binary:
                                    {
                                        field.mValuesMaxWidth = bitWidth;
                                        for (uint i = 0; i < numberOfValues; ++i)
                                        {
                                            field.mValuesCompiled[i] = ConvertIntToBinaryString((int)i, bitWidth);
                                        }
                                    }
                                    break;
                                default: break;
                            }
                        }
                    }
                }
                else if (copyToValues)
                {
                    // Wide field with parsed states: Items is cleared and the list holds only the
                    // parsed states, not 2^width entries, so unless the counts happen to match,
                    // Write chooses abitfld.
                    field.Values.Items = null;
                    field.mValuesCompiled = new string[parsedBitDescriptions.Count];
                    for (int i = 0; i < parsedBitDescriptions.Count; ++i)
                    {
                        string value = null;
                        switch (settings.bitfieldValuesFormat)
                        {
                            case PerfileXMLCompilationSettings.BitFieldValuesFormat.Integer: value = parsedBitDescriptions[i].Key.ToString(); break;
                            case PerfileXMLCompilationSettings.BitFieldValuesFormat.Hexadecimal: value = string.Format(hexFormatString, parsedBitDescriptions[i].Key); break;
                            case PerfileXMLCompilationSettings.BitFieldValuesFormat.Binary: value = ConvertIntToBinaryString((int)parsedBitDescriptions[i].Key, bitWidth); break;
                            default: break;
                        }
                        // Each label is "0x<hex key>=<key in chosen format>: " followed by the
                        // first sentence of the text, cut so the whole stays near 50 characters.
                        // For an 8-bit field, key 5 in Integer gives "0x05=5: ", which is 8
                        // characters and leaves 42.
                        string firstColumn = string.Format(hexFormatString, parsedBitDescriptions[i].Key) + "=" + value + ": ";
                        string secondColumn = parsedBitDescriptions[i].Value;
                        secondColumn = Utility.GetFirstSentenceFromString(secondColumn, false);
                        int available_width = 50 - firstColumn.Length;
                        secondColumn = Utility.CutSentences(secondColumn, available_width);
                        field.mValuesCompiled[i] = firstColumn + secondColumn;
                    }
                    // The width is counted as a hex value with "0x", not as the length of these
                    // labels.
                    int mod4 = ((bitWidth % 4) == 0) ? 0 : 1;
                    field.mValuesMaxWidth = (bitWidth / 4) + mod4 + 2;
                }
                else
                {
                    // Wide field without states: the list stays null, so Write uses hexmask. The
                    // width is two hex digits per whole byte, e.g. 12 bits need 2 bytes and give
                    // 4; more than 4 bytes give 16.
                    int mod8 = ((bitWidth % 8) == 0) ? 0 : 1;
                    int bytesNeeded = ((bitWidth / 8) + mod8);
                    switch (bytesNeeded)
                    {
                        case 1: field.mValuesMaxWidth = 2; break;
                        case 2: field.mValuesMaxWidth = 4; break;
                        case 3: field.mValuesMaxWidth = 6; break;
                        case 4: field.mValuesMaxWidth = 8; break;
                        default: field.mValuesMaxWidth = 16; break;
                    }
                }
            }
        }
        /// <summary>
        /// Most significant bit first, exactly width digits, and bits above width are ignored:
        /// (5,4) gives "0101" and (5,2) gives "01". A width of 0 returns null.
        /// </summary>
        public static string ConvertIntToBinaryString(int input, int width)
        {
            string Result = null;
            for (int i = width - 1; i >= 0; i--)
            {
                Result += ((input >> i) & 1) != 0 ? "1" : "0";
            }
            return Result;
        }
        /// <summary>
        /// Pads the value with spaces on both sides, e.g. ("ab",1,2) gives " ab  ".
        /// </summary>
        private string BoxWithSpaces(string value, int left, int right)
        {
            StringBuilder builder = new StringBuilder(value);
            builder.Insert(0, " ", left);
            builder.Append(' ', right);
            return builder.ToString();
        }
    }
    /// <summary>
    /// Wrapper that gives the Entry elements of a Values element their own array.
    /// </summary>
    [Serializable]
    public class FieldValues
    {
        [XmlElement("Entry")]
        public FieldValuesEntry[] Items;
        public FieldValues()
        {
        }
    }
    /// <summary>
    /// One named state of a field. The serializer uses the Value and Description properties, while
    /// CompileFields sorts and searches directly on the mValue and mDescription fields behind them.
    /// </summary>
    [Serializable]
    public class FieldValuesEntry : IComparable
    {
        [XmlIgnore]
        public string mDescription;
        [XmlIgnore]
	    public uint mValue;

        public FieldValuesEntry()
        {

        }

        /// <summary>
        /// Exact match of both the number and the description; a null other throws
        /// NullReferenceException.
        /// </summary>
        public bool CompareWith(FieldValuesEntry other)
        {
            if (mValue != other.mValue)
            {
                return false;
            }
            if (!(mDescription == other.mDescription))
            {
                return false;
            }
            /* All compared identical */
            return true;
        }
        /// <summary>
        /// Decimal text only: uint.Parse throws FormatException on "0x3" and OverflowException on
        /// "-1". The getter writes plain decimal, so "007" reads back as "7".
        /// </summary>
        [XmlElement("Value")]
        public string Value
        {
            get
            {
                return mValue.ToString();
            }
            set
            {
                mValue = uint.Parse(value);
            }
        }
        /// <summary>
        /// Strips "$" in the same way as Field.LongName.
        /// </summary>
        [XmlElement("Description")]
        public string Description
        {
            set
            {
                mDescription = value.Replace("$", "");
            }
            get
            {
                return mDescription;
            }
        }
        /// <summary>
        /// Orders entries by mValue alone. Array.Sort and Array.BinarySearch in CompileFields rely
        /// on this, comparing a probe entry that has only mValue set.
        /// </summary>
        public virtual int CompareTo(object o)
        {
            FieldValuesEntry other = (FieldValuesEntry)o;
            if (mValue < other.mValue)
                return -1;
            else if (mValue > other.mValue)
                return 1;
            else
                return 0;
        }
    }
    /// <summary>
    /// Wrapper that gives the Register elements their own array.
    /// </summary>
    [Serializable]
    public class Registers
    {
        [XmlElement("Register")]
        public Register[] Items;
        public Registers()
        {
        }
    }
    /// <summary>
    /// Node of the subsystem tree. Items keeps document order and holds a SubSystem for each
    /// "SubSystem" element and a SubSystemContainer for each "Module" element, so readers must
    /// check the type of each item.
    /// </summary>
    [Serializable]
    public class SubSystem
    {
        private string _Name;
        [XmlElement("SubSystem", typeof(SubSystem))]
        [XmlElement("Module", typeof(SubSystemContainer))]
        public object[] Items;
        [XmlAttribute("Name")]
        public string Name
        {
            set
            {
                // Commas become underscores, e.g. "A,B" is stored as "A_B".
                _Name = value.Replace(",", "_");
            }
            get
            {
                return _Name;
            }
        }
        /// <summary>
        /// Not serialized; the constructor starts them as empty and zero.
        /// </summary>
        [XmlIgnore]
        public string sifCondition;
        [XmlIgnore]
        public int sifElements;
        public SubSystem()
        {
            sifCondition = "";
            sifElements = 0;
        }
    }
}
