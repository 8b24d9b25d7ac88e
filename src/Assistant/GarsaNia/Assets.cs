using System.Reflection;
using System.Text;
namespace GarsaNia;
static class Assets
{
 internal const string WindowTitle="咕咕赚钱助手同步器";
 private const string IconName="meltato.ico";
 internal static Stream Open(string suffix){var assembly=Assembly.GetExecutingAssembly();var name=assembly.GetManifestResourceNames().Single(n=>n.EndsWith(suffix,StringComparison.Ordinal));return assembly.GetManifestResourceStream(name)!;}
 internal static Bitmap Logo(){using var s=Open("logo-transparent.png");using var image=Image.FromStream(s);return new(image);}
 internal static Icon AppIcon(){using var s=Open(IconName);return new(s);}
 internal static byte[] PluginBytes(string name){return PluginUpdates.Bytes(name);}
 internal static string Plugin(string name)=>Encoding.UTF8.GetString(PluginBytes(name));
}
