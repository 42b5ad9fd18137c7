/*
 * Checks the installed files against a hashed checklist and narrows where native libraries may be
 * loaded from. VerifyManifest takes the expected list hash from the assembly metadata and compares
 * it with the SHA-256 of the list file in the base directory. It then parses the list into a
 * case-insensitive map from relative path to hash. Files under the base directory are checked
 * against that map, and listed paths must exist. The first mismatch returns a reason string, and
 * null means everything matched.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Resources;

namespace App.DeviceAttestation;

/// <summary>Prüft die installierten Dateien gegen eine gehashte Prüfliste und schränkt die
/// Suche nach nativen Bibliotheken ein.</summary>
static class IntegrityVerifier
{
    internal const string Listenname = "CAMPUS.pruefliste.json";
    /// <summary>
    /// ORed together the flags give 0xA00, so only the application directory and System32 are
    /// searched.
    /// </summary>
    const uint LOAD_LIBRARY_SEARCH_APPLICATION_DIR = 0x200;
    const uint LOAD_LIBRARY_SEARCH_SYSTEM32 = 0x800;

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool SetDefaultDllDirectories(uint directoryFlags);

    /// <summary>Native Bibliotheken nur aus dem Programmordner und System32 laden.</summary>
    public static void EnableSecureDllSearch() =>
        SetDefaultDllDirectories(LOAD_LIBRARY_SEARCH_APPLICATION_DIR | LOAD_LIBRARY_SEARCH_SYSTEM32);

    /// <summary>
    /// The list file is named here as well, because it cannot hash itself and is checked through
    /// the metadata hash instead.
    /// </summary>
    static readonly string[] Ausgenommen = [StringTable.GetText90(), StringTable.GetText91(), StringTable.GetText78()];

    /// <summary>Liefert <c>null</c>, wenn alle Dateien zur Prüfliste passen, sonst den Grund.</summary>
    public static string? VerifyManifest()
    {
        string erwartet = typeof(IntegrityVerifier).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(x => x.Key == StringTable.GetText106())?.Value?.Trim().ToLowerInvariant() ?? "-";
        // A SHA-256 in hex is 64 characters, and a missing key yields "-", which fails here.
        if (erwartet.Length != 64)
            return StringTable.GetText77();
        string basis = AppContext.BaseDirectory;
        string liste = Path.Combine(basis, StringTable.GetText78());
        if (!File.Exists(liste))
            return StringTable.GetText79();
        byte[] inhalt = File.ReadAllBytes(liste);
        if (Convert.ToHexStringLower(SHA256.HashData(inhalt)) != erwartet)
            return StringTable.GetText80();

        Dictionary<string, string> eintraege;
        try
        {
            using JsonDocument dokument = JsonDocument.Parse(inhalt);
            if (dokument.RootElement.GetProperty(StringTable.GetText81()).GetString() != StringTable.GetText82())
                return StringTable.GetText83();
            // A duplicate path, even one differing only in case, makes ToDictionary throw
            // ArgumentException, which the catch turns into a failure reason.
            eintraege = dokument.RootElement.GetProperty(StringTable.GetText84()).EnumerateArray().ToDictionary(
                e => e.GetProperty(StringTable.GetText107()).GetString()!,
                e => e.GetProperty(StringTable.GetText108()).GetString()!,
                StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or ArgumentException)
        {
            return StringTable.GetText85();
        }

        foreach (string datei in Directory.EnumerateFiles(basis, StringTable.GetText86(), SearchOption.AllDirectories))
        {
            string relativ = Path.GetRelativePath(basis, datei);
            if (Ausgenommen.Contains(relativ, StringComparer.OrdinalIgnoreCase))
                continue;
            // A file that is not on the list fails, so extra files are rejected too.
            if (!eintraege.TryGetValue(relativ, out string? soll))
                return StringTable.GetText87() + relativ;
            string ist;
            using (FileStream strom = File.OpenRead(datei))
                ist = Convert.ToHexStringLower(SHA256.HashData(strom));
            if (ist != soll)
                return StringTable.GetText88() + relativ;
        }

        // This second pass catches listed files that are missing from disk.
        foreach (string relativ in eintraege.Keys)
        {
            if (!File.Exists(Path.Combine(basis, relativ)))
                return StringTable.GetText89() + relativ;
        }
        return null;
    }
}
