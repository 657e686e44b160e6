namespace lorneNix;

/// <summary>What the .NET 6+ generator writes for a Windows Forms program, by default.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
