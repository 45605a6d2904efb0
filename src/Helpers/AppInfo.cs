/*
 * Gives the assembly version in three parts, or "0.0.0" when it is absent.
 */
namespace LanriRel.Helpers;

public static class AppInfo
{
    public static string Version { get; } = typeof(AppInfo).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    public static string FullDisplayVersion => "MileDex DJ Helper " + Version;
}
