using perfilexmllib;
using svdconverter;
using System;
using System.IO;

namespace consolesvdconverter
{
    public class Program
    {
        /// <summary>
        /// Converts the SVD files of a folder into one set of per files, named after the folder,
        /// in the output folder. Returns 1 without the folders or when the conversion fails.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: consolesvdconverter <folder with .svd files> <output folder> [<special elements file>]");
                return 1;
            }

            string name = Path.GetFileName(Path.GetFullPath(args[0]).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));

            PerfileXMLCompilationSettings settings = new PerfileXMLCompilationSettings();
            settings.outputPath = args[1];
            settings.outputPerFilename = "per" + name + ".per";
            settings.outputPFilename = "per" + name + ".p";
            settings.Special_deserialize(args.Length > 2 ? args[2] : null);

            Project project = new Project();
            project.TopArchitectureFile = args[0];
            project.XmlSchemaFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "svd.xsd");
            project.ElementChildDescribeBitfiledState = 0;

            return ConsoleMode.directoryConversion(settings, project) ? 0 : 1;
        }
    }
}
