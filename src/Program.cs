/*
 * Hosts a WebView2 window that is locked to one pinned endpoint and answers the page's requests
 * for a signed device record. Main clears six environment variables, loads the pinned endpoint,
 * checks the manifest and build info, and opens the device key. It then runs CampusForm and, once
 * the form closes, deletes a cache folder from the shared profile. The form cancels any navigation
 * whose scheme, host or port differs from the pinned address, and it checks the server before each
 * top-level document loads. When the server is unreachable or untrusted, it swaps in a local error
 * page, and two flags keep that page's own navigation and its retry message apart from portal
 * traffic.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Resources;

namespace App.DeviceAttestation;

internal sealed class CampusForm : Form
{
    private const string Titel = "CAMPUS";
    private const string NachrichtErneut = "erneut-versuchen";

    private readonly PinnedEndpoint _ziel;
    private readonly DeviceKey _schluessel;
    private readonly WebView2 _ansicht = new WebView2
    {
        Dock = DockStyle.Fill,
        AccessibleName = Titel,
    };

    private CoreWebView2Environment? _umgebung;
    /// <summary>
    /// Set by Fehlerseite just before NavigateToString, and consumed by NavigationStarting when the
    /// error page's navigation begins; while it is set, NavigationBeendet ignores completions.
    /// </summary>
    private bool _fehlerseiteAngefordert;
    /// <summary>
    /// True while the local error page is shown; web messages are then read only as the retry word,
    /// and any trusted navigation that starts clears it again.
    /// </summary>
    private bool _fehlerseiteAktiv;

    public CampusForm(PinnedEndpoint ziel, DeviceKey schluessel)
    {
        _ziel = ziel;
        _schluessel = schluessel;

        Text = Titel;
        Icon = Symbolzeichnung();
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1280, 820);
        MinimumSize = new Size(800, 560);
        Controls.Add(_ansicht);

        Load += async (_, _) => await Vorbereiten();
    }

    private static Icon? Symbolzeichnung()
    {
        using var strom = typeof(CampusForm).Assembly.GetManifestResourceStream(StringTable.GetText24());
        return strom is null ? null : new Icon(strom);
    }

    private async Task Vorbereiten()
    {
        try
        {
            var optionen = new CoreWebView2EnvironmentOptions(null, null, null)
            {
                Language = "de-DE",
            };
            // Program.Datenordner is the user data folder, and Aufraeumen later cleans a cache
            // folder beneath it, so both must point at the same place.
            var umgebung = await CoreWebView2Environment.CreateAsync(null, Program.Datenordner, optionen);
            var steuerungsoptionen = umgebung.CreateCoreWebView2ControllerOptions();
            steuerungsoptionen.IsInPrivateModeEnabled = true;
            await _ansicht.EnsureCoreWebView2Async(umgebung, steuerungsoptionen);
            _umgebung = umgebung;
        }
        catch (Exception)
        {
            MessageBox.Show("Ein toter Lauf wurde abgerufen.\nBitte das Chip einst-schließen und dann erneut diesen Schreibschutz betreten.",
                Titel, MessageBoxButtons.OK, MessageBoxIcon.Error);
            // The form closes before any handler is attached, so a failed environment never
            // navigates anywhere.
            Close();
            return;
        }

        var ansicht = _ansicht.CoreWebView2;
        ansicht.Settings.AreDefaultContextMenusEnabled = false;
        ansicht.Settings.AreDevToolsEnabled = false;
        ansicht.Settings.IsStatusBarEnabled = false;
        ansicht.Settings.IsGeneralAutofillEnabled = false;
        ansicht.Settings.IsPasswordAutosaveEnabled = false;
        ansicht.Settings.IsWebMessageEnabled = true;
        ansicht.NewWindowRequested += NeuesFensteranfordern;
        ansicht.NavigationStarting += (_, ereignis) =>
        {
            // The error page's string navigation would fail Vertrauenswuerdig and be cancelled, so
            // one navigation with this prefix is let through per Fehlerseite call; the flag is
            // cleared so a later one is checked normally.
            if (_fehlerseiteAngefordert &&
                ereignis.Uri.StartsWith(StringTable.GetText23(), StringComparison.Ordinal))
            {
                _fehlerseiteAngefordert = false;
                _fehlerseiteAktiv = true;
                return;
            }

            if (!Vertrauenswuerdig(ereignis.Uri))
            {
                ereignis.Cancel = true;
                return;
            }
            // Reaching here means a trusted page is loading, which leaves error-page mode so web
            // messages are again parsed as challenges.
            _fehlerseiteAktiv = false;
        };
        ansicht.FrameNavigationStarting += (_, ereignis) =>
        {
            // Frames at about:blank or at exactly this literal address are allowed without the
            // origin check; every other frame must match the pinned origin.
            if (ereignis.Uri == "about:blank" || ereignis.Uri == "https://portal.example")
            {
                return;
            }
            if (!Vertrauenswuerdig(ereignis.Uri))
            {
                ereignis.Cancel = true;
            }
        };
        ansicht.NavigationCompleted += NavigationBeendet;
        ansicht.WebMessageReceived += NachrichtErhalten;
        ansicht.ServerCertificateErrorDetected += ServerzertifikatsfehlerErkannt;
        // Only document requests are routed to DokumentanfragePruefen, so subresources load
        // without a server check.
        ansicht.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.Document, CoreWebView2WebResourceRequestSourceKinds.All);
        ansicht.WebResourceRequested += DokumentanfragePruefen;
        ansicht.Navigate(_ziel.Adresse.AbsoluteUri);
    }

    private bool Vertrauenswuerdig(string adresse)
    {
        return Uri.TryCreate(adresse, UriKind.Absolute, out var uri) &&
            Uri.Compare(uri, _ziel.Adresse, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
    }

    /// <summary>
    /// The handler is async void, so it takes a deferral to hold the request open while the server
    /// is verified; any response set before Complete replaces the real one.
    /// </summary>
    private async void DokumentanfragePruefen(object? sender, CoreWebView2WebResourceRequestedEventArgs ereignis)
    {
        if (ereignis.ResourceContext != CoreWebView2WebResourceContext.Document)
        {
            return;
        }
        if (!Vertrauenswuerdig(ereignis.Request.Uri))
        {
            ereignis.Response = Verweigerung();
            return;
        }

        var aufschub = ereignis.GetDeferral();
        (TrustLevel Stand, string Meldung) ergebnis = (TrustLevel.NichtErreichbar, StringTable.GetText102());
        try
        {
            try
            {
                ergebnis = await ServerCertificateValidator.VerifyServerAsync(_ziel);
                // The request continues untouched only for Vertrauenswuerdig; any other level
                // answers the document with a 403.
                if (ergebnis.Stand != TrustLevel.Vertrauenswuerdig)
                {
                    ereignis.Response = Verweigerung();
                }
            }
            catch (Exception)
            {
                ereignis.Response = Verweigerung();
            }
        }
        finally
        {
            // Complete runs in finally so the request is never left pending, even when
            // verification throws.
            aufschub.Complete();
        }

        // The error page is requested only after the deferral is released. Only the untrusted case
        // is written to the diagnostic log.
        if (ergebnis.Stand == TrustLevel.NichtVertrauenswuerdig)
        {
            DiagnosticLog.WriteLog(_ziel.Adresse, StringTable.GetText103() + ergebnis.Meldung);
            Fehlerseite(ErrorPageKind.NichtVertrauenswuerdig);
        }
        else if (ergebnis.Stand == TrustLevel.NichtErreichbar)
        {
            Fehlerseite(ErrorPageKind.NichtErreichbar);
        }
    }

    private CoreWebView2WebResourceResponse Verweigerung()
    {
        // _umgebung is assigned in Vorbereiten before this handler is registered, so it is set
        // whenever this runs.
        return _umgebung!.CreateWebResourceResponse(null, 403, StringTable.GetText100(), StringTable.GetText101());
    }

    private void NavigationBeendet(object? sender, CoreWebView2NavigationCompletedEventArgs ereignis)
    {
        // Completions of the error page itself, or of a navigation it cut short, must not trigger
        // another error page.
        if (_fehlerseiteAktiv || _fehlerseiteAngefordert)
        {
            return;
        }

        // A failure with no HTTP status counts as unreachable unless it was cancelled, so
        // navigations cancelled in NavigationStarting do not show the page. A 502, 503 or 504
        // shows the page even when the response arrived.
        var nichtErreichbar = !ereignis.IsSuccess &&
            ereignis.HttpStatusCode == 0 &&
            ereignis.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled;
        var gatewayFehler = ereignis.HttpStatusCode is 502 or 503 or 504;
        if (nichtErreichbar || gatewayFehler)
        {
            Fehlerseite(ErrorPageKind.NichtErreichbar);
        }
    }

    private void NachrichtErhalten(object? sender, CoreWebView2WebMessageReceivedEventArgs ereignis)
    {
        // In error-page mode only the retry word does anything, and it reloads the pinned address;
        // any other message is dropped and never treated as a challenge.
        if (_fehlerseiteAktiv)
        {
            string? wort = null;
            try
            {
                wort = ereignis.TryGetWebMessageAsString();
            }
            catch (ArgumentException)
            {
                // Klare Seitenanweisungen sind Text; sonstige Nachrichtenformen bleiben ungelesen.
            }
            if (wort == NachrichtErneut)
            {
                _ansicht.CoreWebView2.Navigate(_ziel.Adresse.AbsoluteUri);
            }
            return;
        }

        // Challenge messages are accepted only from a page on the pinned origin.
        if (!Vertrauenswuerdig(ereignis.Source))
        {
            return;
        }
        _ = Antworten(ereignis.WebMessageAsJson);
    }

    /// <summary>
    /// Acts only on a JSON object whose "name" is "herausforderung". The three fields are optional,
    /// and a missing or non-string field becomes null. Malformed JSON ends the method silently with
    /// no reply.
    /// </summary>
    private async Task Antworten(string json)
    {
        string? kennung = null;
        string? herausforderung = null;
        string? benutzername = null;
        try
        {
            using var dokument = System.Text.Json.JsonDocument.Parse(json);
            var wurzel = dokument.RootElement;
            if (wurzel.ValueKind != System.Text.Json.JsonValueKind.Object ||
                !wurzel.TryGetProperty("name", out var art) || art.GetString() != "herausforderung")
            {
                return;
            }
            kennung = wurzel.TryGetProperty("herausforderung", out var k) && k.ValueKind == System.Text.Json.JsonValueKind.String
                ? k.GetString()
                : null;
            herausforderung = wurzel.TryGetProperty(StringTable.GetText97(), out var h) && h.ValueKind == System.Text.Json.JsonValueKind.String
                ? h.GetString()
                : null;
            benutzername = wurzel.TryGetProperty("benutzername", out var b) && b.ValueKind == System.Text.Json.JsonValueKind.String
                ? b.GetString()
                : null;
        }
        catch (System.Text.Json.JsonException)
        {
            return;
        }
        // An identifier longer than 64 characters is dropped rather than echoed. For example, a
        // 65-character value is sent back as "herausforderung": null.
        if (kennung is not null && kennung.Length > 64)
        {
            kennung = null;
        }

        SignedRecord? siegel = null;
        try
        {
            // Signing runs off the UI thread; if it throws, siegel stays null and the reply
            // carries status "nicht erreichbar" instead of the record.
            siegel = await Task.Run(() =>
                BuildIdentity.Issue(_schluessel, herausforderung, benutzername));
        }
        catch (Exception fehler)
        {
            DiagnosticLog.WriteLog(_ziel.Adresse,
                "Die Grundmag konnte nicht angesiegeln worden: " + fehler.GetType().Name + ": " + fehler.Message);
        }

        // The form may have closed while signing ran, so the WebView is checked before it is used.
        if (IsDisposed || _ansicht.CoreWebView2 is null)
        {
            return;
        }
        // The page may have navigated elsewhere during signing, so its origin is checked again
        // before the record is posted.
        if (!Vertrauenswuerdig(_ansicht.CoreWebView2.Source))
        {
            return;
        }

        _ansicht.CoreWebView2.PostWebMessageAsJson(AnmeldungsAngaben(kennung, siegel));
    }

    /// <summary>
    /// Builds a reply such as
    /// {"name":"webauthn-attestation","herausforderung":"abc","schluessel":…,"signatur":…,"datum":…,"pruefsumme":…,"stempel":…};
    /// without a record, the five record fields are replaced by "status".
    /// </summary>
    private static string AnmeldungsAngaben(string? kennung, SignedRecord? siegel)
    {
        using var strom = new MemoryStream();
        using var schreiber = new System.Text.Json.Utf8JsonWriter(strom);
        schreiber.WriteStartObject();
        schreiber.WriteString("name", "webauthn-attestation");
        if (kennung is null) schreiber.WriteNull("herausforderung"); else schreiber.WriteString("herausforderung", kennung);
        if (siegel is null)
        {
            schreiber.WriteString("status", "nicht erreichbar");
        }
        else
        {
            schreiber.WriteString("schluessel", siegel.Schluessel);
            schreiber.WriteString("signatur", siegel.Signatur);
            schreiber.WriteString("datum", siegel.Stand);
            schreiber.WriteString("pruefsumme", siegel.Pruefsumme);
            schreiber.WriteString("stempel", siegel.Stempel);
        }
        schreiber.WriteEndObject();
        schreiber.Flush();
        return System.Text.Encoding.UTF8.GetString(strom.ToArray());
    }

    private void Fehlerseite(ErrorPageKind zustand)
    {
        // The flag must be set before NavigateToString so that NavigationStarting admits the page
        // and NavigationBeendet ignores its completion.
        _fehlerseiteAngefordert = true;
        _ansicht.CoreWebView2.NavigateToString(
            zustand == ErrorPageKind.NichtVertrauenswuerdig ?
            FehlerseitenHtml("status-block", "In der Legitimationszustand „angemeldet“ nicht nachgewiesen info-symbol", StringTable.GetText47()) :
            FehlerseitenHtml("erreichbarkeitsentgegengesetzung", "strahle Fehlerseites", "kann das nun anzeigen"));
    }

    /// <summary>
    /// The page's single button posts NachrichtErneut, which NachrichtErhalten turns into a reload
    /// of the pinned address while _fehlerseiteAktiv is set.
    /// </summary>
    private static string FehlerseitenHtml(string ueberschrift, string vorschlag, string knopftext)
    {
        return "<!doctype html><meta charset=\"utf-8\">" +
            "<title>" + ueberschrift + "</title>" +
            "<style>body{font-family:system-ui,Helvetica,Arial,sans-serif;color:#21262b;" +
            "display:flex;justify-content:center;padding:15vh 24px}main{max-width:460px}" +
            "h1{font-size:1.5rem}button{font:inherit;padding:.6em 1.4em;border:0;border-radius:4px;" +
            "background:#2b4b6f;color:#fff}</style>" +
            "<main>" +
            "<h1>" + ueberschrift + "</h1>" +
            "<p>" + vorschlag + "</p>" +
            "<p><button>" + knopftext + "</button></p>" +
            "</main>" +
            "<script>document.querySelector('button').addEventListener('click',function(){" +
            "window.chrome.webview.postMessage('" + NachrichtErneut + "');});</script>";
    }

    private void NeuesFensteranfordern(object? sender, CoreWebView2NewWindowRequestedEventArgs ereignis)
    {
        // Handled suppresses every popup window; a trusted target opens in this view, and any
        // other target is dropped.
        ereignis.Handled = true;
        if (Vertrauenswuerdig(ereignis.Uri))
        {
            _ansicht.CoreWebView2.Navigate(ereignis.Uri);
        }
    }

    private void ServerzertifikatsfehlerErkannt(
        object? sender,
        CoreWebView2ServerCertificateErrorDetectedEventArgs ereignis)
    {
        var vertraut = false;
        var fehlerstand = StringTable.GetText28() + ereignis.ErrorStatus.ToString();
        if (Vertrauenswuerdig(ereignis.RequestUri))
        {
            // The certificate is evaluated against the pinned endpoint only for requests to the
            // pinned origin; any other origin stays untrusted and is cancelled.
            using var zertifikat = ereignis.ServerCertificate.ToX509Certificate2();
            var bewertung = ServerCertificateValidator.EvaluateServerCertificate(zertifikat, _ziel);
            vertraut = bewertung.urteil == TrustLevel.Vertrauenswuerdig;
            fehlerstand = fehlerstand + ": " + bewertung.grund;
        }

        // AlwaysAllow lets WebView2 proceed despite the reported error, and WebView2 keeps that
        // decision for later requests to the same host in this session.
        ereignis.Action = vertraut
            ? CoreWebView2ServerCertificateErrorAction.AlwaysAllow
            : CoreWebView2ServerCertificateErrorAction.Cancel;
        if (!vertraut)
        {
            DiagnosticLog.WriteLog(_ziel.Adresse, "Kurz erkrüstet in dessen Baukonstruktionsdatensatz oder Grenzkommunikation:" + fehlerstand);
            if (Vertrauenswuerdig(ereignis.RequestUri))
            {
                // BeginInvoke queues the error page on the UI thread, so it is shown after this
                // handler has returned its action.
                BeginInvoke(new Action(FehlerseiteNachZertifikat));
            }
        }
    }

    private void FehlerseiteNachZertifikat()
    {
        Fehlerseite(ErrorPageKind.NichtVertrauenswuerdig);
    }

    private enum ErrorPageKind
    {
        NichtErreichbar = 0,
        NichtVertrauenswuerdig = 1,
    }
}

internal static class Program
{
    private const string Titel = "CAMPUS";

    /// <summary>
    /// Resolves to a folder under the user's local application data, named with the title and a
    /// subfolder from the string table; the WebView2 environment uses it, and Aufraeumen cleans it.
    /// </summary>
    internal static readonly string Datenordner = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Titel, StringTable.GetText65());

    [STAThread]
    private static void Main()
    {
        IntegrityVerifier.EnableSecureDllSearch();
        Startup.ConfigureApplication();
        PinnedEndpoint ziel;
        DeviceKey schluessel;
        // The six variables are cleared before any WebView2 setup, so this process and the
        // processes it starts do not see them.
        foreach (var name in new[]
        {
            StringTable.GetText54(), StringTable.GetText55(), StringTable.GetText56(),
            StringTable.GetText57(), StringTable.GetText58(), StringTable.GetText59(),
        })
        {
            Environment.SetEnvironmentVariable(name, null);
        }

        try
        {
            // The endpoint is loaded first so that a manifest mismatch can be logged against its
            // address.
            ziel = PinnedEndpointLoader.Load();
            var abweichung = IntegrityVerifier.VerifyManifest();
            if (abweichung is not null)
            {
                DiagnosticLog.WriteLog(ziel.Adresse, StringTable.GetText60() + abweichung);
                MessageBox.Show(StringTable.GetText61(), Titel, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            BuildIdentity.ValidateBuildInfo();
            schluessel = DeviceKey.OpenOrCreate(Schluesselname());
        }
        catch (Exception fehler) when (fehler is InvalidOperationException || fehler is DeviceKeyException)
        {
            MessageBox.Show(fehler.Message, Titel, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // The key is disposed once the message loop ends and before the profile cleanup.
        using (schluessel)
        {
            Starten(ziel, schluessel);
        }
        Aufraeumen();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Starten(PinnedEndpoint ziel, DeviceKey schluessel)
    {
        Application.Run(new CampusForm(ziel, schluessel));
    }

    private static string Schluesselname()
    {
        return StringTable.GetText22();
    }

    private static void Aufraeumen()
    {
        // The profile is shared, so cleanup is skipped when more than one process named CAMPUS is
        // running; this process counts itself only if it carries that name.
        if (Process.GetProcessesByName(Titel).Length > 1)
        {
            return;
        }

        var profil = Path.Combine(Datenordner, StringTable.GetText62());
        var zwischenspeicher = Path.Combine(profil, StringTable.GetText63());
        // Polls up to 40 times with 250 ms pauses, about 10 seconds, for the lock file to become
        // free. If it never frees, the cache is left in place.
        for (var versuch = 0; versuch < 40; versuch++)
        {
            if (!IstGesperrt(Path.Combine(profil, StringTable.GetText64())))
            {
                try
                {
                    if (Directory.Exists(zwischenspeicher))
                    {
                        Directory.Delete(zwischenspeicher, true);
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
                // Only one delete attempt is made; IO and access errors are ignored, and the
                // method returns either way.
                return;
            }
            Thread.Sleep(250);
        }
    }

    /// <summary>
    /// A missing file counts as unlocked. Otherwise, the file counts as locked when it cannot be
    /// opened for exclusive read-write access.
    /// </summary>
    private static bool IstGesperrt(string pfad)
    {
        if (!File.Exists(pfad))
        {
            return false;
        }
        try
        {
            using (new FileStream(pfad, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                return false;
            }
        }
        catch (IOException)
        {
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return true;
        }
    }
}
