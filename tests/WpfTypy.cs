using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;

namespace Účetní.Tests;

/// <summary>
/// Hands the WpfTypy helper to the runtime when PresentationCore is asked for, which on Linux
/// happens when EF Core reads the type of a model property, and PresentationFramework when a
/// service that names message-box enums is compiled.
/// </summary>
internal static class WpfTypy
{
    [ModuleInitializer]
    internal static void Registrovat() =>
        AssemblyLoadContext.Default.Resolving += (kontext, nazev) => nazev.Name is "PresentationCore" or "PresentationFramework"
            ? kontext.LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, "wpf-typy", nazev.Name + ".dll"))
            : null;
}
