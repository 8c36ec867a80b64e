/*
 * Rewrites a menu file in place so that, on each line whose first word is menuitem, the text from
 * the next quote after the title onward starts in one shared column. A first pass over the input
 * stream measures where each such line's title ends, counting a tab as four columns, and picks a
 * column at least three past the widest, rounded up to a multiple of four. The same stream is
 * rewound for a second pass that writes each line to a temporary file, which then takes the
 * input's place through File.Replace.
 */
using System;
using System.IO;

public static class MenuFileFormatter
{
    public static void AlignMenuItems(string mfile_name_path)
    {
        int i;
        string thisLine;
        int spaceschar;
        string new_line;
        StreamWriter sw_m_tmp;
        string name_m_tmp;
        int startpos_id;
        int max_id_size;
        string id;
        int tab_count;
        int column;
        int w;
        // The temporary file sits in the input's directory: "c:\menus\main.m" yields
        // "c:/menus/tmp_m_file.m", and a bare name with no slash gives just "tmp_m_file.m" since
        // LastIndexOf returns -1.
        string m_tmp_file_name_path = mfile_name_path.Replace('\\', '/');
        m_tmp_file_name_path = m_tmp_file_name_path.Substring(0, m_tmp_file_name_path.LastIndexOf('/') + 1);
        m_tmp_file_name_path = m_tmp_file_name_path + "tmp_m_file.m";
        string m_file_name_path;
        string m_file_txt_name_path;
        System.IO.FileStream fs1 = new System.IO.FileStream(m_tmp_file_name_path, System.IO.FileMode.Create);
        sw_m_tmp = new System.IO.StreamWriter(fs1);
        System.IO.FileStream fs3 = new System.IO.FileStream(mfile_name_path, System.IO.FileMode.Open);
        System.IO.StreamReader first_pass_reader = new System.IO.StreamReader(fs3);
        // max_id_size stays 0 for an empty file or one with no menuitem lines, which later gives a
        // column of 4.
        max_id_size = 0;
        if (first_pass_reader.Peek() >= 0)
        {
            do
            {
                thisLine = first_pass_reader.ReadLine();
                spaceschar = 0;
                if (!string.IsNullOrEmpty(thisLine))
                {
                    // Leading spaces and tabs are skipped, and the case-sensitive match below
                    // needs the next eight characters to be exactly menuitem.
                    while (spaceschar < thisLine.Length && ((thisLine[spaceschar] == ' ') || (thisLine[spaceschar] == '\t')))
                        spaceschar++;
                    startpos_id = spaceschar + 8;
                    if (thisLine.Length >= startpos_id)
                    {
                        id = thisLine.Substring(spaceschar, 8);
                        if (string.Compare("menuitem", id) == 0)
                        {
                            // From after the keyword, blanks are skipped, an opening quote is
                            // stepped over and the scan runs to the next quote, so the index ends
                            // on the title's closing quote; for an empty title "" it is already
                            // there.
                            spaceschar = startpos_id;
                            while ((thisLine[spaceschar] == ' ') || (thisLine[spaceschar] == '\t'))
                                spaceschar += 1;
                            if (thisLine[spaceschar] == '"')
                                spaceschar += 1;
                            if (thisLine[spaceschar] != '"')
                            {
                                do
                                {
                                    spaceschar += 1;
                                }
                                while (thisLine[spaceschar] != '"');
                            }
                            // Stepping past the closing quote makes spaceschar the prefix length.
                            // Example: a tab, menuitem, a space and "Open" end at index 16, and
                            // the one tab adds 3 for a width of 19.
                            spaceschar += 1;
                            // A tab counts as the four spaces that the second pass writes for it.
                            spaceschar += (thisLine.Substring(0, spaceschar).Split('\t').Length - 1) * 3;
                            max_id_size = (spaceschar > max_id_size) ? spaceschar : max_id_size;
                        }
                    }
                }
            }
            while (first_pass_reader.Peek() >= 0);
        }
        // At least three spaces follow the widest prefix and the column is rounded up to a
        // multiple of four: a width of 19 gives 22, then 24; a width of 21 gives 24 directly.
        column = max_id_size + 3;
        if (column % 4 != 0)
        {
            do
            {
                column++;
            } while (column % 4 != 0);
        }
        // Rewinding the shared FileStream and wrapping it in a new reader restarts from the first
        // line; the first reader's buffered data is not used again.
        fs3.Position = 0;
        System.IO.StreamReader second_pass_reader = new System.IO.StreamReader(fs3);
        if (second_pass_reader.Peek() >= 0)
        {
            string id2;
            int new_line_len;
            bool written;
            bool has_command;
            do
            {
                thisLine = second_pass_reader.ReadLine();
                spaceschar = 0;
                written = false;
                if (!string.IsNullOrEmpty(thisLine))
                {
                    while (spaceschar < thisLine.Length && ((thisLine[spaceschar] == ' ') || (thisLine[spaceschar] == '\t')))
                        spaceschar++;
                    startpos_id = spaceschar + 8;
                    if (thisLine.Length >= startpos_id)
                    {
                        id2 = thisLine.Substring(spaceschar, 8);
                        if (string.Compare("menuitem", id2) == 0)
                        {
                            // This parse has to match the first pass step for step, or the widths
                            // measured there would not fit the prefixes written here.
                            spaceschar = startpos_id;
                            while ((thisLine[spaceschar] == ' ') || (thisLine[spaceschar] == '\t'))
                                spaceschar += 1;
                            if (thisLine[spaceschar] == '"')
                                spaceschar += 1;
                            if (thisLine[spaceschar] != '"')
                            {
                                do
                                {
                                    spaceschar += 1;
                                }
                                while (thisLine[spaceschar] != '"');
                            }
                            spaceschar += 1;
                            tab_count = 0;
                            i = 0;
                            // The prefix is copied with every tab expanded to four spaces, and
                            // tab_count counts the tabs.
                            new_line = thisLine.Substring(0, spaceschar);
                            if (0 < spaceschar)
                            {
                                do
                                {
                                    if ((new_line[i] == '\t'))
                                    {
                                        sw_m_tmp.Write("    ");
                                        tab_count += 1;
                                    }
                                    else
                                    {
                                        sw_m_tmp.Write(new_line[i]);
                                    }
                                    i += 1;
                                }
                                while (i < spaceschar);
                            }
                            // A further quote after the title marks the command; whatever lies
                            // between the title and that quote is dropped and replaced by padding.
                            has_command = false;
                            w = spaceschar;
                            while (w < thisLine.Length)
                            {
                                if (thisLine[w] == '"')
                                {
                                    has_command = true;
                                    break;
                                }
                                w++;
                            }
                            // Without a command the error is printed and Console.Read blocks until
                            // console input arrives; the line then ends right after the copied
                            // title, so any trailing text is lost.
                            if (!has_command)
                            {
                                Console.WriteLine("There is an Error in .m file\n\rmenu item is empty:");
                                Console.WriteLine(thisLine);
                                Console.Read();
                                sw_m_tmp.WriteLine("");
                            }
                            else
                            {
                                // Each tab has widened the prefix by three, so that amount is
                                // subtracted to land on that column. If the result is zero or
                                // negative, no padding is written.
                                w = column - tab_count * 3 - spaceschar;
                                // With column 24, one tab and spaceschar 16, five spaces are
                                // written, so the command starts at column 24 of the expanded
                                // line.
                                while (w > 0)
                                {
                                    sw_m_tmp.Write(" ");
                                    w -= 1;
                                }
                                while (thisLine[spaceschar] != '"')
                                    spaceschar += 1;
                                new_line_len = 0;
                                // The copy runs from the opening quote to the end of the line.
                                i = spaceschar;
                                while (i < thisLine.Length)
                                {
                                    new_line_len += 1;
                                    i += 1;
                                }
                                new_line = thisLine.Substring(spaceschar, new_line_len);
                                sw_m_tmp.Write(new_line);
                                sw_m_tmp.WriteLine("");
                            }
                            written = true;
                        }
                    }
                    // Lines that are not menuitem lines, including any shorter than the blanks
                    // plus eight characters, are copied unchanged, tabs included.
                    if (!written)
                        sw_m_tmp.WriteLine(thisLine);
                }
                else
                {
                    sw_m_tmp.WriteLine("");
                }
                sw_m_tmp.Flush();
            } while (second_pass_reader.Peek() >= 0);
        }
        sw_m_tmp.Flush();
        // The temporary name is read before closing its writer, which also closes fs1; closing the
        // second reader likewise releases fs3 so File.Replace can overwrite the input.
        name_m_tmp = fs1.Name.Replace('\\', '/');
        sw_m_tmp.Close();
        m_file_name_path = fs3.Name.Replace('\\', '/');
        second_pass_reader.Close();
        // The backup name swaps the extension for .txt: "dir/main.m" becomes "dir/main.txt.m", and
        // dropping the last two characters gives "dir/main.txt".
        m_file_txt_name_path = m_file_name_path.Insert(m_file_name_path.LastIndexOf("."), ".txt");
        m_file_txt_name_path = m_file_txt_name_path.Substring(0, m_file_txt_name_path.Length - 2);
        // File.Replace puts the temporary file's contents at the input path and keeps the old
        // input as the backup, which is then deleted.
        File.Replace(name_m_tmp, m_file_name_path, m_file_txt_name_path);
        System.IO.File.Delete(m_file_txt_name_path);
    }
}
