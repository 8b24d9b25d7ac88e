/// <summary>
/// Applies WinForms startup defaults: visual styles and TextRenderer-based text drawing, before any
/// form exists.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize() { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); }
}
