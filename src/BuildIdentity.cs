using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Resources;

namespace App.DeviceAttestation;

/// <summary>Kennung dieses Artefakts: Prüfsumme über das Eingebaute, Stand und Eigenstempel aus den
/// Assembly-Metadaten; daraus werden signierte Datensätze ausgestellt.</summary>
static partial class BuildIdentity
{
    /// <summary>
    /// Hashes the running executable and the assembly file, so altering either changes the
    /// checksum.
    /// </summary>
    static string PruefsummeBerechnen()
    {
        byte[] exe = File.ReadAllBytes(Environment.ProcessPath!);
        string ort = typeof(BuildIdentity).Assembly.Location;
        // Ohne eigene Assembly-Datei zählt allein die gestartete Datei.
        if (string.IsNullOrEmpty(ort))
            return Convert.ToHexStringLower(SHA256.HashData(exe));
        // A single-file build has an empty assembly location and is handled above, so only on-disk
        // assemblies reach here.
        byte[] asm = File.ReadAllBytes(ort);
        using IncrementalHash h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        h.AppendData("CAMPUS-PRUEFSUMME/1\n"u8);
        // Each part is prefixed by its 8-byte length, so moving bytes from one file into the other
        // cannot yield the same hash.
        foreach (byte[] t in new[] { exe, asm })
        { h.AppendData(BitConverter.GetBytes((long)t.Length)); h.AppendData(t); }
        return Convert.ToHexStringLower(h.GetHashAndReset());
    }

    [GeneratedRegex("^[A-Za-z0-9_-]{16,128}$")]
    private static partial Regex KennungMuster();

    [GeneratedRegex("^[0-9a-f]{32}$")]
    private static partial Regex StempelMuster();

    /// <summary>Prüft, dass Stempel und Stand in der Form ihres Bezugs stehen.</summary>
    public static void ValidateBuildInfo()
    {
        // Gesetzt und einzeilig, jedoch ohne Mindestlänge.
        if (Stand.Length is 0 or > 40 || Stand.Contains('\n'))
            throw new InvalidOperationException("Der Stand ist nicht im erwarteten Format.");
        // Genau 32 Hexziffern in Kleinschreibung.
        if (!StempelMuster().IsMatch(Stempel))
            throw new InvalidOperationException("Der Eigenstempel ist nicht im erwarteten Format.");
    }

    /// <summary>Stellt einen mit dem Geräteschlüssel signierten Datensatz aus; ungültige Kennung
    /// oder Bezeichnung ergeben <c>null</c>.</summary>
    public static SignedRecord? Issue(DeviceKey schluessel, string? kennung, string? name)
    {
        // Only 16 to 128 letters, digits, underscores or hyphens are accepted; anything else,
        // including null, gives null instead of an exception.
        if (kennung == null || !KennungMuster().IsMatch(kennung))
            return null;
        // Normalizing to form C before lowercasing makes canonically equal names sign identically.
        string? bezeichnung = name?.Normalize(NormalizationForm.FormC).Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(bezeichnung) || bezeichnung.Length > 200 || bezeichnung.Any(char.IsControl))
            return null;
        // Fields are joined with newlines; the identifier pattern and the control-character check
        // keep newlines out of the caller's fields, so their boundaries cannot shift.
        string nachricht = string.Join('\n', StringTable.GetText74(), kennung, bezeichnung, Stand, Pruefsumme, Stempel);
        return new SignedRecord(schluessel.OeffentlicherSchluessel, schluessel.Sign(nachricht), Stand, Pruefsumme, Stempel);
    }

    static string MetadatenWert(string schluessel) =>
        typeof(BuildIdentity).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(x => x.Key == schluessel)?.Value?.Trim() ?? "-";

    /// <summary>Stand und Eigenstempel aus den Assembly-Metadaten.</summary>
    public static string Stand { get; } = MetadatenWert("CAMPUS.stand");
    /// <summary>
    /// Lowercased so the all-lowercase stamp pattern in ValidateBuildInfo can match.
    /// </summary>
    public static string Stempel { get; } = MetadatenWert("CAMPUS.eigenstempel").ToLowerInvariant();

    /// <summary>Prüfsumme über die gestartete Datei und die Assembly.</summary>
    public static string Pruefsumme { get; } = PruefsummeBerechnen();
}
