using System;
using System.Collections.Generic;
using System.IO;

namespace perfilexmllib
{
    public class PerfileXMLCompilationSettings
    {
        /// <summary>
        /// enum that holds the formats that the bitfield values can be shown in (binary, hex or dec)
        /// </summary>
        public enum BitFieldValuesFormat
        {
            /// <summary>
            /// decimal bitfield value format
            /// </summary>
            Integer,
            /// <summary>
            /// hexadecimal bitfield value format
            /// </summary>
            Hexadecimal,
            /// <summary>
            /// binary bitfield value format
            /// </summary>
            Binary
        };

        #region DECLARATIONS
        /// <summary>
        /// An override that assigns a new type to one register in one module. It counts only when
        /// all three parts are non-empty.
        /// </summary>
        public class special_element
        {
            public special_element(PerfileXMLCompilationSettings.special_element copy)
            {
                module = copy.module;
                name = copy.name;
                new_type = copy.new_type;
            }
            public special_element(string Name, string Module, string New_type)
            {
                name = Name;
                module = Module;
                new_type = New_type;
            }
            public bool is_full()
            {
                // A null part is not equal to "" and so counts as filled here.
                if (name != "" && module != "" && new_type != "")
                    return true;
                else
                    return false;
            }
            public void Clear()
            {
                name = "";
                module = "";
                new_type = "";
            }
            public string name;
            public string module;
            public string new_type;
        };

        public List<special_element> special_element_list;
        /// <summary>
        /// the path in which to spit the xmls/viel/verilog or other generated files
        /// </summary>
        public string outputPath;
        /// <summary>
        /// the <b>filename</b> for the per and per file. if no value will use _per_ and _ph_ for filenames
        /// </summary>
        public string outputPerFilename;
        /// <summary>
        /// the output filename for the .p file. 
        /// </summary>
        public string outputPFilename;
        /// <summary>
        /// the output directory where to put all of the .ph files.
        /// not currently significantly used.
        /// </summary>
        public string outputPhDirectory;

        public bool createPER;

        /// <summary>
        /// if true, the compiler outputs .p, .ph. else outputs .per 
        /// </summary>
        public bool createPandPHs;

        /// <summary>
        /// the data memory class prefix (without the '.' or ':'). "";
        /// </summary>
        public string memoryClass;

        /// <summary>
        /// if true, indicates the tool to add empty spaces in the *.per file
        /// for empty values on bitfield of a register.
        /// </summary>
        public bool leaveEmptyValuesInteadOfDefaultInBitFields;

        /// <summary>
        /// if true, uses the default values for all registers instead of manually generated field names
        /// </summary>
        public bool DontUseFieldsValuesName;

        /// <summary>
        /// if true, when the Perfile is opened, the nested trees will be expanded. 
        /// </summary>
        public bool openNestedTrees;

        /// <summary>
        /// if true, modules with one register will be merged with their parents
        /// </summary>
        public bool simpleMenu;

        /// <summary>
        /// whether to generate a group for each register so the registers window will appear better in viel/datatools
        /// </summary>
        public bool oneGroupForEachRegister;

        /// <summary>
        /// if true, the .per file will be indented so all fields lengths and values will be equal in all columns.
        /// </summary>
        public bool adjustColumns;

        /// <summary>
        /// whether to sort the top level modules
        /// </summary>
        public bool sortTopModules;

        /// <summary>
        /// whether to sort the fields of a module
        /// </summary>
        public bool sortFields;

        /// <summary>
        /// sort the top modules by descending register size instead of ascending
        /// </summary>
        public bool sortModeDescending;

        /// <summary>
        /// adding secure module to the .per file
        /// </summary>
        public bool addSecureToMen;

        public bool extractStatesFromDescriptions;

        public bool useRepeatCommands;

        /// <summary>
        /// format of bitfield values
        /// </summary>
        public BitFieldValuesFormat bitfieldValuesFormat;

        /// <summary>
        /// highlight a given register 
        /// </summary>
        public string specialRegister;

        /// <summary>
        /// This parameter corrects special RC8 registers names if the 
        /// module name is set by the user (not %CD%)
        /// </summary>
        public string module_name;

        /// <summary>
        /// This parameter is the amount of input lanes of the RC8. It's mainly for 
        /// register name changing.
        /// </summary>
        public int inputsSize;

