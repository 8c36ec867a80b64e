/*
 * XML-serializable record for a Module element that carries an id, a base, a condition string, an
 * element count and two names, and can link itself to a matching Module. FindCorrespondingIPCore
 * fills corresponding_module from a list. CompileAndWrite may open a PH file and hands both PER
 * and PH to the given module's submodule compilation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace perfilexmllib
{
    [Serializable]
    [XmlRoot("Module")]
    public class SubSystemContainer
    {
        [XmlAttribute("id")]
        public string id;

        [XmlAttribute("base")]
        public string @base;

        public string sifCondition;
        public int sifElements;

        [XmlIgnore]
        public Module corresponding_module;

        private string _ShortName;

        [XmlElement("ShortName")]
        public string ShortName
        {
            set {
                // Commas become underscores on every set, so "a,b" is stored as "a_b";
                // XmlSerializer sets the property too, so deserialized names are converted as
                // well.
                _ShortName = value.Replace(",", "_");
            }
            get {
                return _ShortName;
            }
        }

        private string _LongName;

        [XmlElement("LongName")]
        public string LongName
        {
            set {
                _LongName = value.Replace(",", "_");
            }
            get {
                return _LongName;
            }
        }

        /// <summary>
        /// Backing fields are copied directly, so the names are not run through the comma
        /// replacement again; corresponding_module is shared by reference.
        /// </summary>
        public SubSystemContainer(SubSystemContainer other)
        {
            sifCondition = other.sifCondition;
            sifElements = other.sifElements;
            _ShortName = other._ShortName;
            _LongName = other._LongName;
            id = other.id;
            @base = other.@base;
            corresponding_module = other.corresponding_module;
        }

        /// <summary>
        /// XmlSerializer needs this parameterless constructor; it starts with an empty condition,
        /// zero elements and no linked module.
        /// </summary>
        public SubSystemContainer()
        {
            sifCondition = "";
            sifElements = 0;
            corresponding_module = null;

        }

        public void FindCorrespondingIPCore(List<Module> ip_cores)
        {
            // A search runs only while no module is linked; the first entry whose short name, long
            // name and id all match wins, otherwise the field stays null.
            if (this.corresponding_module == null) {
                foreach (var ip_core in ip_cores) {
                    if (ip_core.ShortName == this._ShortName && ip_core.LongName == this._LongName && ip_core.id == this.id) {
                        this.corresponding_module = ip_core;
                        break;
                    }
                }
            }
        }

        public void CompileAndWrite(Module module, PerfileXMLCompilationSettings settings, StreamWriter PER, string svnHeader, SubSystem sub, int deep, string filename, string merged_modules_sif_condition)
        {
            StreamWriter PH = null;

            if (settings.createPandPHs) {
                var outfile_ph = Path.Combine(settings.outputPath + "\\" + settings.outputPhDirectory, filename);
                bool exists = File.Exists (outfile_ph);
                // The PH file is opened for appending only when it does not exist or is empty, so
                // a non-empty file is left alone and PH stays null.
                if((exists == false) || (exists == true && new FileInfo(outfile_ph).Length == 0))
                {
                    PH = new StreamWriter(outfile_ph, true, Encoding.ASCII);
                }

                if (PH != null && !string.IsNullOrEmpty (svnHeader)) {
                    PH.Write (svnHeader + "\n\n");
                }
            }

            if (PH != null) {
                DoubleStreamWriter PERPH = new DoubleStreamWriter (PER, PH);
                module.CompileAndWriteSubModules (PERPH, module.SubModules, settings, PER, PH, merged_modules_sif_condition,
                    deep);
            } else {
                // Without a PH file the double writer gets null as its second target, so output
                // goes only to PER.
                DoubleStreamWriter PERPH = new DoubleStreamWriter (PER, null);
                module.CompileAndWriteSubModules (PERPH, module.SubModules, settings, PER, null, merged_modules_sif_condition,
                    deep);
            }

            // Only PH is closed here; PER stays open for the caller.
            if (PH != null) {
                PH.Close();
            }
        }

        public string StripSlashes(string v)
        {
            // For example "a/b\c" becomes "a_b__c".
            v = v.Replace("/", "_");
            return v.Replace("\\", "__");
        }
    }
}
