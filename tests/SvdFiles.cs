using System;
using System.IO;
using perfilexmllib;
using svdtoxmllib;

namespace tests
{
    /// <summary>
    /// The test SVD file (data/chip.svd), variants of it, and the way from an SVD file to the per
    /// files through the two libraries.
    /// </summary>
    public static class SvdFiles
    {
        public static readonly string Chip = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "chip.svd");
        public static readonly string Schema = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "svd.xsd");

        /// <summary>
        /// Writes chip.svd, changed by change, into folder under name.
        /// </summary>
        public static string Variant(string folder, string name, Func<string, string> change)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, change(File.ReadAllText(Chip)));
            return path;
        }

        public static SvdToXmlConverter Convert(string svd, PerfileXMLCompilationSettings settings, int elementChildDescribeBitfiledState = 0)
        {
            SvdToXmlConverter converter = new SvdToXmlConverter(settings);
            converter.convertToXML(svd, Schema, null, null, false, elementChildDescribeBitfiledState);
            return converter;
        }

        /// <summary>
        /// Converts an SVD file and writes its per files into a new folder; returns the .per text.
        /// </summary>
        public static string CompileToPer(string svd, string specialElements = "none")
        {
            PerfileXMLCompilationSettings settings = PerfileDocuments.Settings(PerfileDocuments.TempFolder());
            settings.Special_deserialize(specialElements);
            SvdToXmlConverter converter = Convert(svd, settings);
            PerfileXML perfile = new PerfileXML();
            perfile.LoadXMLs(converter.m_XMLs, converter.m_XMLsNames, converter.m_TopXML, converter.m_TopXMLID, converter.m_ExportNotice, null, null, "perchip.p");
            perfile.compileAndWrite(settings, null, null, null);
            return File.ReadAllText(Path.Combine(settings.outputPath, "perchip.per"));
        }
    }
}
