/*
 * Wraps each of the program's checks in an xUnit fact. Spustit hands every check a new temporary
 * folder and removes that folder afterwards.
 */
using Xunit;

namespace Účetní.Tests;

/// <summary>
/// Runs the program's own checks (src/*Checks.cs), each on a fresh temporary folder.
/// </summary>
public class KontrolyPrvnihoCommitu
{
    private static void Spustit(Action<string> kontrola)
    {
        var slozka = Directory.CreateTempSubdirectory("ucetni-test-").FullName;
        try { kontrola(slozka); }
        finally
        {
            // Pools are cleared so that no pooled SQLite connection keeps files open during the
            // delete. An IOException from the delete is ignored, so cleanup cannot fail the test.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            try { Directory.Delete(slozka, true); } catch (IOException) { }
        }
    }

    [Fact]
    public void SessionLifecycle() => Spustit(SessionLifecycleChecks.Run);

    [Fact]
    public void LicenseIco() => Spustit(LicenseIcoChecks.Run);

    [Fact]
    public void AuditConsistency() => Spustit(AuditConsistencyChecks.Run);

    [Fact]
    public void AssetTransferIntegration() => Spustit(AssetTransferIntegrationChecks.Run);

    [Fact]
    public void StartupDiagnostics() => Spustit(StartupDiagnosticsChecks.Run);
}
