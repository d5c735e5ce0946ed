using System.Runtime.CompilerServices;

namespace Účetní.Tests;

internal static class Prostredi
{
    /// <summary>
    /// The program keeps its settings under the user's local application data; the tests point
    /// that folder at a fresh temporary one, so no run reads or writes the real settings.
    /// </summary>
    [ModuleInitializer]
    internal static void OddelitNastaveni() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("ucetni-nastaveni-").FullName);
}
