/*
 * Turns a module's tree of slices into .per text. CompileAndWriteSubModules walks the items of a
 * slice list in order. It recurses into nested slice lists and hands each register of a container
 * to WriteRegister, which writes the register's group, line and fields. Every line goes out
 * through WriteLine at the writer's current indent. Opening and closing lines (repeat, tree, sif)
 * are paired around the body with IncreaseIndent and DecreaseIndent, so a return between them
 * would leave the indent off. Repeat groups are looked for at a level outside a repeat, and each
 * head receives its group's index and offset lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace perfilexmllib
{
    public partial class Module
    {
        /// <summary>
        /// Writes the body of one peripheral through wr, into the .per text at indent deep and into
        /// the module's .ph include. A named slice list opens a tree, and each register of a slice
        /// gets its group, its line and its fields. With useRepeatCommands, consecutive slice lists
        /// whose names carry an index in brackets, such as CH[0] and CH[1], are written once: the
        /// first copy is the repeat head, written inside repeat ... repeat.end with the index as $1
        /// and the addresses as offsets from $2 (in_repeat).
        /// </summary>
        public void CompileAndWriteSubModules(DoubleStreamWriter wr, SubModule slices, PerfileXMLCompilationSettings settings, StreamWriter PER, StreamWriter PH, string merged_modules_sif_condition, int deep, bool in_repeat = false, bool repeat_head = false, List<string> repeat_indexes = null, List<string> repeat_offsets = null)
        {
            // Captures the index inside brackets, so "CH[3]" gives 3 in the group number; only the
            // first bracket pair of a name is read below.
            string r_brackets = @"\[(?<number>[0-9]+)\]";
            // Takes the part of a name before its first bracket, "CH" for "CH[3]", which ties the
            // copies of a slice list to one repeat group.
            Regex r_name = new Regex(@"^[^\[]*", RegexOptions.CultureInvariant);

            // Each call starts from the indent it is given; a recursive call passes wr.PerIndent,
            // so nested output continues at the indent reached here.
            wr.PerIndent = deep;
            if (repeat_head)
            {
                // With indexes 0 and 1 and offsets 0x100 and 0x200 this writes repeat 2. (list 0.
                // 1.) (list 0x100 0x200); the index list fills $1 and the offset list $2.
                WriteLine(wr, "repeat " + repeat_indexes.Count + ". (list " + string.Join(". ", repeat_indexes) + ".) (list " + string.Join(" ", repeat_offsets) + ")");
                wr.IncreaseIndent();
            }
            bool has_tree = !string.IsNullOrEmpty(slices.Name);
            if (has_tree)
            {
                // In the head, "CH[0]" becomes "CH[$1]", since $$ in a replacement stands for a
                // literal dollar sign; other slice lists keep their names.
                WriteLine(wr, "tree \"" + (repeat_head ? Regex.Replace(slices.Name, r_brackets, "[$$1]") : slices.Name) + "\"");
                wr.IncreaseIndent();
            }

            List<KeyValuePair<string, List<string>>> repeat_argument_index = new List<KeyValuePair<string, List<string>>>();
            List<KeyValuePair<string, List<string>>> repeat_argument_group_offset = new List<KeyValuePair<string, List<string>>>();
            // Groups are looked for only outside a repeat, so a slice list inside a repeat body
            // keeps both lists empty, finds no group and never opens a nested repeat.
            if (!in_repeat && slices.Items != null)
            {
                SubModule slice = null;
                SubModule previous_slice = null;
                List<string> another_repeat_argument_index = new List<string>();
                List<string> another_repeat_argument_group_offset = new List<string>();
                bool is_repeat = false;
                // Fills the two lists, whose entries are read in pairs by position below: each key
                // is a name before its bracket, and the values are that group's indexes and
                // offsets.
                setRepeatableInModules(settings, slices, ref slice, r_brackets, ref previous_slice, ref another_repeat_argument_index, r_name, repeat_argument_index, repeat_argument_group_offset, ref another_repeat_argument_group_offset, ref is_repeat);
            }

            if (slices.Items != null)
                foreach (object item in slices.Items)
                {
                    if (item.GetType() == typeof(SubModule))
                    {
                        SubModule sub = (SubModule)item;
                        List<string> indexes = null;
                        List<string> offsets = null;
                        if (sub.Name != null && Regex.IsMatch(sub.Name, r_brackets))
                        {
                            string number = Regex.Match(sub.Name, r_brackets).Groups["number"].Value;
                            for (int i = 0; i < repeat_argument_index.Count; i++)
                            {
                                List<string> group = repeat_argument_index[i].Value;
                                // A slice list joins a group only if its name matches before the
                                // bracket, the group has at least two copies, every index has an
                                // offset and its own index is among them; CH[5] against a group of
                                // CH[0] and CH[1] is written on its own.
                                if (repeat_argument_index[i].Key == r_name.Match(sub.Name).Value && group.Count > 1 && group.Count == repeat_argument_group_offset[i].Value.Count && group.Contains(number))
                                {
                                    sub.setRepeatable();
                                    indexes = group;
                                    offsets = repeat_argument_group_offset[i].Value;
                                    break;
                                }
                            }
                        }
                        // The copies after the first are written by the repeat of the first one. The
                        // group found in this walk decides, since the mark stays from earlier walks.
                        bool repeat = indexes != null;
                        if (repeat && Regex.Match(sub.Name, r_brackets).Groups["number"].Value != indexes[0])
                            continue;
                        // The first copy is both inside the repeat and its head, and in_repeat
                        // stays set for everything below a head, so nested registers get
                        // $2-relative addresses.
                        CompileAndWriteSubModules(wr, sub, settings, PER, PH, merged_modules_sif_condition, wr.PerIndent, in_repeat || repeat, repeat, indexes, offsets);
                    }
                    else if (item.GetType() == typeof(SubModuleContainer))
                    {
                        SubModuleContainer container = (SubModuleContainer)item;
                        string condition = PerfileXML.sortAndRemoveDuplicatesFromSifCondition(container.sifCondition);
                        // A container whose condition is empty, or the same as the one already
                        // open for the merged modules, is written without a sif of its own, so one
                        // condition is not nested in itself.
                        bool open_sif = condition != "" && condition != merged_modules_sif_condition;
                        if (open_sif)
                        {
                            WriteLine(wr, "sif " + condition);
                            wr.IncreaseIndent();
                        }
                        if (container.registers.Items != null)
                            foreach (Register register in container.registers.Items)
                                WriteRegister(wr, settings, container, register, in_repeat);
                        if (open_sif)
                        {
                            wr.DecreaseIndent();
                            WriteLine(wr, "endif");
                        }
                    }
                }

            // The closing lines come in reverse order of the opening ones: tree.end before
            // repeat.end.
            if (has_tree)
            {
                wr.DecreaseIndent();
                WriteLine(wr, "tree.end");
            }
            if (repeat_head)
            {
                wr.DecreaseIndent();
                WriteLine(wr, "repeat.end");
            }
        }

        /// <summary>
        /// Writes one register of a slice: its group at the slice's offset plus the register's, its
        /// line and its fields. A hidden slice gets hgroup and hide, with no fields.
        /// </summary>
        private void WriteRegister(DoubleStreamWriter wr, PerfileXMLCompilationSettings settings, SubModuleContainer container, Register register, bool in_repeat)
        {
            string size_postfix;
            // Sizes are in bytes; any size outside 1 to 4 is written as .quad.
            switch (register.mSize)
            {
                case 1: size_postfix = ".byte"; break;
                case 2: size_postfix = ".word"; break;
                case 3: size_postfix = ".tbyte"; break;
                case 4: size_postfix = ".long"; break;
                default: size_postfix = ".quad"; break;
            }
            string address = AddAddresses(container.offset, register.offset);
            // Inside a repeat the summed offset is taken from $2, so a sum of 0x10 becomes
            // ($2+0x10).
            if (in_repeat)
                address = "($2+" + address + ")";
            // The range ends at the register's last byte: a 4-byte register at 0x0 gives
            // 0x0++0x03, and a 1-byte one ends in ++0x00.
            string range = address + "++0x" + (register.mSize - 1).ToString("X2");
            string text = Utility.GetFirstSentenceFromString(register.LongName ?? "", true);
            // The description is cut to 254 characters less the short name, so the name, comma and
            // text stay within 255 characters; for CTRL the text may take 250.
            text = "\"" + register.ShortName + "," + Utility.CutSentences(text, 254 - register.ShortName.Length) + "\"";

            // A hidden register returns here, before its fields are compiled or written.
            if (container.mAccess == SubModuleContainer.AccessType.AccessHidden)
            {
                WriteLine(wr, "hgroup" + size_postfix + " " + range);
                WriteLine(wr, "hide" + size_postfix + " 0x00 " + text);
                return;
            }

            bool has_fields = register.Fields != null && register.Fields.Items != null;
            // The fields are compiled here, ahead of the width pass below that reads their
            // mValuesMaxWidth.
            if (has_fields)
                register.Fields.CompileFields(settings);

            string group = "group";
            if (container.mAccess == SubModuleContainer.AccessType.AccessReadOnly)
                group = "rgroup";
            else if (container.mAccess == SubModuleContainer.AccessType.AccessWriteOnly)
                group = "wgroup";
            WriteLine(wr, group + size_postfix + " " + range);
            WriteLine(wr, "line" + size_postfix + " 0x00 " + text);

            if (has_fields)
            {
                // The widest short name and value width over all fields are handed to every field,
                // so the fields of one register line up in columns.
                int max_field_name_width = 0;
                int max_field_value_width = 0;
                foreach (Field field in register.Fields.Items)
                {
                    max_field_name_width = Math.Max(max_field_name_width, field.ShortName.Length);
                    max_field_value_width = Math.Max(max_field_value_width, field.mValuesMaxWidth);
                }
                // alignment starts at 0 for each register and is shared by reference across its
                // fields.
                int alignment = 0;
                wr.IncreaseIndent();
                foreach (Field field in register.Fields.Items)
                    field.Write(settings, wr, size_postfix, (int)register.mSize, max_field_name_width, max_field_value_width, ref alignment);
                wr.DecreaseIndent();
            }
        }

        private static void WriteLine(DoubleStreamWriter wr, string line)
        {
            // Lines end in "\n" on every platform, which the expected text of the tests relies on.
            wr.WriteIndent();
            wr.Write(line + "\n");
        }
    }
}
