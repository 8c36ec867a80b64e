/*
 * Runs the console program end to end on SVD folders made in a temporary location and checks its
 * exit code, what it prints, and the per, p, menu and include files it writes. Run captures the
 * console around Program.Main and restores it even when the exit-code assertion fails. Input makes
 * the input folder, whose name becomes part of every output file name. SecondDevice derives a
 * second SVD text from the first, so the multi-device test can check which parts land under a sif
 * cpuis condition.
 */
using System;
using System.IO;
using consolesvdconverter;
using Xunit;

namespace tests
{
    /// <summary>
    /// The console program, from its start. The tests of this class run one after another, since
    /// they read the console.
    /// </summary>
    public class ConsoleConverterTests
    {
        /// <summary>
        /// A second device: it shares the timers, has LOCK where the first has KEY, its UART at
        /// another base, one more timer and an SPI that the first lacks.
        /// </summary>
        private static string SecondDevice(string text)
        {
            // Renames the device, whose name is the one the conditions test, and moves UART0's
            // base.
            text = text.Replace("<name>CHIPA</name>", "<name>CHIPB</name>").Replace("<baseAddress>0x40002000</baseAddress>", "<baseAddress>0x50002000</baseAddress>");
            // The search text must match the SVD text exactly, newline and indentation included;
            // otherwise Replace leaves the text unchanged and the KEY and LOCK assertions fail.
            text = text.Replace("<name>KEY</name>\n          <description>Key</description>\n          <addressOffset>0x30</addressOffset>", "<name>LOCK</name>\n          <description>Lock</description>\n          <addressOffset>0x34</addressOffset>");
            // Inserts the two peripherals before the closing tag, adding them to the device
            // without replacing any.
            return text.Replace("  </peripherals>", @"    <peripheral derivedFrom='TIMER0'><name>TIMER2</name><baseAddress>0x40004000</baseAddress></peripheral>
    <peripheral><name>SPI0</name><description>SPI</description><baseAddress>0x40003000</baseAddress>
      <registers><register><name>CR</name><description>Config</description><addressOffset>0x0</addressOffset></register></registers></peripheral>
  </peripherals>");
        }

        private static string Run(int exitCode, params string[] args)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // The assertion sits inside try, so a wrong exit code still restores the console
                // for the other tests.
                Assert.Equal(exitCode, Program.Main(args));
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        private static string Input(string folder)
        {
            // The folder's name becomes the output file names: a folder named chip gives
            // perchip.per, perchip.p, menchip.men and menchip.m.
            string input = Path.Combine(PerfileDocuments.TempFolder(), folder);
            Directory.CreateDirectory(input);
            return input;
        }

        [Fact]
        public void Main_OnAFolderWithOneSvdFileWritesAllFilesWithoutSif()
        {
            string input = Input("chip");
            File.Copy(SvdFiles.Chip, Path.Combine(input, "chip.svd"));
            string output = Path.Combine(PerfileDocuments.TempFolder(), "out");

            // Nothing printed and exit code 0 mean the file converted.
            Assert.Equal("", Run(0, input, output));

            string per = File.ReadAllText(Path.Combine(output, "perchip.per"));
            Assert.Contains("    base 0x40001000\n    group.long 0x0++0x03\n    line.long 0x00 \"CTRL,Control register\"\n", per);
            Assert.Contains("%include output/timer0.ph", File.ReadAllText(Path.Combine(output, "perchip.p")));
            Assert.Contains("menuitem \"UART0;Serial port\"", File.ReadAllText(Path.Combine(output, "menchip.men")));
            Assert.Contains("menuitem \"UART0;Serial port\"", File.ReadAllText(Path.Combine(output, "menchip.m")));
            // Directory.GetFiles has no fixed order, so the names are sorted before comparing;
            // each of the two peripherals gets one include.
            string[] includes = Array.ConvertAll(Directory.GetFiles(Path.Combine(output, "output")), Path.GetFileName);
            Array.Sort(includes);
            Assert.Equal(new[] { "timer0.ph", "uart0.ph" }, includes);
            // With one device nothing differs between devices, so no file holds any sif.
            foreach (string file in Directory.GetFiles(output, "*", SearchOption.AllDirectories))
                Assert.DoesNotContain("sif", File.ReadAllText(file));
        }

        [Fact]
        public void Main_OnSeveralSvdFilesWritesWhatOnlySomeHoldUnderTheirConditions()
        {
            string input = Input("chips");
            File.Copy(SvdFiles.Chip, Path.Combine(input, "chipa.svd"));
            SvdFiles.Variant(input, "chipb.svd", SecondDevice);
            string output = Path.Combine(PerfileDocuments.TempFolder(), "out");

            Assert.Equal("", Run(0, input, output));

            string per = File.ReadAllText(Path.Combine(output, "perchips.per"));
            // TIMER0 is the same in both devices, so it is written without a condition under the
            // TIMERS tree.
            Assert.Contains("autoindent.on center tree\n\ntree \"TIMERS (Timer)\"\n    tree \"TIMER0\"\n        base 0x40000000\n        group.long 0x0++0x03\n", per);
            Assert.Contains("        sif cpuis(\"CHIPA\")\n            wgroup.long 0x30++0x03\n            line.long 0x00 \"KEY,Key\"\n        endif\n", per);
            Assert.Contains("        sif cpuis(\"CHIPB\")\n            wgroup.long 0x34++0x03\n            line.long 0x00 \"LOCK,Lock\"\n        endif\n", per);
            Assert.Contains("    sif cpuis(\"CHIPB\")\n        tree \"TIMER2\"\n            base 0x40004000\n", per);
            // UART0 exists in both devices at different bases, so only its base line is split into
            // sif and elif.
            Assert.Contains("tree \"UART0 (Serial port)\"\n    sif cpuis(\"CHIPA\")\n        base 0x40002000\n    elif cpuis(\"CHIPB\")\n        base 0x50002000\n    endif\n", per);
            Assert.Contains("sif cpuis(\"CHIPB\")\n    tree \"SPI0 (SPI)\"\n        base 0x40003000\n", per);
            Assert.Contains("sif cpuis(\"CHIPB\")\n    tree \"SPI0 (SPI)\"\n        base 0x40003000\n        %include output/spi0.ph\n", File.ReadAllText(Path.Combine(output, "perchips.p")));
            Assert.Contains("if (cpuis(\"CHIPB\"))\n        (\n            menuitem \"SPI0;SPI\" \"per , \"\"SPI0 (SPI),SPI0\"\"\"\n        )\n", File.ReadAllText(Path.Combine(output, "menchips.men")));
            Assert.Contains("if (cpuis(\"CHIPB\"))\n            (\n                menuitem \"TIMER2\"", File.ReadAllText(Path.Combine(output, "menchips.m")));
        }

        [Fact]
        public void Main_WithASpecialElementsFileHidesItsRegister()
        {
            string input = Input("chip");
            File.Copy(SvdFiles.Chip, Path.Combine(input, "chip.svd"));
            string special = Path.Combine(input, "special.txt");
            // Marks UART0's DATA register hidden, so it gets hgroup and hide instead of group and
            // line; ++0x00 shows it is one byte wide.
            File.WriteAllText(special, "<module=\"UART0\"><register name=\"DATA\"><type=\"hidden\">\n");
            string output = Path.Combine(PerfileDocuments.TempFolder(), "out");

            Run(0, input, output, special);

            Assert.Contains("    hgroup.byte 0x8++0x00\n    hide.byte 0x00 \"DATA,Data\"\n", File.ReadAllText(Path.Combine(output, "perchip.per")));
        }

        [Fact]
        public void Main_WithoutTheFoldersPrintsTheUsage()
        {
            Assert.Equal("Usage: consolesvdconverter <folder with .svd files> <output folder> [<special elements file>]" + Environment.NewLine, Run(1));
        }

        [Fact]
        public void Main_OnAMalformedSvdFilePrintsTheConverterErrorAndWritesNothing()
        {
            string input = Input("bad");
            // Cuts the text off before </peripherals>, leaving XML that cannot be parsed.
            SvdFiles.Variant(input, "bad.svd", text => text.Substring(0, text.IndexOf("</peripherals>")));
            string output = Path.Combine(PerfileDocuments.TempFolder(), "out");

            string printed = Run(1, input, output);
            Assert.StartsWith("ERROR: ", printed);
            // Counting "\n" checks that exactly one line was printed, whether lines end in "\n" or
            // "\r\n".
            Assert.Equal(1, printed.Split('\n').Length - 1);
            // A single file that fails leaves no output folder at all.
            Assert.False(Directory.Exists(output));
        }

        [Fact]
        public void Main_SkipsAFurtherSvdFileThatFailsToConvert()
        {
            string input = Input("chip");
            File.Copy(SvdFiles.Chip, Path.Combine(input, "chip.svd"));
            // A second file that is not valid XML is reported but does not change the exit code;
            // only the first device is converted, so no sif appears.
            File.WriteAllText(Path.Combine(input, "small.svd"), "<device");
            string output = Path.Combine(PerfileDocuments.TempFolder(), "out");

            Assert.StartsWith("ERROR: ", Run(0, input, output));
            Assert.DoesNotContain("sif", File.ReadAllText(Path.Combine(output, "perchip.per")));
        }

        [Fact]
        public void Main_OnAFolderWithoutSvdFilesWritesNothing()
        {
            string output = Path.Combine(PerfileDocuments.TempFolder(), "out");

            // An empty folder is reported and no output folder is made.
            Assert.Equal("Cannot convert empty directory!" + Environment.NewLine, Run(1, Input("empty"), output));
            Assert.False(Directory.Exists(output));
        }

        [Fact]
        public void Main_PrintsWhyTheOutputCannotBeWritten()
        {
            string input = Input("chip");
            File.Copy(SvdFiles.Chip, Path.Combine(input, "chip.svd"));
            // The output path is an existing file, so the output folder cannot be created there.
            string output = Path.Combine(input, "chip.svd");

            Assert.StartsWith("Cannot create output directory: ", Run(1, input, output));
        }
    }
}
