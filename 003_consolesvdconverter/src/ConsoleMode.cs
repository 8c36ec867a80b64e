/*
 * Converts a directory of SVD files into one merged perfile model and writes the compiled result.
 * directoryConversion picks the largest .svd file as the base and loads it through loadPerfile.
 * loadPerfile runs SvdToXmlConverter on one file, then feeds the XML parts it produced into
 * PerfileXML.LoadXMLs. Every other file is then loaded the same way and merged into the base with
 * UpdateFrom. Finally compileAndWrite runs with the shared settings, and failures are reported by
 * returning null or false rather than by throwing.
 */
using perfilexmllib;
using svdconverter;
using svdtoxmllib;
using System;
using System.Collections.Generic;
using System.IO;

namespace consolesvdconverter
{
    public class ConsoleMode
    {
        /// <summary>
        /// Returns the loaded model, or null on failure. The outer catch handles exceptions that
        /// the inner blocks let through, such as a LoadXMLs exception that is not a
        /// PerfileXMLException.
        /// </summary>
        public static PerfileXML loadPerfile(PerfileXMLCompilationSettings settings, Project project, string fileName)
        {
            try
            {
                SvdToXmlConverter svdToXml = null;

                try
                {
                    svdToXml = new SvdToXmlConverter(settings);
                    svdToXml.convertToXML(fileName,
                        project.XmlSchemaFile,
                        null,
                        null,
                        false,
                        project.ElementChildDescribeBitfiledState);
                }
                catch (SvdToXmlConverterException e)
                {
                    Console.WriteLine(e.Message);

                    // Every failure, including the load below, prints its message and returns null.
                    return null;
                }
                catch (System.Threading.ThreadAbortException)
                {
                    // A thread abort returns null without writing anything to the console.
                    return null;
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    return null;
                }

                // Reached only after a successful conversion, so svdToXml is set and its m_XMLs,
                // m_XMLsNames, top XML, top XML ID and export notice fields are read from it.
                PerfileXML perfile = new PerfileXML();

                try
                {
                    perfile.LoadXMLs(svdToXml.m_XMLs, svdToXml.m_XMLsNames, svdToXml.m_TopXML, svdToXml.m_TopXMLID, svdToXml.m_ExportNotice, null, null, "experimantal text");
                }
                catch (PerfileXMLException e)
                {
                    Console.WriteLine(e.Message);
                    return null;
                }

                return perfile;
            }
            catch (System.Threading.ThreadAbortException)
            {
                return null;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                if (e.InnerException != null)
                    if (e.InnerException.GetType() == typeof(SvdToXmlConverterException))
                    {
                        return null;
                    }

                return null;
            }
        }

        /// <summary>
        /// project.TopArchitectureFile is used as a directory path here. GetFiles with a pattern
        /// and no search option matches only the top level of that directory. The method returns
        /// true only when compileAndWrite completes.
        /// </summary>
        public static bool directoryConversion(PerfileXMLCompilationSettings settings, Project project)
        {
            try
            {
                List<string> fileNames = new List<string>(Directory.GetFiles(project.TopArchitectureFile, "*.svd"));

                if (fileNames.Count == 0)
                {
                    throw new Exception("Cannot convert empty directory!");
                }

                // The count includes the base file that is removed below.
                settings.inputsSize = fileNames.Count;

                String maxSvdFile = null;
                // Starting at -1 lets the first file win even if it is empty. A strict comparison
                // keeps the earliest of equal sizes: for sizes 10, 40 and 40, the second file
                // becomes the base.
                int maxSvdFileLength = -1;
                foreach (var item in fileNames)
                {
                    var fi = new System.IO.FileInfo(item);

                    if (fi.Length > maxSvdFileLength)
                    { maxSvdFile = item; maxSvdFileLength = (int)fi.Length; }

                }

                if (string.IsNullOrEmpty(maxSvdFile))
                {
                    throw new Exception("Input Error!");
                }
                // The base is taken out so it is not merged into itself. The remaining files merge
                // in the order GetFiles returned them.
                fileNames.Remove(maxSvdFile);

                // A failed base conversion has printed its message and ends the run.
                PerfileXML perfilexml = loadPerfile(settings, project, maxSvdFile);
                if (perfilexml == null)
                {
                    return false;
                }
                foreach (var svdFileName in fileNames)
                {
                    var other = loadPerfile(settings, project, svdFileName);
                    // other is null when a file failed to convert; what happens then depends on
                    // UpdateFrom.
                    perfilexml.UpdateFrom(other);
                }

                try
                {
                    // A compile or write failure prints its message and ends the run.
                    perfilexml.compileAndWrite(settings, null, null, null);
                }
                catch (PerfileXMLException e)
                {
                    Console.WriteLine(e.Message);
                    return false;
                }
            }
            catch (System.Threading.ThreadAbortException)
            {
                // A thread abort ends the run with false and prints nothing.
                return false;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                if (e.InnerException != null)
                    if (e.InnerException.GetType() == typeof(SvdToXmlConverterException))
                    {
                        return false;
                    }
                return false;
            }
            return true;
        }
    }

}
