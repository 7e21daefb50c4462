namespace SelveTo;

/// <summary>
/// The startup configuration that newer Windows Forms SDKs generate and net48 lacks.
/// </summary>
static class ApplicationConfiguration
{
    internal static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
