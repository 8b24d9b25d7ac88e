namespace GarsaNia;
internal static partial class PluginUpdates
{
    // "1.2.2" style addon versions compared part by part; an unreadable version ranks lowest.
    internal static System.Version VersionValue(string version) => System.Version.TryParse(version, out var value) ? value : new System.Version(0, 0);
}
