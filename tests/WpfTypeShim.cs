using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;

namespace LanriRel.Tests;

/// <summary>
/// Linux has no WPF runtime. Library code that names MessageBox enums in a call it never makes
/// still needs them when it is compiled, so this test helper answers the load of
/// PresentationFramework with an in-memory assembly that holds just those enums.
/// </summary>
internal static class WpfTypeShim
{
    [ModuleInitializer]
    internal static void Install() => AssemblyLoadContext.Default.Resolving += (_, name) =>
        name.Name == "PresentationFramework" ? Shim.Value : null;

    private static readonly Lazy<Assembly> Shim = new(() =>
    {
        var assembly = new PersistedAssemblyBuilder(new AssemblyName("PresentationFramework"), typeof(object).Assembly);
        var module = assembly.DefineDynamicModule("PresentationFramework");
        foreach (var name in new[] { "MessageBoxButton", "MessageBoxImage", "MessageBoxResult" })
            module.DefineEnum("System.Windows." + name, TypeAttributes.Public, typeof(int)).CreateType();
        using var image = new MemoryStream();
        assembly.Save(image);
        image.Position = 0;
        return AssemblyLoadContext.Default.LoadFromStream(image);
    });
}
