namespace AdministradorDatos;

/// <summary>
/// The start-up settings that Program applies before any window: visual styles and the default
/// text rendering.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
