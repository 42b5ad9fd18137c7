#pragma warning disable CS1591
using System.Reflection;

namespace App.DeviceAttestation;

/// <summary>
/// **Kompilierte Vertrauensanker.** Die Angebotsadresse und die SPKI-Pinpunkte
/// (Primary und Backup) sind **zur Bauzeit eingebacken** und werden aus den
/// Assembly-Metadaten gelesen.
///
/// <para>
/// Die Anker sind **keine geheimen** Werte: nur die Adresse und öffentliche
/// SPKI-Pinhashes.
/// </para>
/// </summary>
internal static class PinnedEndpointLoader
{
    /// <summary>
    /// Liest Adresse und Pins aus den Assembly-Metadaten; verlangt eine HTTPS-Adresse
    /// und mindestens zwei Pins zu je 32 Byte.
    /// </summary>
    public static PinnedEndpoint Load()
    {
        // ToDictionary throws if the same metadata key appears twice. A null value is replaced by
        // a fixed fallback text.
        var werte = typeof(PinnedEndpointLoader).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .ToDictionary(eintrag => eintrag.Key, eintrag => eintrag.Value ?? Resources.StringTable.GetText16());
        werte.TryGetValue(Resources.StringTable.GetText13(), out string adresseText);
        werte.TryGetValue(Resources.StringTable.GetText14(), out string pinText);

        if (!Uri.TryCreate(adresseText, UriKind.Absolute, out Uri uri))
        {
            throw new InvalidOperationException(Resources.StringTable.GetText15());
        }

        // Pins are separated by colons, and empty entries are dropped. Any entry that is not
        // Base64 or does not decode to 32 bytes aborts the whole load.
        List<byte[]> pins = (pinText ?? Resources.StringTable.GetText16()).Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(DecodePin)
            .ToList();

        // Only HTTPS is accepted, and it needs at least two pins, a primary and a backup. Any
        // other scheme fails regardless of the pins.
        if (uri.Scheme == Uri.UriSchemeHttps)
        {
            if (pins.Count < 2)
            {
                throw new InvalidOperationException(Resources.StringTable.GetText17());
            }
        }
        else
        {
            throw new InvalidOperationException(Resources.StringTable.GetText18());
        }

        return new PinnedEndpoint(uri, pins);
    }

    private static byte[] DecodePin(string text)
    {
        try
        {
            // 32 bytes is the length of a SHA-256 digest. Base64 of 32 bytes is 44 characters,
            // ending in a single '='.
            byte[] bytes = Convert.FromBase64String(text);
            if (bytes.Length == 32)
            {
                return bytes;
            }
        }
        catch (FormatException)
        {
        }

        throw new InvalidOperationException(Resources.StringTable.GetText19());
    }
}
