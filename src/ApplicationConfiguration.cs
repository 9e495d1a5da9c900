namespace EDCompanion.Reader;

/// <summary>
/// Forms setup that net48 has: visual styles on, compatible text rendering off.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
