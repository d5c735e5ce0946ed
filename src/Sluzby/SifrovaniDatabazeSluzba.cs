/*
 * Derives the SQLite database key from a company ID number (IČO) and keeps the active ID number
 * and key in static state for the rest of the program. NastavitAktivniUdaje must be called before
 * VytvoritAktivniSpojeni, which builds a connection string that carries that key and accepts only
 * .dbs files. VytvoritHeslo stretches the padded ID number plus an optional password with PBKDF2
 * into a hex key. OveritDostupnostSifrovani checks on an open connection that the loaded SQLite
 * library actually encrypts.
 */
using System;
using System.Buffers.Binary;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace Účetní.Sluzby;

internal static class SifrovaniDatabazeSluzba
{
    /// <summary>
    /// PBKDF2 iteration count; together with the fixed salt it fixes the key, so changing either
    /// one stops existing databases from opening.
    /// </summary>
    private const int Iterace = 100_000;
    private static readonly byte[] Sul = Encoding.UTF8.GetBytes("Ucetni.SQLCipher.PBKDF2.v1");
    /// <summary>
    /// Strict UTF-8 without BOM: invalid characters in the password throw instead of being
    /// replaced.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);

    internal static string? AktivniKlic { get; private set; }

    internal static string? AktivniIco { get; private set; }

    /// <summary>
    /// Accepts 1 to 8 ASCII digits after trimming and pads them to eight, so " 123 " becomes
    /// 00000123.
    /// </summary>
    internal static string NormalizovatIco(string ico)
    {
        ArgumentNullException.ThrowIfNull(ico);
        ico = ico.Trim();
        if (ico.Length is < 1 or > 8 || ico.Any(c => c is < '0' or > '9'))
            throw new ArgumentException("IČO musí obsahovat 1 až 8 číslic 0–9.", nameof(ico));

        return ico.PadLeft(8, '0');
    }

    /// <summary>
    /// Same normalization as NormalizovatIco, but returns false instead of throwing, and also
    /// returns false when no ID number is active.
    /// </summary>
    internal static bool OdpovidaAktivnimuIcu(string? ico)
    {
        var hodnota = (ico ?? string.Empty).Trim();
        return AktivniIco is not null
            && hodnota.Length is >= 1 and <= 8
            && hodnota.All(c => c is >= '0' and <= '9')
            && hodnota.PadLeft(8, '0') == AktivniIco;
    }

    internal static void NastavitAktivniUdaje(string ico)
    {
        var normalizovane = NormalizovatIco(ico);
        // The key is derived before either property is set, so an invalid ID number leaves the
        // previous values intact.
        var hash = VytvoritHeslo(normalizovane, null);
        AktivniIco = normalizovane;
        AktivniKlic = hash;
    }

    internal static void ZrusitAktivniUdaje()
    {
        AktivniKlic = null;
        AktivniIco = null;
    }

    internal static SqliteConnectionStringBuilder VytvoritAktivniSpojeni(
        string cesta,
        SqliteOpenMode rezim = SqliteOpenMode.ReadWrite,
        bool immutable = false)
    {
        var fullCesta = System.IO.Path.GetFullPath(cesta);
        if (!string.Equals(System.IO.Path.GetExtension(fullCesta), ".dbs", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Podporována je pouze šifrovaná databáze .dbs.");
        if (AktivniKlic is null)
            throw new InvalidOperationException("Pro šifrovanou databázi není zadáno IČO.");
        if (immutable && rezim != SqliteOpenMode.ReadOnly)
            throw new ArgumentException("Immutable spojení musí být pouze pro čtení.", nameof(rezim));

        return new SqliteConnectionStringBuilder
        {
            DataSource = immutable ? new Uri(fullCesta).AbsoluteUri + "?immutable=1" : fullCesta,
            Mode = rezim,
            Pooling = false,
            Password = AktivniKlic
        };
    }

    internal static string VytvoritHeslo(string ico, string? heslo = null)
    {
        var icoBytes = Utf8.GetBytes(NormalizovatIco(ico));
        var hesloBytes = Utf8.GetBytes(heslo ?? string.Empty);
        // Each part is prefixed with its length as a 4-byte big-endian number, so ID number 1 with
        // password 23 gives different input than ID number 12 with password 3.
        var compound = new byte[8 + icoBytes.Length + hesloBytes.Length];
        byte[]? derived = null;
        try
        {
            BinaryPrimitives.WriteInt32BigEndian(compound.AsSpan(0, 4), icoBytes.Length);
            icoBytes.CopyTo(compound, 4);
            var position = 4 + icoBytes.Length;
            BinaryPrimitives.WriteInt32BigEndian(compound.AsSpan(position, 4), hesloBytes.Length);
            hesloBytes.CopyTo(compound, position + 4);
            derived = Rfc2898DeriveBytes.Pbkdf2(
                compound,
                Sul,
                Iterace,
                HashAlgorithmName.SHA256,
                32);
            // Gives 32 bytes as 64 uppercase hex characters.
            return Convert.ToHexString(derived);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(hesloBytes);
            CryptographicOperations.ZeroMemory(compound);
            if (derived is not null) CryptographicOperations.ZeroMemory(derived);
        }
    }

    /// <summary>
    /// Unlike VytvoritAktivniSpojeni, it takes the key directly and does not check the extension or
    /// the active state.
    /// </summary>
    internal static SqliteConnectionStringBuilder VytvoritSpojeni(
        string cesta,
        string klic,
        bool readOnly = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(cesta);
        ArgumentException.ThrowIfNullOrEmpty(klic);

        return new SqliteConnectionStringBuilder
        {
            DataSource = System.IO.Path.GetFullPath(cesta),
            Password = klic,
            Mode = readOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWrite,
            Pooling = false
        };
    }

    /// <summary>
    /// The connection must already be open, because both probes are run as queries.
    /// </summary>
    internal static void OveritDostupnostSifrovani(SqliteConnection spojeni)
    {
        ArgumentNullException.ThrowIfNull(spojeni);
        if (spojeni.State != System.Data.ConnectionState.Open)
            throw new InvalidOperationException("Spojení musí být otevřené.");

        using var prikaz = spojeni.CreateCommand();
        prikaz.CommandText = "PRAGMA cipher_version";
        var verze = prikaz.ExecuteScalar() as string;
        // SQLite3 Multiple Ciphers, the provider this build loads, names its cipher by PRAGMA cipher.
        if (string.IsNullOrWhiteSpace(verze))
        {
            prikaz.CommandText = "PRAGMA cipher";
            verze = prikaz.ExecuteScalar() as string;
        }
        if (verze == null || string.IsNullOrWhiteSpace(verze))
            throw new NotSupportedException("Načtený poskytovatel SQLite nepodporuje SQLCipher.");
    }
}
