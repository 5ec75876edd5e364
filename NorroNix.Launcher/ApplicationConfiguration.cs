namespace NorroNix.Launcher;

/// <summary>
/// The start-up settings that the .NET 6+ WinForms generator would write; net48 has no generator.
/// </summary>
static class ApplicationConfiguration
{
    public static void Initialize() { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); }
}