        #endregion
        #region CONSTANTS

        /// <summary>
        /// Defaults: both output kinds on, columns adjusted, fields sorted, a maximum of three
        /// columns per row, and decimal bitfield values.
        /// </summary>
        public PerfileXMLCompilationSettings()
        {
            outputPath = ".\\";
            specialRegister = "";
            outputPerFilename = "output";
            outputPFilename = "output";
            outputPhDirectory = "output";
            createPER = true;
            createPandPHs = true;

            memoryClass = "";
            leaveEmptyValuesInteadOfDefaultInBitFields = false;
            DontUseFieldsValuesName = false;
            openNestedTrees = false;
            simpleMenu = false;
            oneGroupForEachRegister = false;
            adjustColumns = true;
            mMaxColumnsCountInRow = 3;
            sortTopModules = false;
            sortModeDescending = true;
            sortFields = true;
            addSecureToMen = false;
            extractStatesFromDescriptions = true;
            useRepeatCommands = false;
            
            bitfieldValuesFormat = BitFieldValuesFormat.Integer;

            module_name = "";
            inputsSize = 1;
        }

        #endregion

        #region ACCESSORS AND MUTATORS

        public ushort maxBitfieldWidth
        {
            get { return (mMaxBitfieldWidth); }
        }

        /// <summary>
        /// the maximum amount of rows that can appear in a row / sequence of columns
        /// 
        /// When a module is getting wide enough such that it brings the total window
        /// width over the columnsCountInRow variable it gets split into multiple separate 
        /// column of rows and sequentially appended 
        /// until all the modules are rendered.
        /// </summary>
        public UInt32 columnsCountInRow
        {
            get { return (mMaxColumnsCountInRow); }
            set
            {
                // The value is unsigned, so only zero can fail this check.
                if (value <= 0)
                    throw new PerfileXMLException(null, "maxColumnsCountInRow cannot be zero");
                else
                    mMaxColumnsCountInRow = value;
            }
        }
        #endregion

        #region HELPER FUNCTIONS

        /// <summary>
        /// Loads the overrides from a file. A missing file leaves an empty list and no error, and
        /// any earlier list is always replaced.
        /// </summary>
        public void Special_deserialize(String path)
        {
            special_element_list = new List<special_element>();
            if (!File.Exists(path))
                return;

            string lines = File.ReadAllText(path);
            String delimit = "<module=\"";
            // Each piece that follows "<module="" is parsed as one entry; text before the first
            // module tag forms a piece with no module.
            String[] tokens = lines.Split(new String[] { delimit }, StringSplitOptions.RemoveEmptyEntries);

            String token;
            // One scratch entry is reused and then copied when it is added, so entries added
            // earlier are not overwritten.
            special_element tmp = new special_element("", "", "");
            for (int j = 0; j < tokens.Length; j++)
            {
                token = tokens[j];
                tmp.Clear();
                int pos = token.IndexOf("\">");
                if (pos >= 0 && pos < token.Length)
                {
                    tmp.module = token.Substring(0, pos);
                }
                int pos2 = token.IndexOf("<register name=\"");
                if (pos2 >= 0 && pos2 < token.Length)
                {
                    pos2 += "<register name=\"".Length;
                    // If the closing "">" is missing after the name, the length becomes negative
                    // and Substring throws.
                    tmp.name = token.Substring(pos2, token.IndexOf("\">", pos2) - pos2);
                }
                int pos3 = token.IndexOf("<type=\"");
                if (pos3 >= 0 && pos3 < token.Length)
                {
                    pos3 += "<type=\"".Length;
                    // If the closing "">" is missing after the type, the length becomes negative
                    // and Substring throws.
                    tmp.new_type = token.Substring(pos3, token.IndexOf("\">", pos3) - pos3);
                }
                if (tmp.is_full())
                    special_element_list.Add(new special_element(tmp));
            }
        }

        public string memoryClassString
        {
            get
            {
                //return empty string if no memory class is specified. otherwise return class name followed by :
                return (String.IsNullOrEmpty(memoryClass)) ? "" : (memoryClass + ":");
            }
        }


        /// <summary>
        /// Static with no setter, so every instance reports 6.
        /// </summary>
        private static ushort mMaxBitfieldWidth = 6;

        #endregion

        private uint mMaxColumnsCountInRow;
    }
}
