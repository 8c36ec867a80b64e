/*
 * Turns an SVD device description into XML text held in memory. convertToXML has TopArchitecture
 * load the file, passing it a schema file name, and then indexes the peripherals by name and by
 * position. It writes one Top document that groups the peripherals by group name. It then writes
 * one IPCore document per peripheral, with registers and clusters nested as SubSlices. The results
 * go into public fields that are reset at the start of each call, and the three result lists stay
 * aligned by index. Failures during conversion are rethrown as SvdToXmlConverterException, and
 * Logger is a separate helper that writes lines to a log file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using perfilexmllib;
using System.Xml.Schema;
using System.Threading;

namespace svdtoxmllib
{
    public class Logger
    {
        private string m_outputLogFilePath;
        private StreamWriter m_outputLogFile;

        public Logger(string logFilePath)
        {
            // Only the directory of logFilePath is used, so C:\work\chip.svd gives
            // C:\work\svdlog.log. The StreamWriter replaces any existing file of that name.
            m_outputLogFilePath = Path.Combine(Path.GetDirectoryName(logFilePath), "svdlog.log");
            m_outputLogFile = new StreamWriter(m_outputLogFilePath);
        }

        public void addMessage(string message)
        {
            m_outputLogFile.WriteLine(message);
        }

        /// <summary>
        /// StreamWriter buffers its output, so lines may not reach the file until this is called.
        /// Calling addMessage afterwards throws ObjectDisposedException.
        /// </summary>
        public void close()
        {
            m_outputLogFile.Close();
        }

        public string getOutputLogFilePath()
        {
            return (m_outputLogFilePath);
        }

    }

    public partial class SvdToXmlConverter
    {
        private PerfileXMLCompilationSettings m_settings;

        /// <summary>
        /// IPCore documents, one per peripheral, in the order the peripherals appear in the
        /// architecture. Entry i matches m_XMLsIDs[i] ("xml" + i) and m_XMLsNames[i].
        /// </summary>
        public List<string> m_XMLs;
        public List<String> m_XMLsIDs;
        public List<String> m_XMLsNames;
        /// <summary>
        /// Text of the Top document; m_TopXMLID holds the architecture's name and m_TopXMLFileName
        /// holds the input file name without its directory.
        /// </summary>
        public String m_TopXML;
        public String m_TopXMLID;
        public String m_TopXMLFileName;
        public String m_ExportNotice;

        public List<String> message_queue;


        public SvdToXmlConverter(PerfileXMLCompilationSettings settings)
        {
            m_ExportNotice = "";
            m_settings = settings;
        }

        private void SendMessage(String message, List<String> messageQueue, Mutex messageQueueMutex)
        {
        }

        /// <summary>
        /// Writes each cluster as a named SubSlices element containing its registers and then its
        /// child clusters, recursing once per nesting level.
        /// </summary>
        private void WriteClusters(List<Cluster> m_cluster, XmlWriter wr, bool RegUpperCase, int ElementChildDescribeBitfiledState)
        {
            foreach (var cluster in m_cluster)
            {
                wr.WriteStartElement("SubSlices");
                wr.WriteAttributeString("Name", cluster.m_name);
                if ((cluster.m_register != null) && cluster.m_register.Count > 0)
                {
                    foreach (var register in cluster.m_register)
                    {
                        // Registers inside a cluster receive the cluster's name here, while
                        // top-level registers receive the peripheral's name.
                        CreateXML(cluster.m_name, wr, register, RegUpperCase, ElementChildDescribeBitfiledState);
                    }
                }
                if ((cluster.m_cluster != null) && cluster.m_cluster.Count > 0)
                {
                    // The recursion runs before WriteEndElement, so a child cluster ends up inside
                    // its parent's SubSlices rather than beside it.
                    WriteClusters(cluster.m_cluster, wr, RegUpperCase, ElementChildDescribeBitfiledState);
                }
                wr.WriteEndElement();
            }

        }


        public void convertToXML(String top_architecture_file_name, string xml_schema_file_name, List<String> message_queue, Mutex message_queue_mutex, bool RegUpperCase, int ElementChildDescribeBitfiledState)
        {
            try
            {
                this.message_queue = message_queue;

                // The result fields are rebuilt on every call, so output from an earlier
                // conversion is discarded.
                m_XMLs = new List<string>();
                m_XMLsIDs = new List<string>();
                m_XMLsNames = new List<string>();
                m_TopXML = "";
                m_TopXMLID = "";
                m_TopXMLFileName = Path.GetFileName(top_architecture_file_name);

                TopArchitecture top = new TopArchitecture(m_settings);

                // m_Peripherals maps name to peripheral, m_PeriphInversRef maps position to name,
                // and m_PeriphReverseRef maps name to position. The position is the peripheral's
                // order in the loaded architecture, starting at 0.
                Hashtable m_Peripherals = new Hashtable();
                Hashtable m_PeriphInversRef = new Hashtable();
                Hashtable m_PeriphReverseRef = new Hashtable();
                string periph_name;
                string periph_groupname;
                XmlWriter wr;
                int iNbMod = 0;

                //Make architecture from svd
                List<string> errors = new List<string>();
                List<string> m_GroupList = new List<string>();
                top.LoadArchitecture(top_architecture_file_name, xml_schema_file_name, message_queue, message_queue_mutex, errors);
                foreach (Peripheral periph in top.m_Top.m_peripherals.m_peripheral)
                {
                    periph_name = periph.m_name;
                    periph_groupname = periph.m_groupName;

                    // Hashtable.Add throws ArgumentException on a repeated peripheral name. The
                    // general catch below wraps it, so a duplicate name stops the whole
                    // conversion.
                    m_Peripherals.Add(periph_name, periph);
                    m_PeriphInversRef.Add(iNbMod, periph_name);
                    m_PeriphReverseRef.Add(periph_name, iNbMod);

                    // Groups are kept in first-seen order, so peripherals A(g1), B(g2), C(g1) give
                    // the list [g1, g2].
                    if (!(m_GroupList.Contains(periph_groupname)))
                        m_GroupList.Add(periph_groupname);

                    iNbMod++;
                }

                MemoryStream topStream;
                XmlWriterSettings topSettings;
                StreamWriter topSw;

                topStream = new MemoryStream();
                topSw = new StreamWriter(topStream);
                topSettings = new XmlWriterSettings();
                topSettings.Encoding = System.Text.Encoding.UTF8;//初始化XmlWriterSettings对xml文本进行格式化
                topSettings.Indent = true;
                wr = XmlWriter.Create(topSw, topSettings);
                wr.WriteStartDocument();
                wr.WriteStartElement("Top");
                wr.WriteAttributeString("Name", top.m_Top.m_name);
                wr.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
                wr.WriteAttributeString("xmlns", "xsd", null, "http://www.w3.org/2001/XMLSchema");
                foreach (string s in m_GroupList)
                {
                    List<object> m_TempPeriphObject = new List<object>();
                    // Each group pass rescans every peripheral, which keeps architecture order
                    // within a group.
                    foreach (Peripheral periph in top.m_Top.m_peripherals.m_peripheral)
                    {
                        if (periph.m_groupName == s)
                        {
                            m_TempPeriphObject.Add(periph);
                        }
                    }
                    // CreateTopXML gets the name-to-position table, and the position is the same
                    // number that becomes the peripheral's "xml" + i id below.
                    CreateTopXML(wr, m_TempPeriphObject, m_PeriphReverseRef, s);
                }

                wr.WriteEndElement();
                // Flush moves the written text into topStream before it is read back.
                wr.Flush();
                wr.Close();

                var topSr = new StreamReader(topStream);
                // Writing leaves the stream at its end, so without this reset ReadToEnd would
                // return an empty string.
                topStream.Position = 0;

                m_TopXML = topSr.ReadToEnd();
                m_TopXMLID = top.m_Top.m_name;


                // Walks positions 0..iNbMod-1 through m_PeriphInversRef instead of enumerating
                // m_Peripherals, because Hashtable enumeration has no defined order.
                for (int i = 0; i < iNbMod; i++)
                {
                    String modName = (String)m_PeriphInversRef[i];
                    Peripheral periph = (Peripheral)m_Peripherals[modName];

                    MemoryStream stream;
                    XmlWriterSettings settings;
                    StreamWriter sw;

                    stream = new MemoryStream();
                    sw = new StreamWriter(stream);
                    settings = new XmlWriterSettings();
                    settings.Encoding = System.Text.Encoding.UTF8;//初始化XmlWriterSettings对xml文本进行格式化
                    settings.Indent = true;
                    wr = XmlWriter.Create(sw, settings);

                    //创建XMl头部声明   
                    wr.WriteStartDocument();
                    wr.WriteStartElement("IPCore");
                    wr.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
                    wr.WriteAttributeString("xmlns", "xsd", null, "http://www.w3.org/2001/XMLSchema");

                    wr.WriteStartElement("id");
                    // The id is built from the loop position, so it stays in step with m_XMLsIDs
                    // and with the positions given to CreateTopXML.
                    wr.WriteString("xml" + i);
                    wr.WriteEndElement();

                    wr.WriteStartElement("ShortName");
                    wr.WriteString(periph.m_name);
                    wr.WriteEndElement();

                    wr.WriteStartElement("LongName");
                    wr.WriteString(periph.m_description);
                    wr.WriteEndElement();

                    wr.WriteStartElement("DerivedFrom");
                    wr.WriteString(periph.m_derivated);
                    wr.WriteEndElement();

                    // Registers listed directly under the peripheral go into one unnamed
                    // SubSlices. Clusters are written as sibling SubSlices named after the
                    // cluster. When m_registers is null, Slices stays empty.
                    wr.WriteStartElement("Slices");
                    wr.WriteAttributeString("Name", "");
                    if (periph.m_registers != null)
                    {
                        if ((periph.m_registers.m_register != null) && periph.m_registers.m_register.Count > 0)
                        {
                            wr.WriteStartElement("SubSlices");
                            wr.WriteAttributeString("Name", "");
                            foreach (Object obj in periph.m_registers.m_register)
                            {
                                CreateXML(periph.m_name, wr, obj, RegUpperCase, ElementChildDescribeBitfiledState);

                            }
                            wr.WriteEndElement();
                        }
                        if ((periph.m_registers.m_cluster != null) && periph.m_registers.m_cluster.Count > 0)
                        {
                            WriteClusters(periph.m_registers.m_cluster, wr, RegUpperCase, ElementChildDescribeBitfiledState);
                        }
                    }

                    // Closes Slices and then IPCore, in reverse order of opening.
                    wr.WriteEndElement();
                    wr.WriteEndElement();
                    wr.Flush();
                    wr.Close();

                    var sr = new StreamReader(stream);
                    stream.Position = 0;

                    // All three lists are appended together, so an index refers to the same
                    // peripheral in each.
                    m_XMLs.Add(sr.ReadToEnd());
                    m_XMLsIDs.Add("xml" + i);
                    m_XMLsNames.Add(periph.m_name);
                }
            }
            catch (XmlSchemaValidationException xmlschv)
            {
                throw new SvdToXmlConverterException(xmlschv, xmlschv.SourceUri, xmlschv.Message);
            }
            catch (XmlSchemaException xmlscherror)
            {
                throw new SvdToXmlConverterException(xmlscherror, xmlscherror.SourceUri, xmlscherror.Message);
            }
            catch (XmlException xmlerror)
            {
                throw new SvdToXmlConverterException(xmlerror, xmlerror.SourceUri, xmlerror.Message);
            }
            catch (InvalidOperationException invalidOpError)
            {
                // check to see if we have a known type to enhance the message..
                if (invalidOpError.InnerException == null)
                {
                    throw new SvdToXmlConverterException(invalidOpError, null, invalidOpError.Message);
                }
                // GetType() is compared exactly, so an inner exception of a derived type does not
                // match an earlier branch. For example, an inner XmlSchemaValidationException
                // reaches only the third branch.
                if (invalidOpError.InnerException.GetType() == typeof(XmlException))
                {
                    XmlException innerX = invalidOpError.InnerException as XmlException;
                    throw new SvdToXmlConverterException(invalidOpError, innerX, innerX.SourceUri, invalidOpError.Message, innerX.Message);
                }
                else if (invalidOpError.InnerException.GetType() == typeof(XmlSchemaException))
                {
                    XmlSchemaException innerS = invalidOpError.InnerException as XmlSchemaException;
                    throw new SvdToXmlConverterException(invalidOpError, innerS, innerS.SourceUri, invalidOpError.Message, innerS.Message);
                }
                else if (invalidOpError.InnerException.GetType() == typeof(XmlSchemaValidationException))
                {
                    XmlSchemaValidationException innerSV = invalidOpError.InnerException as XmlSchemaValidationException;
                    throw new SvdToXmlConverterException(invalidOpError, innerSV, innerSV.SourceUri, invalidOpError.Message, innerSV.Message);
                }
                else
                {
                    // give at least some information...
                    throw new SvdToXmlConverterException(invalidOpError, null, invalidOpError.Message);
                }
            }
            catch (SvdToXmlConverterException scex)
            {
                // Passes the converter's own exception through, so the general catch does not wrap
                // it a second time.
                throw scex;
            }
            catch (ThreadAbortException)
            {
                // do nothing
            }
            catch (Exception ex)
            {
                throw new SvdToXmlConverterException(ex, null, ex.Message);
            }

        }



        private bool SubsystemHasBaseAddress(Peripheral sub)
        {
            bool val = false;
            foreach (Object obj in sub.m_registers.m_register)
            {
                if (obj.GetType() == typeof(Peripheral))
                {
                    if (true == SubsystemHasBaseAddress((Peripheral)obj))
                        val = true;
                }
            }
            return val;
        }

        /// <summary>
        /// Returns true when the combined length of enumerated-value names (isName true) or
        /// descriptions (isName false) exceeds 4095. For example, three names of 1500 characters
        /// each total 4500 and give true.
        /// </summary>
        private bool isBitfldValuesOversize(EnumeratedValues value, bool isName)
        {
            int length = 0;

            foreach (EnumeratedValue ev in value.m_enumeratedValue)
            {
                // Only entries with a non-empty name are counted, even when descriptions are being
                // summed.
                if (!string.IsNullOrEmpty(ev.mName))
                {
                    if (isName == true)
                    {
                        length = length + ev.mName.Length;
                    }
                    else
                    {
                        length = length + ev.mDescription.Length;
                    }
                }
            }
            if (length > 4095)
                return true;
            return false;
        }
    }
}
