/*
 * Opens or creates a persisted ECDsa P-256 signing key in a named CNG provider, checks it with
 * Validate and signs text with it. OpenOrCreate is the only way to get an instance, and any
 * failure surfaces as DeviceKeyException. The caller owns the instance and must dispose it.
 */
namespace App.DeviceAttestation;

/// <summary>
/// **Kryptographie-Anbieter (RR K2)** Kryptographie-Anbieter der Windows-Plattform: für als
/// vertraulich eingestufte Betriebsmittel (Zugang, Bootstrap-Schlüssel) ist ausschließlich
/// der TPM-Kryptographiespeicher zulässig;
/// erfüllt der Schlüssel diese Anforderungen nicht,
/// wird der Betrieb mit einem eindeutigen, erkennbaren Fehlschlag beendet.
/// </summary>
internal sealed class DeviceKey : IDisposable
{
    internal const string TpmAnbieter = "Microsoft Platform Crypto Provider";
    private const string Schluesselname = "CAMPUS-Geraeteschluessel-1";

    private readonly System.Security.Cryptography.CngKey _schluessel;
    private readonly System.Security.Cryptography.ECDsaCng _ecdsa;

    /// <summary>RR A3: öffentlicher Bootstrap-Schlüssel (Base64, SubjectPublicKeyInfo).</summary>
    public string OeffentlicherSchluessel { get; }

    /// <summary>
    /// Private, so every instance goes through OpenOrCreate and Validate; the public key is
    /// exported once, as Base64 SubjectPublicKeyInfo.
    /// </summary>
    private DeviceKey(System.Security.Cryptography.CngKey schluessel)
    {
        _schluessel = schluessel;
        _ecdsa = new System.Security.Cryptography.ECDsaCng(schluessel);
        OeffentlicherSchluessel = Convert.ToBase64String(_ecdsa.ExportSubjectPublicKeyInfo());
    }

    public static DeviceKey OpenOrCreate(string anbieter = TpmAnbieter)
    {
        var provider = new System.Security.Cryptography.CngProvider(anbieter);
        try
        {
            // Lookup, open and create use the same stored name, so later calls reuse the key made
            // by the first one.
            if (System.Security.Cryptography.CngKey.Exists(Resources.StringTable.GetText20(), provider))
            {
                return Validate(new DeviceKey(System.Security.Cryptography.CngKey.Open(Resources.StringTable.GetText20(), provider)));
            }

            // Export policy None keeps the private key in the provider; usage is limited to
            // signing.
            var erstellung = new System.Security.Cryptography.CngKeyCreationParameters
            {
                Provider = provider,
                ExportPolicy = System.Security.Cryptography.CngExportPolicies.None,
                KeyCreationOptions = System.Security.Cryptography.CngKeyCreationOptions.None,
                KeyUsage = System.Security.Cryptography.CngKeyUsages.Signing
            };
            return Validate(new DeviceKey(System.Security.Cryptography.CngKey.Create(
                System.Security.Cryptography.CngAlgorithm.ECDsaP256,
                Resources.StringTable.GetText20(),
                erstellung)));
        }
        catch (System.Security.Cryptography.CryptographicException ex)
        {
            // Only CryptographicException is wrapped; a DeviceKeyException thrown by Validate
            // passes through unchanged.
            throw new DeviceKeyException(ex);
        }
    }

    /// <summary>
    /// An existing key that fails any check is rejected, not replaced. The instance is disposed
    /// before throwing, so no handle stays open.
    /// </summary>
    private static DeviceKey Validate(DeviceKey geraet)
    {
        System.Security.Cryptography.CngKey key = geraet._schluessel;
        System.Security.Cryptography.ECParameters parameters = geraet._ecdsa.ExportParameters(false);
        string curve = parameters.Curve.Oid?.Value;
        if (key.AlgorithmGroup != System.Security.Cryptography.CngAlgorithmGroup.ECDsa
            || key.KeySize != 256
            || curve != Resources.StringTable.GetText21()
            || key.Provider?.Provider != Resources.StringTable.GetText22()
            || key.ExportPolicy != System.Security.Cryptography.CngExportPolicies.None)
        {
            geraet.Dispose();
            throw new DeviceKeyException(null);
        }

        return geraet;
    }

    /// <summary>Signiert Nutzlast (UTF-8) mit ECDsa-P256/SHA256 (IEEE P1363).</summary>
    public string Sign(string nutzlast)
    {
        // For P-256, P1363 gives a fixed 64-byte r‖s value, which always encodes to 88 Base64
        // characters.
        return Convert.ToBase64String(_ecdsa.SignData(
            System.Text.Encoding.UTF8.GetBytes(nutzlast),
            System.Security.Cryptography.HashAlgorithmName.SHA256,
            System.Security.Cryptography.DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
    }

    public void Dispose()
    {
        _ecdsa.Dispose();
        _schluessel.Dispose();
    }
}

internal sealed class DeviceKeyException : Exception
{
    /// <summary>
    /// Inner is null when Validate rejected the key, otherwise the CryptographicException.
    /// </summary>
    public DeviceKeyException(Exception innen) : base(Resources.StringTable.GetText23(), innen)
    {
    }
}
