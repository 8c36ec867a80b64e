/*
 * Supplies fixed XML texts and helpers that the compile tests share. Load puts a module document,
 * the UART document and the Top document into a PerfileXML. Settings names the output files inside
 * a folder, and TempFolder makes a new folder on each call so that tests never write to the same
 * place. A test can pass an edited Timer text to Load, which changes one detail and keeps the rest
 * as it is.
 */
using System;
using System.Collections.Generic;
using System.IO;
using perfilexmllib;

namespace tests
{
    /// <summary>
    /// Hand-written intermediate documents: a Top document with two timers and a UART, and the
    /// IPCore documents of their modules.
    /// </summary>
    public static class PerfileDocuments
    {
        /// <summary>
        /// The id of each Module here must match the id element of one IPCore text, and its base
        /// address is what the per output shows after base. UART is listed before TIMERS, and the
        /// sort test relies on this to see the order change.
        /// </summary>
        public const string Top = @"<Top Name='CHIP'>
  <SubSystem Name='UART'>
    <Module id='xml1' base='0x40002000'><ShortName>UART</ShortName><LongName>Serial port</LongName></Module>
  </SubSystem>
  <SubSystem Name='TIMERS'>
    <Module id='xml0' base='0x40000000'><ShortName>TIM0</ShortName><LongName>Timer</LongName></Module>
  </SubSystem>
</Top>";

        /// <summary>
        /// Covers the access kinds read-write, read-only, hidden and write-only. It holds a field
        /// with listed values, a field whose states exist only in its LongName, and an event field.
        /// It also holds the sub-slices CH[0] and CH[1], which carry the same register 0x20 apart.
        /// CTRL lies at slice offset 0x10 plus register offset 0x4, so the output shows it at 0x14.
        /// </summary>
        public const string Timer = @"<IPCore><id>xml0</id><ShortName>TIM0</ShortName><LongName>Timer</LongName>
  <Slices Name=''>
    <SubSlices Name=''>
      <Slice offset='0x10' size='4' access='read-write'><Name>CTRL</Name>
        <Registers><Register offset='0x4' size='4'><ShortName>CTRL</ShortName><LongName>Control register. More text.</LongName>
          <Fields>
            <Field range='0:0'><ShortName>EN</ShortName><LongName>Enable</LongName>
              <Values><Entry><Value>0</Value><Description>Disabled</Description></Entry><Entry><Value>1</Value><Description>Enabled</Description></Entry></Values></Field>
            <Field range='2:1'><ShortName>PAR</ShortName><LongName>Parity selection. 0: Even parity 1: Odd parity</LongName></Field>
            <Field range='3:3'><ShortName>EV</ShortName><LongName>Event</LongName><Access>RW_EventFld</Access></Field>
          </Fields></Register></Registers></Slice>
      <Slice offset='0x20' size='4' access='read-only'><Name>STAT</Name>
        <Registers><Register offset='0x0' size='4'><ShortName>STAT</ShortName><LongName>Status</LongName></Register></Registers></Slice>
      <Slice offset='0x24' size='2' access='hidden'><Name>KEY</Name>
        <Registers><Register offset='0x0' size='2'><ShortName>KEY</ShortName><LongName>Key</LongName></Register></Registers></Slice>
    </SubSlices>
    <SubSlices Name='CH[0]'>
      <Slice offset='0x100' size='4' access='write-only'><Name>CCR</Name><Registers><Register offset='0x0' size='4'><ShortName>CCR</ShortName><LongName>Capture</LongName></Register></Registers></Slice>
    </SubSlices>
    <SubSlices Name='CH[1]'>
      <Slice offset='0x120' size='4' access='write-only'><Name>CCR</Name><Registers><Register offset='0x0' size='4'><ShortName>CCR</ShortName><LongName>Capture</LongName></Register></Registers></Slice>
    </SubSlices>
  </Slices>
</IPCore>";

        /// <summary>
        /// A second module with a single byte-wide register, so the output holds two modules whose
        /// menu items can be compared.
        /// </summary>
        public const string Uart = @"<IPCore><id>xml1</id><ShortName>UART</ShortName><LongName>Serial port</LongName>
  <Slices Name=''>
    <SubSlices Name=''>
      <Slice offset='0x8' size='1' access='read-write'><Name>DATA</Name>
        <Registers><Register offset='0x0' size='1'><ShortName>DATA</ShortName><LongName>Data</LongName>
          <Fields><Field range='7:0'><ShortName>D</ShortName><LongName>Data</LongName></Field></Fields></Register></Registers></Slice>
    </SubSlices>
  </Slices>
</IPCore>";

        /// <summary>
        /// The list of module names follows the order of the list of documents. The Top id CHIP and
        /// the name perchip.p are passed along as given.
        /// </summary>
        public static PerfileXML Load(string timer = Timer)
        {
            PerfileXML perfile = new PerfileXML();
            perfile.LoadXMLs(new List<string> { timer, Uart }, new List<string> { "TIM0", "UART" }, Top, "CHIP", "", null, null, "perchip.p");
            return perfile;
        }

        /// <summary>
        /// Only the output folder and the two file names are set. Every other option keeps its
        /// default, so a test that needs useRepeatCommands or sorting turns it on itself.
        /// </summary>
        public static PerfileXMLCompilationSettings Settings(string outputPath)
        {
            PerfileXMLCompilationSettings settings = new PerfileXMLCompilationSettings();
            settings.outputPath = outputPath;
            settings.outputPerFilename = "perchip.per";
            settings.outputPFilename = "perchip.p";
            return settings;
        }

        public static string TempFolder()
        {
            // A GUID without hyphens makes each folder name unique, so tests that run in parallel
            // write to separate folders.
            string folder = Path.Combine(Path.GetTempPath(), "svdconverter-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
