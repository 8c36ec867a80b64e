/*
 * Compiles the hand-written documents into per files in a new temporary folder and checks the
 * written text. This covers the .per file, the .p include list with its .ph file for each module,
 * and the two menu files. Compile runs compileAndWrite and reads back perchip.per. It loads the
 * default documents unless a test passes a PerfileXML built from an edited Timer text. Other tests
 * cover the repeat option, field state lists, a rejected field, menu alignment and the sorting of
 * subsystems.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using perfilexmllib;
using Xunit;

namespace tests
{
    public class PerfileXMLTests
    {
        /// <summary>
        /// A PerfileXML passed in by the caller is used as it is, so a test can compile the same
        /// object twice with different settings.
        /// </summary>
        private static string Compile(PerfileXMLCompilationSettings settings, PerfileXML perfile = null)
        {
            (perfile ?? PerfileDocuments.Load()).compileAndWrite(settings, null, null, "tests");
            return File.ReadAllText(Path.Combine(settings.outputPath, "perchip.per"));
        }

        [Fact]
        public void CompileAndWrite_WritesPerMenPMAndPhFiles()
        {
            string folder = PerfileDocuments.TempFolder();
            string per = Compile(PerfileDocuments.Settings(folder));

            // The tree title joins the subsystem name with the module LongName in brackets. CTRL
            // sits at slice offset 0x10 plus register offset 0x4, which gives group.long 0x14, and
            // its LongName is cut after the first sentence.
            Assert.Contains("tree \"TIMERS (Timer)\"", per);
            Assert.Contains("    base 0x40000000\n", per);
            Assert.Contains("group.long 0x14++0x03\n", per);
            Assert.Contains("line.long 0x00 \"CTRL,Control register\"\n", per);
            Assert.Contains("rgroup.long 0x20++0x03\n", per);
            // A hidden slice gives hgroup and hide in place of group and line. A size of two bytes
            // gives the word width with the length 0x01.
            Assert.Contains("hgroup.word 0x24++0x01\n    hide.word 0x00 \"KEY,Key\"\n", per);
            Assert.Contains("wgroup.long 0x120++0x03\n", per);
            // An 8-bit field with neither values nor states in its description is written as
            // hexmask, not as bitfld.
            Assert.Contains("hexmask.byte 0x00 0.--7. 1. \"D,Data\"", per);

            string p = File.ReadAllText(Path.Combine(folder, "perchip.p"));
            Assert.Contains("%include output/tim0.ph", p);
            Assert.Contains("%include output/uart.ph", p);
            Assert.Contains("; $Id: perchip.p ", p);
            string ph = File.ReadAllText(Path.Combine(folder, "output", "tim0.ph"));
            Assert.StartsWith("; -----", ph);
            Assert.Contains("\ngroup.long 0x14++0x03\nline.long 0x00 \"CTRL,Control register\"\n", ph);
            Assert.True(File.Exists(Path.Combine(folder, "output", "uart.ph")));

            Assert.Contains("menuitem \"UART;Serial port\" \"per , \"\"UART (Universal Asynchronous Receiver/Transmitter)\"\"\"", File.ReadAllText(Path.Combine(folder, "menchip.men")));
            // Only the menuitem lines are counted. Both must have their "per column at the same
            // position, which is the alignment that the menu file gets after compiling.
            string[] items = File.ReadAllLines(Path.Combine(folder, "menchip.m")).Where(line => line.Trim().StartsWith("menuitem")).ToArray();
            Assert.Equal(2, items.Length);
            Assert.Equal(items[0].IndexOf("\"per"), items[1].IndexOf("\"per"));
        }

        [Fact]
        public void CompileAndWrite_FieldsGetTheirValuesOrTheStatesOfTheirDescription()
        {
            string folder = PerfileDocuments.TempFolder();
            string per = Compile(PerfileDocuments.Settings(folder));

            // EN takes its two listed values. PAR covers bits 2:1, written as 1.--2., and its
            // states come from its LongName. With two bits there are four slots, so the two keys
            // that are not named become ?. EV is written as eventfld because its access is
            // RW_EventFld, and it shows the plain values 0,1.
            Assert.Contains("bitfld.long 0x00 0. \"EN,Enable\" \"Disabled,Enabled\"", per);
            Assert.Contains("bitfld.long 0x00 1.--2. \"PAR,Parity selection\" \"0: Even parity,1: Odd parity,?,?\"", per);
            Assert.Contains("eventfld.long 0x00 3. \"EV,Event\" \"0,1\"", per);
            // The same eventfld line is checked in tim0.ph, so the .ph output also carries the
            // event field.
            Assert.Contains("eventfld.long 0x00 3. \"EV,Event\" \"0,1\"", File.ReadAllText(Path.Combine(folder, "output", "tim0.ph")));
        }

        [Fact]
        public void CompileAndWrite_RefusesAFieldBeyondItsRegisterAndWritesNothing()
        {
            string folder = PerfileDocuments.TempFolder();
            // Puts a one-byte register in front, whose field starts at bit 8, one bit past the
            // register's last bit.
            PerfileXML perfile = PerfileDocuments.Load(PerfileDocuments.Timer.Replace("<Slices Name=''>", "<Slices Name=''><Slice offset='0x0' size='1' access='read-write'><Registers><Register offset='0x0' size='1'><ShortName>BAD</ShortName><Fields><Field range='8:8'><ShortName>F</ShortName></Field></Fields></Register></Registers></Slice>"));

            Exception e = Assert.Throws<PerfileXMLException>(() => Compile(PerfileDocuments.Settings(folder), perfile));
            Assert.Equal("IPCore xml0: Field 'F' overlaps size of register 'BAD'", e.Message);
            // The folder must stay empty, so the error has to come before any file is written.
            Assert.Empty(Directory.GetFileSystemEntries(folder));
        }

        [Fact]
        public void CompileAndWrite_WithRepeatCommandsWritesIndexedSubSlicesOnce()
        {
            PerfileXMLCompilationSettings settings = PerfileDocuments.Settings(PerfileDocuments.TempFolder());
            settings.useRepeatCommands = true;
            string per = Compile(settings);

            // With repeat on, CH[0] and CH[1] fold into one repeat of 2 copies. The first list
            // fills $1 with the indices. The second fills $2 with the offsets 0x00 and 0x20 (0x120
            // minus 0x100), which are added to the first copy's 0x100.
            Assert.Contains("    repeat 2. (list 0. 1.) (list 0x00 0x20)\n        tree \"CH[$1]\"\n            wgroup.long ($2+0x100)++0x03\n", per);
            Assert.Contains("        tree.end\n    repeat.end\n", per);
            // 0x120 must not appear, so the second copy is not also written out in full.
            Assert.DoesNotContain("0x120", per);
        }

        [Fact]
        public void CompileAndWrite_WithRepeatCommandsTakesIndexedSubSlicesThatBeginWithAnEmptyOne()
        {
            PerfileXMLCompilationSettings settings = PerfileDocuments.Settings(PerfileDocuments.TempFolder());
            settings.useRepeatCommands = true;
            string empty = "<SubSlices Name='E'/>";
            // An empty sub-slice opens the first copy, or the second, whose slice then lies in a nested
            // sub-slice.
            string first = PerfileDocuments.Timer.Replace("<SubSlices Name='CH[0]'>", "<SubSlices Name='CH[0]'>" + empty);
            // The second Replace closes the added sub-slice S before Slices ends. It matches the
            // line break and indentation that the Timer text has before </Slices>.
            string later = PerfileDocuments.Timer.Replace("<SubSlices Name='CH[1]'>", "<SubSlices Name='CH[1]'>" + empty + "<SubSlices Name='S'>").Replace("</SubSlices>\n  </Slices>", "</SubSlices></SubSlices>\n  </Slices>");

            // CH[0] and CH[1] stand at the outer indentation with their own offsets 0x100 and
            // 0x120, and each keeps its tree for the empty sub-slice E.
            Assert.Contains("    tree \"CH[0]\"\n        tree \"E\"\n        tree.end\n        wgroup.long 0x100++0x03\n", Compile(settings, PerfileDocuments.Load(first)));
            Assert.Contains("    tree \"CH[1]\"\n        tree \"E\"\n        tree.end\n        tree \"S\"\n            wgroup.long 0x120++0x03\n", Compile(settings, PerfileDocuments.Load(later)));
        }

        [Fact]
        public void AlignMenuItems_CountsATabAsFourSpaces()
        {
            string menu = Path.Combine(PerfileDocuments.TempFolder(), "menchip.m");
            // The first line starts with two tabs, which count as eight columns. The second line
            // has no indentation.
            File.WriteAllText(menu, "\t\tmenuitem \"ABCDEFGH\" \"per , x\"\nmenuitem \"A\" \"per , y\"\n");

            MenuFileFormatter.AlignMenuItems(menu);

            string[] lines = File.ReadAllLines(menu);
            // The check is on the character index. Both lines must have "per at index 32, whatever
            // indentation they started with.
            Assert.Equal(32, lines[0].IndexOf("\"per"));
            Assert.Equal(32, lines[1].IndexOf("\"per"));
        }

        [Fact]
        public void CompileAndWrite_OfTheSameDocumentWithoutRepeatCommandsAfterARepeatWritesEachCopy()
        {
            PerfileXML perfile = PerfileDocuments.Load();
            PerfileXMLCompilationSettings settings = PerfileDocuments.Settings(PerfileDocuments.TempFolder());
            settings.useRepeatCommands = true;
            // The first compile with repeat on runs on the same PerfileXML. The second compile
            // shows that the first left the loaded sub-slices intact, so CH[1] is still written.
            Compile(settings, perfile);
            settings.useRepeatCommands = false;

            string per = Compile(settings, perfile);

            Assert.Contains("tree \"CH[1]\"", per);
            Assert.DoesNotContain("repeat", per);
        }

        [Fact]
        public void CompileAndWrite_WithoutRepeatCommandsWritesEachIndexedSubSlice()
        {
            string per = Compile(PerfileDocuments.Settings(PerfileDocuments.TempFolder()));

            Assert.Contains("tree \"CH[0]\"", per);
            Assert.Contains("tree \"CH[1]\"", per);
            Assert.DoesNotContain("repeat", per);
        }

        [Fact]
        public void Sort_OrdersSubSystemsAndTheirItemsByName()
        {
            PerfileXML perfile = PerfileDocuments.Load();
            SubSystemContainer b = new SubSystemContainer { ShortName = "B" };
            SubSystem a = new SubSystem { Name = "A", Items = new object[0] };
            // Before sorting, mSubSystems[1] is TIMERS, because Top lists UART first. Its items
            // become a container B and a subsystem A, in reverse order.
            perfile.mSubSystems[1].Items = new object[] { b, a };
            PerfileXMLCompilationSettings settings = new PerfileXMLCompilationSettings();
            settings.sortTopModules = true;

            // sortTopModules is the only option set. Sort is expected to order the subsystems by
            // name and then the items inside them, A before B.
            perfile.Sort(settings);

            Assert.Equal(new[] { "TIMERS", "UART" }, perfile.mSubSystems.Select(sub => sub.Name));
            Assert.Equal(new object[] { a, b }, perfile.mSubSystems[0].Items);
        }
    }
}
