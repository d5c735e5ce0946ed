/*
 * Packs a ZIP stream into an AES-GCM archive and opens it again. Opening also accepts a plain ZIP
 * and an older AES format keyed by a password only. Both directions load the input through a copy
 * capped at 256 MiB into a stream that wipes its buffer. The 32-byte key comes from PBKDF2-SHA256
 * over the header salt, is optionally mixed with a second string by HMAC, and is zeroed after use.
 * Returned streams start at position zero, and callers must dispose them.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Účetní.Sluzby;

internal static class SifrovanyArchiv
{
    /// <summary>
    /// PBKDF2 iteration count for the current format. The older format is opened with 100,000
    /// iterations.
    /// </summary>
    const int Iterace = 200_000;
    const int MaxDelka = 256 * 1024 * 1024;
    /// <summary>
    /// Magic (8) + mode (1) + salt (16) + nonce (12) = 37 bytes, so the salt starts at offset 9 and
    /// the nonce at 25.
    /// </summary>
    const int Hlavicka = 8 + 1 + 16 + 12;
    const int DelkaTagu = 16;
    static readonly byte[] Magie = Encoding.ASCII.GetBytes("UCETZAL1");

    internal static void Zapsat(Stream zip, Stream vystup, string heslo, bool automaticka,
        string? automatickyKlic = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(heslo);
        // In password mode the second string is mixed into the key, so opening needs both the
        // password and the same string.
        if (!automaticka && string.IsNullOrEmpty(automatickyKlic))
            throw new ArgumentException("Pro zálohu je nutný klíč odvozený z IČO.", nameof(automatickyKlic));

        using var pozadi = NacistOmezene(zip);
        byte[] hlavicka = new byte[Hlavicka];
        Magie.CopyTo(hlavicka, 0);
        // Mode 0 means the key comes from heslo alone. Mode 1 means password plus second string.
        // Otevrit rejects any other value.
        hlavicka[8] = automaticka ? (byte)0 : (byte)1;
        RandomNumberGenerator.Fill(hlavicka.AsSpan(9, DelkaTagu));
        RandomNumberGenerator.Fill(hlavicka.AsSpan(25, 12));
        byte[] nonce = hlavicka.AsSpan(25, 12).ToArray();
        byte[] klic = OdvoditKlicArchivu(heslo, hlavicka.AsSpan(9, DelkaTagu), automaticka ? null : automatickyKlic);
        byte[] sifrovano = new byte[checked((int)pozadi.Length)];
        byte[] tag = new byte[DelkaTagu];
        try
        {
            using var aesGcm = new AesGcm(klic, DelkaTagu);
            // GetBuffer can be longer than the data, hence the slice to Length. The header goes in
            // as associated data, so a changed salt, nonce or mode byte fails the tag.
            aesGcm.Encrypt(nonce, pozadi.GetBuffer().AsSpan(0, (int)pozadi.Length), sifrovano, tag, hlavicka);
            vystup.Write(hlavicka);
            vystup.Write(tag);
            vystup.Write(sifrovano);
        }
        finally { CryptographicOperations.ZeroMemory(klic); }
    }

    internal static MemoryStream Otevrit(Stream vstup, string heslo, string? automatickyKlic)
    {
        // The 53-byte reserve lets an archive whose plaintext sits exactly at the cap still load.
        using var sifrovane = NacistOmezene(vstup, Hlavicka + DelkaTagu);
        var data = sifrovane.GetBuffer().AsSpan(0, (int)sifrovane.Length);
        // Input starting with the ZIP signature is treated as an unencrypted backup and returned
        // as a copy.
        if (data.Length >= 4 && data[0] == 0x50 && data[1] == 0x4B) return Kopie(data);
        if (data.Length >= Magie.Length && data[..Magie.Length].SequenceEqual(Magie))
        {
            // The shortest archive is 37 + 16 = 53 bytes, holding an empty ciphertext. For
            // example, a 1053-byte file decrypts to 1000 bytes.
            if (data.Length < Hlavicka + DelkaTagu || data[8] > 1) throw new InvalidDataException("Neplatný šifrovaný archiv.");
            if (string.IsNullOrEmpty(automatickyKlic)) throw new UnauthorizedAccessException("Pro tuto zálohu je nutné zadat IČO.");
            bool automaticka = data[8] == 0;
            if (!automaticka && string.IsNullOrEmpty(heslo)) throw new UnauthorizedAccessException("Záloha je chráněna heslem.");
            // For mode 0 the second string acts as the password, so it must equal the heslo that
            // Zapsat received.
            byte[] klic = OdvoditKlicArchivu(automaticka ? automatickyKlic : heslo, data.Slice(9, DelkaTagu),
                automaticka ? null : automatickyKlic);
            var vystup = new MazanyMemoryStream();
            try
            {
                int delkaSifry = data.Length - Hlavicka - DelkaTagu;
                vystup.SetLength(delkaSifry);
                using var aesGcm = new AesGcm(klic, DelkaTagu);
                // A wrong key or any altered byte makes Decrypt throw. The catch then disposes the
                // output, which wipes it.
                aesGcm.Decrypt(data.Slice(25, 12), data.Slice(Hlavicka + DelkaTagu), data.Slice(Hlavicka, DelkaTagu),
                    vystup.GetBuffer().AsSpan(0, delkaSifry), data.Slice(0, Hlavicka));
                vystup.Position = 0;
                return vystup;
            }
            catch { vystup.Dispose(); throw; }
            finally { CryptographicOperations.ZeroMemory(klic); }
        }
        if (string.IsNullOrEmpty(heslo)) throw new UnauthorizedAccessException("Starší záloha je chráněna heslem.");
        // Legacy layout: 16-byte salt, 16-byte IV, then whole 16-byte blocks. For example, an
        // 80-byte file holds 48 bytes, which is three blocks.
        if (data.Length < 32 + DelkaTagu || (data.Length - 32) % DelkaTagu != 0)
            throw new InvalidDataException("Neplatný starší šifrovaný archiv.");
        byte[] stareKlic = OdvoditKlic(heslo, data[..DelkaTagu], 100_000);
        var stare = new MazanyMemoryStream();
        try
        {
            // Aes.Create defaults to CBC with PKCS7 padding, and the decryptor relies on those
            // defaults.
            using var aes = Aes.Create();
            aes.Key = stareKlic;
            aes.IV = data.Slice(DelkaTagu, DelkaTagu).ToArray();
            // Reads the ciphertext straight from the loaded buffer without a copy.
            using var src = new MemoryStream(sifrovane.GetBuffer(), 32, data.Length - 32, false);
            using var crypto = new CryptoStream(src, aes.CreateDecryptor(), CryptoStreamMode.Read);
            // The decrypted size gets its own cap because padding removal hides the exact length
            // up front.
            KopirovatOmezene(crypto, stare, MaxDelka);
            stare.Position = 0;
            return stare;
        }
        catch { stare.Dispose(); throw; }
        finally { CryptographicOperations.ZeroMemory(stareKlic); }
    }

    private static byte[] OdvoditKlic(string heslo, ReadOnlySpan<byte> sul, int iterace)
    {
        var heslobytes = Encoding.UTF8.GetBytes(heslo);
        try { return Rfc2898DeriveBytes.Pbkdf2(heslobytes, sul, iterace, HashAlgorithmName.SHA256, 32); }
        finally { CryptographicOperations.ZeroMemory(heslobytes); }
    }

    private static byte[] OdvoditKlicArchivu(string heslo, ReadOnlySpan<byte> sul, string? klicZIco)
    {
        byte[] pbkdf = OdvoditKlic(heslo, sul, Iterace);
        if (klicZIco == null) return pbkdf;
        // Keying HMAC-SHA256 with the PBKDF2 output over this prefixed string yields a key
        // differing from PBKDF2 alone. The intermediate key is zeroed afterwards.
        var material = Encoding.UTF8.GetBytes("Ucetni.Archiv.Ico.v1:" + klicZIco);
        try { return HMACSHA256.HashData(pbkdf, material); }
        finally { CryptographicOperations.ZeroMemory(pbkdf); CryptographicOperations.ZeroMemory(material); }
    }

    private static MazanyMemoryStream Kopie(ReadOnlySpan<byte> data)
    {
        var stream = new MazanyMemoryStream();
        try { stream.Write(data); stream.Position = 0; return stream; }
        catch { stream.Dispose(); throw; }
    }

    private static MazanyMemoryStream NacistOmezene(Stream stream, int rezerva = 0)
    {
        var buffer = new MazanyMemoryStream();
        try { KopirovatOmezene(stream, buffer, MaxDelka + rezerva); buffer.Position = 0; return buffer; }
        catch { buffer.Dispose(); throw; }
    }

    private static void KopirovatOmezene(Stream vstup, Stream vystup, int limit)
    {
        var buffer = new byte[81920];
        try
        {
            int celkem = 0;
            int cteno;
            while ((cteno = vstup.Read(buffer, 0, buffer.Length)) != 0)
            {
                // checked turns overflow into an exception. The limit test runs before writing, so
                // at most limit bytes reach the output.
                celkem = checked(celkem + cteno);
                if (celkem > limit) throw new InvalidDataException("Archiv překračuje maximální podporovanou velikost 256 MiB.");
                vystup.Write(buffer, 0, cteno);
            }
        }
        finally { CryptographicOperations.ZeroMemory(buffer); }
    }

    /// <summary>
    /// Zeroes its whole backing array, including any capacity past Length, when disposed.
    /// </summary>
    private sealed class MazanyMemoryStream : MemoryStream
    {
        protected override void Dispose(bool disposing)
        {
            if (disposing && TryGetBuffer(out var erozovatelny) && erozovatelny.Array != null)
                CryptographicOperations.ZeroMemory(erozovatelny.Array);
            base.Dispose(disposing);
        }
    }
}
