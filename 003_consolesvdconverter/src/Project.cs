namespace svdconverter
{
    /// <summary>
    /// What one conversion reads: the folder of SVD files, the SVD schema file, and whether the
    /// values of fields are named after their names (0) or their descriptions.
    /// </summary>
    public class Project
    {
        public string TopArchitectureFile;
        public string XmlSchemaFile;
        public int ElementChildDescribeBitfiledState;
    }
}
