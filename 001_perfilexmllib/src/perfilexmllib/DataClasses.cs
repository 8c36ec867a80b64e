/*
 * Defines the XML-serializable model of a module: a module holds a tree of slices, where each
 * SubModule lists nested SubModules and SubModuleContainer leaves, and each container holds
 * registers with fields. Property setters turn hex offset strings, decimal sizes and access names
 * into numeric fields during deserialization, and the getters format them back. Comparison runs
 * top-down: Module.Compare checks the name prefix, then CompareContents walks the slice tree
 * through SubModule.CompareWith and SubModuleContainer.CompareWith down to Register.CompareWith.
 * Module also gathers bracket-indexed slices into repeat groups with offsets relative to the first
 * one, and estimates how many field columns fit in one output row.
 */
using System;
using System.Globalization;
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

#pragma warning disable CS0168
#pragma warning disable CS3001
#pragma warning disable CS3002
#pragma warning disable CS3009

[assembly: CLSCompliant(true)]
namespace perfilexmllib
{
    // Data classes to encapsulate XML data
    [Serializable] public partial class Module
    {
        [XmlElement("id")]                  public string         id;
        [XmlElement("ShortName")]           public string         ShortName;
        [XmlElement("DerivedFrom")]         public string         DerivedFrom;
        [XmlElement("LongName")]            public string         LongName;
        /// <summary>
        /// Root of the slice tree; CompareContents walks it and CompileAndWrite hands it on,
        /// although its XML element is named Slices.
        /// </summary>
        [XmlElement("Slices")]              public SubModule SubModules;

        /// <summary>
        /// Both arguments must begin with a two-character prefix such as "0x", which is skipped,
        /// and the rest is parsed as hex. For example, "0x10" and "0x0F" give 16 + 15 = 31,
        /// returned as "0x1F". Text that is not hex after the prefix makes Parse throw.
        /// </summary>
        public String AddAddresses (String left, String right)
        {
            UInt64 lsum = UInt64.Parse (left.Substring (2), NumberStyles.HexNumber) + UInt64.Parse (right.Substring (2), NumberStyles.HexNumber);
            // {0:X} writes uppercase hex digits with no leading zeros.
            return string.Format ("0x{0:X}", lsum);
        }

        // comparison operators
        public Boolean Compare (Module another)
        {
            // compares the name and ignore the 0xnnnn at the end of the name
            Regex namePattern = new Regex (@"^.*[A-Za-z_]", RegexOptions.CultureInvariant);
            // The greedy pattern keeps everything up to and including the last letter or
            // underscore, so "UART_3" gives "UART_" and "TIMER12" gives "TIMER". A name with no
            // letter or underscore fails to match and yields an empty Value.
            Match thisNameMatch = namePattern.Match (ShortName);
            Match otherNameMatch = namePattern.Match (another.ShortName);
            // Only the prefixes must agree, so modules whose names differ only in trailing digits
            // still go on to the content check.
            if (thisNameMatch.Value != otherNameMatch.Value)
            {
                return false;
            }
            return CompareContents (another);
        }

        /// <summary>
        /// Compares the two slice trees position by position, so the same slices in another order
        /// compare unequal. Here only the top-level Items arrays are null-checked: null on both
        /// sides counts as equal, and null on one side as unequal.
        /// </summary>
        public Boolean CompareContents (Module another)
        {
            // check empty or null modules
            if (ReferenceEquals (this, another))
                return true;
            SubModule thisSubModules = SubModules;

            if (thisSubModules.Items == null && another.SubModules.Items == null)
                return true;
            if (thisSubModules.Items == null)
                return false;
            if (another.SubModules.Items == null)
                return false;

            // check limits
            int thisSubModulesCount = thisSubModules.Items.Length;
            int otherSubModulesCount = another.SubModules.Items.Length;
            // A different number of top-level slices ends the comparison before any slice is
            // inspected.
            if (thisSubModulesCount != otherSubModulesCount)
                return false;

            // Each pair must be of the same kind. Two containers go to
            // SubModuleContainer.CompareWith and two nested SubModules go to
            // SubModule.CompareWith.
            for (int i = 0; i < thisSubModules.Items.Length; i++)
            {
                // compare contents of each slice; a plain slice is compared as a slice
                if (thisSubModules.Items [i].GetType () == typeof (SubModuleContainer) && another.SubModules.Items [i].GetType () == typeof (SubModuleContainer))
                {
                    if (((SubModuleContainer)thisSubModules.Items [i]).CompareWith ((SubModuleContainer)another.SubModules.Items [i]) == false)
                        return false;
                    continue;
                }
                // Reached only when the pair is not two containers; exact type checks reject a
                // mixed pair, such as a container facing a SubModule.
                if (thisSubModules.Items [i].GetType () != typeof (SubModule) || another.SubModules.Items [i].GetType () != typeof (SubModule))
                    return false;
                SubModule d1 = (SubModule)thisSubModules.Items [i];
                SubModule d2 = (SubModule)another.SubModules.Items [i];

                if (d1.CompareWith (d2) == false)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Wraps the PER and PH writers in one DoubleStreamWriter and starts
        /// CompileAndWriteSubModules at this module's slice root with depth deep, both flags false
        /// and the last two arguments null. The two raw writers are passed along as well.
        /// </summary>
        public void CompileAndWrite (PerfileXMLCompilationSettings settings, StreamWriter PER, StreamWriter PH, string merged_modules_sif_condition, int deep)
        {
            DoubleStreamWriter  doubleWriter  = new DoubleStreamWriter(PER, PH);
            CompileAndWriteSubModules (doubleWriter, SubModules, settings, PER, PH, merged_modules_sif_condition, deep, false, false, null, null);
        }

        /// <summary>
        /// The ref arguments carry state between calls: the current and previous slice, the repeat
        /// flag and the open index and offset lists.
        /// </summary>
        public void setRepeatableInModules (PerfileXMLCompilationSettings settings, SubModule slices, ref SubModule slice, string r_brackets, ref SubModule previous_slice, ref List<string> another_repeat_argument_index, Regex r_name, List<KeyValuePair<string, List<string>>> repeat_argument_index, List<KeyValuePair<string, List<string>>> repeat_argument_group_offset, ref List<string> another_repeat_argument_group_offset, ref bool is_repeat)
        {
            // Set from the first container offset met during this call, across all slices, so
            // every group offset recorded below is relative to the first repeated slice scanned,
            // not to the start of its own group.
            string first_offset = null;

            // Grouping runs only when repeat commands are enabled, the slice list has more than
            // one item and no run was open on entry; otherwise only the final block of the method
            // can add anything.
            if (settings.useRepeatCommands)
            {
                int numberOfItemsInSlices = slices.Items.Length;
                if (numberOfItemsInSlices > 1 && !is_repeat)
                {
                    for (int i = 0; i < slices.Items.Length; i++)
                    {
                        // Containers at this level are skipped. Only SubModule slices take part in
                        // grouping, and slice ends up holding the last one seen.
                        if (slices.Items [i].GetType () == typeof (SubModule))
                        {
                            var item = (SubModule)slices.Items [i];
                            slice = item;

                            // the name of module have numbers within brackets []
                            if (Regex.IsMatch (item.Name, r_brackets))
                            {
                                // get the repeat group name, remove numbers within brackets []
                                if (previous_slice != null)
                                {
                                    // if current repeat module has a name diferent from the last one or the length of args add to the last repeat group
                                    if (another_repeat_argument_index.Count > 19999 ||
                                        r_name.Match(previous_slice.Name).Value != r_name.Match(slice.Name).Value)
                                    {
                                        // A group is closed when the r_name prefix changes or the
                                        // open index list already holds more than 19999 entries.
                                        // The finished lists are stored under the previous slice's
                                        // prefix and fresh lists replace them, and the caller sees
                                        // the new lists through the ref arguments.
                                        repeat_argument_index.Add (
                                            new KeyValuePair<string, List<string>>(
                                                r_name.Match(previous_slice.Name).Value,
                                            another_repeat_argument_index
                                            )
                                        );
                                        repeat_argument_group_offset.Add (
                                            new KeyValuePair<string, List<string>>(
                                                r_name.Match(previous_slice.Name).Value,
                                            another_repeat_argument_group_offset
                                            )
                                        );

                                        another_repeat_argument_group_offset = new List<string>();
                                        another_repeat_argument_index = new List<string>();
                                    }
                                }

                                // From here a run counts as open. Nothing in this method clears
                                // is_repeat, so later slices without brackets only close groups
                                // and never become single-slice entries.
                                is_repeat = true;
                                // r_brackets must define a group named "number"; its captured text
                                // is stored as a string, not as a parsed integer.
                                another_repeat_argument_index.Add(Regex.Match(slice.Name, r_brackets).Groups["number"].Value);

                                // get offset between group and first repeat module
                                for (int j = 0; j < slice.Items.Length; j++)
                                {
                                    // Only the slice's first item (j == 0) produces an offset
                                    // entry. A container at a later position can still set
                                    // first_offset but adds nothing.
                                    if (slice.Items[j].GetType() == typeof(SubModuleContainer))
                                    {
                                        SubModuleContainer submodule_slice = (SubModuleContainer)slice.Items[j];

                                        // first_offset is assigned once per call, so only the very
                                        // first container seen becomes the base.
                                        if (first_offset == null)
                                        {
                                            first_offset = submodule_slice.offset;
                                        }

                                        if (j == 0)
                                        {
                                            // Convert.ToInt32 with base 16 accepts the "0x" prefix
                                            // that the offset getter writes.
                                            int offset_difference = Convert.ToInt32(submodule_slice.offset, 16) - Convert.ToInt32(first_offset, 16);
                                            // The digit count is the offset string's length,
                                            // prefix included, divided by four and rounded up.
                                            // "0x140" has 5 characters, giving 2, so the format
                                            // becomes "0x{0:X2}". Trace: a first slice at 0x100
                                            // records "0x00", and the next at 0x140 records
                                            // "0x40".
                                            int offset_digits = submodule_slice.offset.Length / 4 + (submodule_slice.offset.Length % 4 == 0 ? 0 : 1);
                                            string offset_format = string.Format("0x{{0:X{0}}}", offset_digits);
                                            another_repeat_argument_group_offset.Add(string.Format(offset_format, offset_difference));
                                            // Leaves the item scan, so each slice adds at most one
                                            // offset entry.
                                            break;
                                        }
                                    }
                                    else if (slice.Items[j].GetType() == typeof(SubModule))
                                    {
                                        var submodule = (SubModule)slice.Items[j];
                                        // A nested SubModule contributes the offset of its own
                                        // first item, cast to SubModuleContainer; after that the
                                        // arithmetic is the same as in the container case.
                                        if (submodule.Items != null)
                                        {

                                            // The offset comes from the first item of the nested
                                            // slice.
                                            SubModuleContainer subcontainer_new = (SubModuleContainer)submodule.Items[0];

                                            if (first_offset == null)
                                            {
                                                first_offset = subcontainer_new.offset;
                                            }

                                            if (j == 0)
                                            {
                                                int offset_difference = Convert.ToInt32(subcontainer_new.offset, 16) - Convert.ToInt32(first_offset, 16);
                                                int offset_digits = subcontainer_new.offset.Length / 4 + (subcontainer_new.offset.Length % 4 == 0 ? 0 : 1);
                                                string offset_format = string.Format("0x{{0:X{0}}}", offset_digits);
                                                another_repeat_argument_group_offset.Add(string.Format(offset_format, offset_difference));
                                                break;
                                            }
                                        }
                                        else if (previous_slice != null)
                                        {
                                            // A nested SubModule with no items closes the open
                                            // group under the previous slice's prefix, including
                                            // the index this slice has just added.
                                            repeat_argument_index.Add (
                                                new KeyValuePair<string, List<string>>(
                                                    r_name.Match(previous_slice.Name).Value,
                                                    another_repeat_argument_index
                                                )
                                            );
                                            repeat_argument_group_offset.Add (
                                                new KeyValuePair<string, List<string>>(
                                                    r_name.Match(previous_slice.Name).Value,
                                                    another_repeat_argument_group_offset
                                                )
                                            );

                                            // New lists are started so that later Add calls do not
                                            // alter the lists already stored in the group
                                            // collections.
                                            another_repeat_argument_group_offset = new List<string>();
                                            another_repeat_argument_index = new List<string>();
                                        }
                                    }
                                }
                            }
                            // if is not a repeat module
                            else
                            {
                                // last module was a repeat module
                                if (is_repeat)
                                {
                                    // if is the first module or last repeat module is diferent from current slice that is not match to REGEX pattern, add the last group in repeat_argument_index
                                    if (previous_slice != null)
                                    {
                                        // if current repeat module has a name diferent from the last one or the length of args add to the last repeat group
                                        if (another_repeat_argument_index.Count > 19999 ||
                                            r_name.Match(previous_slice.Name).Value != r_name.Match(slice.Name).Value)
                                        {
                                            // A plain slice after an open run closes the group
                                            // under the same rules as bracketed slices: a prefix
                                            // change or more than 19999 indices.
                                            repeat_argument_index.Add (
                                                new KeyValuePair<string, List<string>> (
                                                    r_name.Match(previous_slice.Name).Value,
                                                another_repeat_argument_index
                                                )
                                            );
                                            repeat_argument_group_offset.Add (
                                                new KeyValuePair<string, List<string>>(
                                                    r_name.Match(previous_slice.Name).Value,
                                                another_repeat_argument_group_offset
                                                )
                                            );

                                            another_repeat_argument_group_offset = new List<string>();
                                            another_repeat_argument_index = new List<string>();
                                        }
                                    }
                                }
                                if (!is_repeat)
                                {
                                    if (!string.IsNullOrEmpty(slice.Name))
                                    {
                                        // While no run is open, each named plain slice is recorded
                                        // as its own entry with whatever the open lists hold, and
                                        // fresh lists are started afterwards.
                                        repeat_argument_index.Add(
                                            new KeyValuePair<string, List<string>>(
                                                r_name.Match(slice.Name).Value,
                                            another_repeat_argument_index
                                            )
                                        );
                                        repeat_argument_group_offset.Add (
                                            new KeyValuePair<string, List<string>>(
                                                r_name.Match(slice.Name).Value,
                                            another_repeat_argument_group_offset
                                            )
                                        );

                                        another_repeat_argument_group_offset = new List<string>();
                                        another_repeat_argument_index = new List<string>();
                                    }
                                }
                            }

                            // save previous slice value to compare with the next slice
                            if (is_repeat)
                            {
                                // previous_slice only advances once a run is open, so the prefix
                                // check compares against the last slice seen since the first
                                // bracketed one.
                                previous_slice = slice;
                            }
                        }

                    }

                    // last element of XML tree
                    if (is_repeat && !string.IsNullOrEmpty(slice.Name))
                    {
                        // After the scan, the open group is stored under the last SubModule's
                        // prefix whenever a run opened, even if that last slice had no brackets.
                        repeat_argument_index.Add(
                            new KeyValuePair<string, List<string>>(
                                r_name.Match(slice.Name).Value,
                            another_repeat_argument_index
                            )
                        );
                        repeat_argument_group_offset.Add(
                            new KeyValuePair<string, List<string>>(
                                r_name.Match(slice.Name).Value,
                            another_repeat_argument_group_offset
                            )
                        );

                        another_repeat_argument_group_offset = new List<string>();
                        another_repeat_argument_index = new List<string>();
                    }
                }
            }

            // add last repeat group
            if (another_repeat_argument_index.Count > 1 && is_repeat)
            {
                // Just after the flush above the list is empty, so this fires only when that flush
                // did not run. Examples are a grouping block skipped because is_repeat was already
                // true on entry, or a last slice with an empty name. A single pending index is not
                // added.
                repeat_argument_index.Add(
                    new KeyValuePair<string, List<string>>(
                        r_name.Match(slice.Name).Value,
                        another_repeat_argument_index
                    )
                );
                repeat_argument_group_offset.Add(
                    new KeyValuePair<string, List<string>>(
                        r_name.Match(slice.Name).Value,
                        another_repeat_argument_group_offset
                    )
                );

                another_repeat_argument_group_offset = new List<string>();
                another_repeat_argument_index = new List<string>();
            }
        }

        /// <summary>
        /// Returns how many field columns fit in one row. The widest register name plus the widest
        /// value width form the fixed part, then column widths are added widest first until the row
        /// passes 180 minus deep characters. If every column fits, 99 is returned.
        /// </summary>
        public int setMaximumNumberOfColumnsInRowForThisModule (List<SubModuleContainer> subModuleContainer, int deep)
        {
            int maxRegisterFields = 0;
            int MaxValueBitCnt = 0;
            foreach (var sc in subModuleContainer)
            {
                foreach (var r in sc.registers.Items)
                {
                    if (r.ShortName.Length + 1 > maxRegisterFields)
                        maxRegisterFields = r.ShortName.Length + 1;
                    // The value width is twice (size + 2), so a 32-bit register gives 68; size is
                    // the decimal string from the Register size property.
                    if ((Convert.ToInt64(r.size) + 2) * 2 > MaxValueBitCnt)
                        MaxValueBitCnt = (int)((Convert.ToInt64(r.size) + 2) * 2);
                }
            }
            int max_columns = 99 ;
            // Deeper nesting leaves less room: deep is subtracted one-for-one from the
            // 180-character limit.
            int maxRowWidth = 180 - deep;
            int maxFieldCount = 0;
            List<KeyValuePair<int, int>> listFieldNameLength = new List<KeyValuePair<int, int>>();
            List<KeyValuePair<int, int>> listFieldValueBitCnt = new List<KeyValuePair<int, int>>();

            int rowWidth = MaxValueBitCnt + maxRegisterFields;

            // scan for lengths
            foreach (var subModule in subModuleContainer)
            {
                foreach (var register in subModule.registers.Items)
                {
                    // fieldNumber restarts for every register, so a field's position is its index
                    // within its own register, and the positions from all registers are pooled.
                    int fieldNumber=0;
                    if (register.Fields != null)
                        foreach (var field in register.Fields.Items)
                        {
                            listFieldNameLength.Add(new KeyValuePair<int, int>(fieldNumber, field.ShortName.Length));
                            listFieldValueBitCnt.Add(new KeyValuePair<int, int>(fieldNumber, field.mValuesMaxWidth));
                            fieldNumber++;
                            // The largest field count in any register is the number of column
                            // positions.
                            maxFieldCount = fieldNumber > maxFieldCount ? fieldNumber : maxFieldCount;
                        }
                }
            }

            // get maximum width for each column
            int i;
            int W=0, V=0;
            List<int> listColWidth = new List<int>();

            // For each position, the widest name and the widest value found at that position in
            // any register are added together, plus 4.
            for (i=0; i<maxFieldCount; i++)
            {
                W = 0; V = 0;
                for (int j=0; j<listFieldNameLength.Count; j++)
                {
                    if (listFieldNameLength[j].Key == i)
                        if (listFieldNameLength[j].Value > W)
                            W = listFieldNameLength[j].Value;
                    if (listFieldValueBitCnt[j].Key == i)
                        if (listFieldValueBitCnt[j].Value > V)
                            V = listFieldValueBitCnt[j].Value;
                }
                int m = W+V+4;
                listColWidth.Add(m);
            }
            // Sorting in descending order means the result assumes the widest columns come first,
            // so it does not depend on which positions are the wide ones.
            listColWidth.Sort();
            listColWidth.Reverse();
            for (i=0; i<listColWidth.Count; i++)
            {
                rowWidth += listColWidth[i];
                // Example with deep 0: register "CTRL" (5) and size 32 (68) start rowWidth at 73.
                // Columns of 60, 40 and 30 bring it to 133, then 173, then 203 > 180 at i = 2, so
                // 2 columns are returned.
                if ((rowWidth > maxRowWidth) && (i < max_columns))
                {
                    max_columns = i;
                    break;
                }
            }
            return max_columns;
        }
    }

    /// <summary>
    /// A node of the slice tree. Items mixes nested SubModule nodes ("SubSlices" elements) and
    /// SubModuleContainer leaves ("Slice" elements) in document order, and the comparisons depend
    /// on that order.
    /// </summary>
    [Serializable] public class SubModule
    {
        [XmlElement ("SubSlices", typeof (SubModule))]
        [XmlElement ("Slice", typeof (SubModuleContainer))]
        public object[] Items;

        private String _Name;
        /// <summary>
        /// Repeat flag, false from construction until setRepeatable sets it; nothing here clears it
        /// again.
        /// </summary>
        private bool mRepeatable;

        public SubModule ()
        {
            mRepeatable = false;
        }

        [XmlAttribute("Name")]
        public String Name {
            get { 
                return _Name;
            }
            set {
                // Commas are replaced by underscores when the name is stored, so "A,B" reads back
                // as "A_B" and later regex matching never sees a comma.
                _Name = value.Replace(",","_");
            }
        }

        public void setRepeatable()
        {
            mRepeatable = true;
        }
        public bool getRepeatable()
        {
            return mRepeatable;
        }

        /// <summary>
        /// Recursive structural equality. Items null on both sides is equal and null on one side is
        /// not; otherwise the lengths and every position must match in kind and content. Names are
        /// not compared.
        /// </summary>
        public Boolean CompareWith (SubModule other)
        {
            if (Items == null && other.Items == null)
                return true;
            if (Items != null && other.Items != null)
            {
                // check limits
                int itemscount = Items.Length;
                int otheritemscount = other.Items.Length;
                if (itemscount != otheritemscount)
                    return false;

                for (int i = 0; i < Items.Length; i++)
                {
                    bool ItemsObj = Items[i].GetType() == typeof(SubModule);
                    bool otherItemsObj = other.Items[i].GetType() == typeof(SubModule);
                    if (ItemsObj && otherItemsObj)
                    {
                        var NextSubModule = (SubModule)Items[i];
                        var NextSubModule2 = (SubModule)other.Items[i];
                        if (NextSubModule.CompareWith (NextSubModule2) == false)
                            return false;
                    }
                    else if (Items[i].GetType() == typeof(SubModuleContainer) &&
                             other.Items[i].GetType() == typeof(SubModuleContainer))
                    {
                        SubModuleContainer d1 = (SubModuleContainer)Items[i];
                        SubModuleContainer d2 = (SubModuleContainer)other.Items[i];
                        if (d1.CompareWith (d2) == false)
                            return false;
                    }
                    else
                    {
                        // A SubModule facing a container, or any other item type, makes the trees
                        // unequal.
                        return false;
                    }
                }
                return true;
            }
            return false;
        }

    }

    /// <summary>
    /// A leaf slice: a block of registers with an offset, size and access mode. sifCondition and
    /// sifElements are not read from or written to XML, and they start as an empty string and zero.
    /// </summary>
    [Serializable] public class SubModuleContainer
    {
        public enum AccessType
        {
            AccessHidden = 0, AccessReadOnly, AccessWriteOnly, AccessReadWrite
        }

        [XmlIgnore] public String sifCondition;
        [XmlIgnore] public int sifElements;

        public SubModuleContainer ()
        {
            sifCondition = "";
            sifElements = 0;
        }

        /// <summary>
        /// Equal when the access mode matches and the registers match pairwise in order. Name,
        /// offset and size are not compared, so the same block at another address compares equal.
        /// </summary>
        public Boolean CompareWith (SubModuleContainer other)
        {
            if (mAccess != other.mAccess)
                return false;

            Register[] regs1 = registers.Items;
            int lregs1 = regs1.Length;
            if (lregs1 != other.registers.Items.Length)
                return false;

            for (int i = 0; i < lregs1; i++)
            {
                Register s1 = regs1[i];
                Register s2 = other.registers.Items[i];
                if (s1.CompareWith (s2) == false)
                    return false;
            }
            return true;
        }

        [XmlElement ("Name")]
        public string Name;

        [XmlElement ("Registers")]
        public Registers registers;

        [XmlIgnore]
        public ulong mOffset;
        [XmlIgnore]
        public uint  mSize;
        [XmlIgnore]
        public AccessType mAccess;

        /// <summary>
        /// The attribute needs a two-character prefix such as "0x" before the hex digits. The
        /// getter writes uppercase without padding, so "0x00ff" reads back as "0xFF".
        /// </summary>
        [XmlAttribute ("offset")]
        public string offset
        {
            get
            {
                return string.Format ("0x{0:X}", mOffset);
            }
            set
            {
                mOffset = UInt64.Parse (value.Substring (2), NumberStyles.HexNumber);
            }
        }

        [XmlAttribute ("access")]
        public string access
        {
            get
            {
                // Any enum value outside the four named ones throws instead of producing attribute
                // text.
                switch (mAccess)
                {
                case AccessType.AccessHidden:
                    return ("hidden");
                case AccessType.AccessReadOnly:
                    return ("read-only");
                case AccessType.AccessWriteOnly:
                    return ("write-only");
                case AccessType.AccessReadWrite:
                    return ("read-write");
                default:
                    throw new PerfileXMLException (null, "Unknown access in mAccess");
                }
            }
            set
            {
                // Matching is exact and case-sensitive; any other text, such as "Read-Only",
                // throws PerfileXMLException.
                if (value == "hidden")
                    mAccess = AccessType.AccessHidden;
                else if (value == "read-only")
                    mAccess = AccessType.AccessReadOnly;
                else if (value == "write-only")
                    mAccess = AccessType.AccessWriteOnly;
                else if (value == "read-write")
                    mAccess = AccessType.AccessReadWrite;
                else
                    throw new PerfileXMLException (null, "Unknown access: " + value);
            }
        }

        [XmlAttribute ("size")]
        public string size
        {
            get
            {
                return mSize.ToString ();
            }
            set
            {
                // The size attribute is decimal, not hex, so a value such as "0x10" makes
                // UInt32.Parse throw.
                mSize = UInt32.Parse (value);
            }
        }
    }

    /// <summary>
    /// One register: short name, optional long name, offset, size and fields. Offset and size use
    /// the same string formats as SubModuleContainer.
    /// </summary>
    [Serializable] public class Register
    {
        [XmlElement("ShortName")]       public string           ShortName;
        [XmlElement("Fields")]          public RegisterFields   Fields;
        [XmlIgnore]                     public string           mLongName;
        [XmlIgnore]                     public ulong            mOffset;
        [XmlIgnore]                     public uint             mSize;

        [XmlElement("LongName")]        
        public string LongName
        {
            get { return mLongName; }
            set { mLongName = value; }
        }

        [XmlAttribute("offset")]
        public string offset
        {
            get
            {
                return string.Format("0x{0:X}", mOffset);
            }
            set
            {
                mOffset = UInt64.Parse(value.Substring(2), NumberStyles.HexNumber);
            }
        }
        [XmlAttribute("size")]
        public string size
        {
            get
            {
                return mSize.ToString();
            }
            set
            {
                mSize = UInt32.Parse(value);
            }
        }

        /// <summary>
        /// Requires exact equality on short name, long name, offset and size, then compares the
        /// fields as an unordered set. The lengths must match, and each field needs a CompareWith
        /// match on the other side, checked in both directions.
        /// </summary>
        public Boolean CompareWith (Register other)
        {
            if (ShortName != other.ShortName)
                return false;
            if (mLongName != other.mLongName)
                return false;
            if (mOffset != other.mOffset)
                return false;
            if (mSize != other.mSize)
                return false;
            if (Fields == null && other.Fields == null)
                return true;
            if (Fields == null)
                return false;
            if (other.Fields == null)
                return false;

            Field[] fields = Fields.Items;
            Field[] otherFields = other.Fields.Items;

            if (fields.Length != other.Fields.Items.Length)
                return false;

            // do a full cross search between two fields tables
            foreach (var f in fields)
            {
                Boolean FieldFound = false;
                foreach (var of in otherFields)
                {
                    if (f.CompareWith (of) == true)
                    {
                        FieldFound = true;
                        break;
                    }
                }
                if (FieldFound == false)
                    return false;
            }
            // Each pass tests membership only; how often a matching field occurs is not counted.
            foreach (var of in otherFields)
            {
                Boolean FieldFound = false;
                foreach (var f in fields)
                {
                    if (of.CompareWith (f) == true)
                    {
                        FieldFound = true;
                        break;
                    }
                }
                if (FieldFound == false)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Looser match for spotting repeated registers. Short and long names are compared by their
        /// prefix up to the last letter or underscore, so "DATA0" and "DATA1" agree. Offset is
        /// ignored, while size and fields must still agree as in CompareWith.
        /// </summary>
        public bool compareWithForRepeat (Register other)
        {
            Regex namePattern = new Regex (@"^.*[A-Za-z_]", RegexOptions.CultureInvariant);
            Match registerNameMatch = namePattern.Match (ShortName);
            Match otherRegisterNameMatch = namePattern.Match (other.ShortName);
            // A missing long name is matched as an empty string, so two registers without long
            // names pass this check.
            Match registerLongNameMatch = namePattern.Match (mLongName ?? "");
            Match otherLongRegisterNameMatch = namePattern.Match (other.mLongName ?? "");
            if (registerNameMatch.Value != otherRegisterNameMatch.Value)
                return false;
            if (registerLongNameMatch.Value != otherLongRegisterNameMatch.Value)
                return false;
            if (mSize != other.mSize)
                return false;
            if (Fields == null && other.Fields == null)
                return true;
            if (Fields == null)
                return false;
            if (other.Fields == null)
                return false;

            Field[] fields = Fields.Items;
            Field[] fieldsOther = other.Fields.Items;

            if (fields.Length != other.Fields.Items.Length)
                return false;

            // do a full cross search between two fields tables
            foreach (var f in fields)
            {
                Boolean FieldFound = false;
                foreach (var of in fieldsOther)
                {
                    if (f.CompareWith (of) == true)
                    {
                        FieldFound = true;
                        break;
                    }
                }
                if (FieldFound == false)
                    return false;
            }
            foreach (var of in fieldsOther)
            {
                Boolean FieldFound = false;
                foreach (var f in fields)
                {
                    if (of.CompareWith (f) == true)
                    {
                        FieldFound = true;
                        break;
                    }
                }
                if (FieldFound == false)
                    return false;
            }
            return true;
        }

         /// <summary>
         /// True when the short name contains an opening bracket, as in an indexed name such as
         /// "REG[2]".
         /// </summary>
         public Boolean CanUseIncrement  ()
        {
            return ShortName.Contains("[");
        }

    }
}
