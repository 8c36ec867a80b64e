/*
 * Runs the SVD converter on the test chip file and on edited copies of it, then compiles the
 * result into per files through SvdFiles and checks the text. The copies are written into
 * temporary folders. They add a peripheral with arrays and clusters, cut the file short, change
 * its schema version or remove its peripherals. Other tests check the option that names values
 * after their descriptions, the special-elements file, the messages for rejected files, and the
 * log that Logger writes.
 */
using System.IO;
using perfilexmllib;
using svdtoxmllib;
using Xunit;

namespace tests
{
    public class SvdToXmlConverterTests
    {
        [Fact]
        public void ConvertToXML_GivesDocumentsThatCompileIntoPerFiles()
        {
            string per = SvdFiles.CompileToPer(SvdFiles.Chip);

            // The expected texts come from the content of data/chip.svd, from whole module
            // openings down to single fields.
            Assert.Contains("tree \"TIMERS (Timer)\"\n    base 0x40000000\n    group.long 0x0++0x03\n    line.long 0x00 \"CTRL,Control register\"\n", per);
            // A 16-bit field at 16.--31. in a long register is written as hexmask.long.word.
            Assert.Contains("        hexmask.long.word 0x00 16.--31. 1. \"PRESC,Prescaler\"\n", per);
            Assert.Contains("        bitfld.long 0x00 8. \"PAR,Parity selection\" \"0: Even parity,1: Odd parity\"\n", per);
            // MODE covers three bits, so it lists eight state slots. Each value the file does not
            // name shows as ?, and the name Fast appears at two positions.
            Assert.Contains("        bitfld.long 0x00 4.--6. \"MODE,Mode\" \"?,Slow,?,?,Fast,?,Fast,?\"\n", per);
            Assert.Contains("        bitfld.long 0x00 0. \"EN,Enable\" \"Disabled,Enabled\"\n", per);
            Assert.Contains("    group.word 0x1C++0x01\n    line.word 0x00 \"CCR3,Capture compare\"\n", per);
            Assert.Contains("    wgroup.long 0x30++0x03\n    line.long 0x00 \"KEY,Key\"\n", per);
            // CH[1] is a copy of a cluster. Its register at 0x124 is read-only, so it is written
            // as rgroup.
            Assert.Contains("    tree \"CH[1]\"\n        rgroup.long 0x124++0x03\n        line.long 0x00 \"CNT,Channel counter\"\n", per);
            Assert.Contains("tree \"UART0 (Serial port)\"\n    base 0x40002000\n    group.byte 0x8++0x00\n    line.byte 0x00 \"DATA,Data\"\n", per);
        }

        [Fact]
        public void ConvertToXML_ExpandsTheArraysOfADerivedPeripheralOnce()
        {
            string per = SvdFiles.CompileToPer(SvdFiles.Chip);

            // A derived peripheral at 0x40001000 starts with the same register layout as the
            // timer.
            Assert.Contains("    base 0x40001000\n    group.long 0x0++0x03\n", per);
            // The counts of 2 expect CCR3 and the CH[1] tree once in the timer and once in its
            // derived peripheral, and nowhere else.
            Assert.Equal(2, per.Split(new[] { "\"CCR3," }, System.StringSplitOptions.None).Length - 1);
            Assert.Equal(2, per.Split(new[] { "tree \"CH[1]\"" }, System.StringSplitOptions.None).Length - 1);
            // No register named CCR00 may appear anywhere in the output.
            Assert.DoesNotContain("CCR00", per);
        }

