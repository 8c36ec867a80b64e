/// <summary>
/// The entry points that the libraries name without a namespace.
/// </summary>
public static class Module1
{
    /// <summary>
    /// The number of lines that the description file loader puts ahead of a file's own text
    /// before it validates it. It puts none, so warning line numbers stay as they are.
    /// </summary>
    public const int l = 0;

    /// <summary>
    /// Aligns the menu items of a finished .m menu file in place.
    /// </summary>
    public static void au(string mfile_name_path)
    {
        MenuFileFormatter.AlignMenuItems(mfile_name_path);
    }
}
