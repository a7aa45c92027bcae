namespace LPGuardians;

/// <summary>
/// What the .NET 6+ source generator of the same name does, written out for .NET Framework 4.8.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