        [Fact]
        public void ConvertToXML_ExpandsIndexRangesArraysWithoutDescriptionAndNestedClusters()
        {
            // ARR adds a register array with dimIndex 2-3 and field arrays, one with a numeric
            // range and one with the letters A,B. It also adds the same nested cluster SUB twice:
            // once inside the array cluster CH[%s] and once inside the plain cluster GRP.
            string svd = SvdFiles.Variant(PerfileDocuments.TempFolder(), "arrays.svd", text => text.Replace("  </peripherals>", @"    <peripheral><name>ARR</name><description>Arrays</description><baseAddress>0x40005000</baseAddress>
      <registers>
        <register><name>R%s</name><addressOffset>0x10</addressOffset><dim>2</dim><dimIncrement>4</dimIncrement><dimIndex>2-3</dimIndex>
          <fields>
            <field><name>B%s</name><bitOffset>0</bitOffset><bitWidth>1</bitWidth><dim>2</dim><dimIncrement>1</dimIncrement><dimIndex>1-2</dimIndex></field>
            <field><name>E%s</name><description>Event</description><bitOffset>4</bitOffset><bitWidth>1</bitWidth><dim>2</dim><dimIncrement>1</dimIncrement><dimIndex>A,B</dimIndex>
              <enumeratedValues><enumeratedValue><name>Off</name><value>0</value></enumeratedValue><enumeratedValue><name>On</name><value>1</value></enumeratedValue></enumeratedValues></field>
          </fields></register>
        <cluster><dim>2</dim><dimIncrement>0x20</dimIncrement><name>CH[%s]</name><addressOffset>0x100</addressOffset>
          <cluster><name>SUB</name><addressOffset>0x10</addressOffset><register><name>IN</name><description>Inner</description><addressOffset>0x8</addressOffset></register></cluster></cluster>
        <cluster><name>GRP</name><addressOffset>0x200</addressOffset>
          <cluster><name>SUB</name><addressOffset>0x10</addressOffset><register><name>IN</name><description>Inner</description><addressOffset>0x8</addressOffset></register></cluster></cluster>
      </registers></peripheral>
  </peripherals>"));

            string per = SvdFiles.CompileToPer(svd);

            // R2 is at 0x10 and R3 at 0x14 because dimIncrement is 4, and without a description
            // each line shows UNKN_DESC. The copies of a field take the index in place of %s, and
            // the index letter is added to E's description as Event A and Event B. The fields are
            // listed from the highest bit down.
            Assert.Contains("    group.long 0x10++0x03\n    line.long 0x00 \"R2,UNKN_DESC\"\n        bitfld.long 0x00 5. \"EB,Event B\" \"Off,On\"\n        bitfld.long 0x00 4. \"EA,Event A\" \"Off,On\"\n        bitfld.long 0x00 1. \"B2,\" \"0,1\"\n        bitfld.long 0x00 0. \"B1,\" \"0,1\"\n    group.long 0x14++0x03\n    line.long 0x00 \"R3,UNKN_DESC\"\n", per);
            // CH[1] starts at 0x100 + 0x20, SUB adds 0x10 and IN adds 0x8, which makes 0x120 +
            // 0x10 + 0x8 = 0x138. In GRP the same sum is 0x200 + 0x10 + 0x8 = 0x218.
            Assert.Contains("    tree \"CH[1]\"\n        tree \"SUB\"\n            group.long 0x138++0x03\n            line.long 0x00 \"IN,Inner\"\n", per);
            Assert.Contains("    tree \"GRP\"\n        tree \"SUB\"\n            group.long 0x218++0x03\n            line.long 0x00 \"IN,Inner\"\n", per);
        }

        [Fact]
        public void ConvertToXML_WithElementChildDescribeBitfiledStateNamesValuesAfterTheirDescriptions()
        {
            PerfileXMLCompilationSettings settings = new PerfileXMLCompilationSettings();
            settings.Special_deserialize("none");

            // The last argument, 1, turns on elementChildDescribeBitfiledState. Only the first
            // document in m_XMLs is checked, and the test expects it to be the timer.
            string timer = SvdFiles.Convert(SvdFiles.Chip, settings, 1).m_XMLs[0];

            // Carriage returns are removed because the expected text spans two lines. With the
            // option on, the value 1 is expected to carry the description Timer on, not the name
            // Enabled.
            Assert.Contains("<Value>1</Value>\n                    <Description>Timer on</Description>", timer.Replace("\r", ""));
            Assert.DoesNotContain("<Description>Enabled</Description>", timer);
        }

        [Fact]
        public void ConvertToXML_SpecialElementsHideARegisterOrMakeItWriteOnly()
        {
            string folder = PerfileDocuments.TempFolder();
            string special = Path.Combine(folder, "special.txt");
            // Each line names a module, a register and a type. CTRL of TIMER0 becomes hidden and
            // DATA of UART0 becomes write-only.
            File.WriteAllText(special, "<module=\"TIMER0\"><register name=\"CTRL\"><type=\"hidden\">\n<module=\"UART0\"><register name=\"DATA\"><type=\"write-only\">\n");

            string per = SvdFiles.CompileToPer(SvdFiles.Chip, special);

            // The hidden CTRL gives hgroup and hide, while the next register, at 0x10, is still
            // written as a normal group.
            Assert.Contains("    hgroup.long 0x0++0x03\n    hide.long 0x00 \"CTRL,Control register\"\n    group.word 0x10++0x01\n", per);
            Assert.Contains("    wgroup.byte 0x8++0x00\n", per);
        }

        [Fact]
        public void ConvertToXML_RefusesAMalformedFile()
        {
            // Cutting the text before </peripherals> leaves the XML unclosed. The test expects the
            // parser's end-of-file message after the ERROR: prefix.
            string svd = SvdFiles.Variant(PerfileDocuments.TempFolder(), "bad.svd", text => text.Substring(0, text.IndexOf("</peripherals>")));

            System.Exception e = Assert.Throws<SvdToXmlConverterException>(() => SvdFiles.Convert(svd, new PerfileXMLCompilationSettings()));
            Assert.StartsWith("ERROR: ", e.Message);
            Assert.Contains("Unexpected end of file", e.Message);
        }

        [Fact]
        public void ConvertToXML_RefusesASchemaVersionItCannotAccept()
        {
            // A schemaVersion that is not a number fails the check against svd.xsd, so the message
            // names the attribute.
            string svd = SvdFiles.Variant(PerfileDocuments.TempFolder(), "version.svd", text => text.Replace("schemaVersion=\"1.3\"", "schemaVersion=\"one\""));

            SvdToXmlConverterException e = Assert.Throws<SvdToXmlConverterException>(() => SvdFiles.Convert(svd, new PerfileXMLCompilationSettings()));
            Assert.Contains("'schemaVersion' attribute is invalid", e.Message);
        }

        [Fact]
        public void ConvertToXML_RefusesADeviceWithoutPeripherals()
        {
            // Keeps everything before <peripherals> and closes the device. The file stays well
            // formed but has no peripherals, and the device name in the message comes from
            // chip.svd.
            string svd = SvdFiles.Variant(PerfileDocuments.TempFolder(), "empty.svd", text => text.Substring(0, text.IndexOf("<peripherals>")) + "</device>");

            SvdToXmlConverterException e = Assert.Throws<SvdToXmlConverterException>(() => SvdFiles.Convert(svd, new PerfileXMLCompilationSettings()));
            Assert.Equal("ERROR: Device 'CHIPA' has no peripherals", e.Message);
        }

        [Fact]
        public void Logger_WritesItsMessagesIntoSvdlogBesideTheGivenPath()
        {
            string folder = PerfileDocuments.TempFolder();
            // Logger takes the path of an SVD file and writes svdlog.log into the same folder.
            // After close, the file holds one line for each addMessage call, in the order of the
            // calls.
            Logger logger = new Logger(Path.Combine(folder, "chip.svd"));
            logger.addMessage("first");
            logger.addMessage("second");
            logger.close();

            Assert.Equal(new[] { "first", "second" }, File.ReadAllLines(Path.Combine(folder, "svdlog.log")));
        }
    }
}
