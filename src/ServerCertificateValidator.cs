using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Resources;

namespace App.DeviceAttestation;

/// <summary>Gezielter TLS-Handshake: holt das Zertifikat des Ziels und bewertet es allein gegen
/// Gültigkeitszeitraum, Hostnamen und die bekannten SPKI-SHA256-Pins — nicht gegen den
/// Treuhandspeicher des Systems.</summary>
static class ServerCertificateValidator
{
    static readonly TimeSpan Zeitlimit = TimeSpan.FromSeconds(8);

    /// <summary>Hash der öffentlichen Schlüsselinformation (SPKI-SHA256).</summary>
    public static byte[] ComputePinHash(X509Certificate2 z) => SHA256.HashData(z.PublicKey.ExportSubjectPublicKeyInfo());

    /// <summary>Bewertet ein erhaltenes Zertifikat gegen das Ziel.</summary>
    public static (TrustLevel urteil, string grund) EvaluateServerCertificate(X509Certificate2 zertifikat, PinnedEndpoint ziel)
    {
        // Compared in local time, like NotBefore and NotAfter, which X509Certificate2 reports in
        // local time.
        DateTime jetzt = DateTime.Now;
        if (jetzt < zertifikat.NotBefore || jetzt > zertifikat.NotAfter)
            return (TrustLevel.NichtVertrauenswuerdig, StringTable.GetText92());
        // Wildcards are allowed, and the IDN form of the host is matched.
        if (!zertifikat.MatchesHostname(ziel.Adresse.IdnHost, true, true))
            return (TrustLevel.NichtVertrauenswuerdig, StringTable.GetText93() + ziel.Adresse.Host);
        byte[] merkmal = ComputePinHash(zertifikat);
        // FixedTimeEquals returns false when lengths differ, so a pin of the wrong length never
        // matches.
        if (!ziel.Pins.Any(p => CryptographicOperations.FixedTimeEquals(p, merkmal)))
            return (TrustLevel.NichtVertrauenswuerdig, StringTable.GetText94() + Convert.ToBase64String(merkmal));
        return (TrustLevel.Vertrauenswuerdig, StringTable.GetText95());
    }

    /// <summary>Verbindet sich mit dem Ziel, sammelt dessen Zertifikat und bewertet es. Ziele ohne
    /// HTTPS gelten ohne Prüfung als nicht vertrauenswürdig.</summary>
    public static async Task<(TrustLevel urteil, string grund)> VerifyServerAsync(PinnedEndpoint ziel)
    {
        X509Certificate2? erhalten = null;
        // Non-HTTPS targets count as untrusted without any connection being made.
        if (ziel.Adresse.Scheme != Uri.UriSchemeHttps)
            return (TrustLevel.NichtVertrauenswuerdig, StringTable.GetText109());

        // One eight-second budget covers both connecting and the handshake.
        using var abbruch = new CancellationTokenSource(Zeitlimit);
        using var client = new TcpClient();
        try
        {
            await client.ConnectAsync(ziel.Adresse.Host, ziel.Adresse.Port, abbruch.Token);
        }
        catch (Exception)
        {
            return (TrustLevel.NichtErreichbar, StringTable.GetText110());
        }

        // Das Zertifikat wird nur eingesammelt; das Urteil fällt danach über die Pins.
        using var ssl = new SslStream(client.GetStream(), false, (sender, zertifikat, kette, fehler) =>
        {
            // Accepting any certificate that is present lets the handshake finish; the chain and
            // name errors in fehler are ignored here and judged only by EvaluateServerCertificate.
            if (zertifikat != null)
                erhalten = new X509Certificate2(zertifikat);
            return erhalten != null;
        });
        try
        {
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = ziel.Adresse.IdnHost,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck
            }, abbruch.Token);
        }
        catch (Exception) when (erhalten == null)
        {
            // Failing before any certificate arrived means unreachable; a later failure still
            // evaluates the collected certificate.
            return (TrustLevel.NichtErreichbar, StringTable.GetText111());
        }
        catch (Exception)
        {
        }

        using X509Certificate2? geprueft = erhalten;
        // erhalten is non-null here, because the null case was already returned above.
        return EvaluateServerCertificate(erhalten!, ziel);
    }
}
