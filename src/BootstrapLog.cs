namespace App.DeviceAttestation;

/// <summary>
/// **Einfaches Diagnoseprotokoll.** Schreibt kurze Vorgangsnachrichten in eine Datei
/// unter ``%LOCALAPPDATA%`` (die Datei wird ab einem Megabyte gelöscht), damit
/// fehlerhafte Bereitstellungen diagnostiziert werden können.
///
/// <para>
/// <b>Geheimnisschutz</b>: Nachrichten dürfen **niemals** Zugangsdaten,
/// Geräteschlüssel, Verschlüsselungsschlüssel oder den Inhalt des
/// Bereitstellungspakets enthalten.
/// </para>
/// </summary>
static class DiagnosticLog
{
    /// <summary>
    /// One megabyte, 1024 × 1024 = 1,048,576 bytes. The check uses "greater than", so a file of
    /// exactly this size is kept.
    /// </summary>
    private const long HoechstGroesse = 1024L * 1024L;

    public static void WriteLog(Uri address, string message)
    {
        // Every failure, including a null address or message, is swallowed so that logging never
        // breaks the calling operation.
        try
        {
            string folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Resources.StringTable.GetText4(),
                Resources.StringTable.GetText5()
            );
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, Resources.StringTable.GetText6());
            // When the file grows past one megabyte it is deleted rather than trimmed, so the next
            // entry starts a fresh log and earlier entries are lost.
            if (File.Exists(file) && new FileInfo(file).Length > HoechstGroesse)
            {
                File.Delete(file);
            }

            // Bewusst nur die Origin (Schema://Adresse) protokollieren, damit kein
            // Pfad, Rückfrageparameter oder anderer Inhalt einer Adresse an die
            // Diagnoseprotokollierung geraten kann (Datensparsamkeit, RR C3).
            string format = Resources.StringTable.GetText7();
            // Only scheme, host and port reach the log, never a user name or password. Newlines in
            // the message become spaces so that each entry stays on one line.
            string line = $"{DateTime.UtcNow.ToString(format)}{Resources.StringTable.GetText8()}{address.GetComponents(UriComponents.SchemeAndServer, UriFormat.UriEscaped)}{Resources.StringTable.GetText8()}{message.Replace('\n', ' ').Replace('\r', ' ')}";
            File.AppendAllText(file, line + Environment.NewLine);
        }
        catch (Exception)
        {
            // Protokollierung darf niemals den eigentlichen Vorgang stören.
        }
    }
}

/// <summary>
/// Hand-written record-style type. Equality compares the address and the pin list reference, not
/// the pin bytes, so two endpoints built from equal but separate lists are not equal.
/// </summary>
internal sealed class PinnedEndpoint : IEquatable<PinnedEndpoint>
{
    private readonly Uri adresse;
    private readonly IReadOnlyList<byte[]> pins;

    public PinnedEndpoint(Uri adresse, IReadOnlyList<byte[]> pins)
    {
        this.adresse = adresse;
        this.pins = pins;
    }

    /// <summary>
    /// Copy constructor used by Clone. It shares the same Uri and pin list instead of copying them.
    /// </summary>
    private PinnedEndpoint(PinnedEndpoint original)
    {
        adresse = original.adresse;
        pins = original.pins;
    }

    private Type EqualityContract => typeof(PinnedEndpoint);

    /// <summary>
    /// Vom Operator freigegebene Angebotsadresse (HTTPS).
    /// </summary>
    public Uri Adresse { get => adresse; init => adresse = value; }

    /// <summary>
    /// Pinpunkte (mind. Primary + Backup), als Liste von 32-Byte-Werten SPKI-SHA256.
    /// </summary>
    public IReadOnlyList<byte[]> Pins { get => pins; init => pins = value; }

    public override string ToString()
    {
        var builder = new System.Text.StringBuilder();
        builder.Append($"{Resources.StringTable.GetText9()}{Resources.StringTable.GetText10()}");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }
        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        // Pins are printed through the list's own ToString, so the pin values themselves do not
        // appear in the output.
        builder.Append($"{Resources.StringTable.GetText11()}{Adresse}{Resources.StringTable.GetText12()}{Pins}");
        return true;
    }

    public static bool operator !=(PinnedEndpoint left, PinnedEndpoint right)
    {
        return !(left == right);
    }

    public static bool operator ==(PinnedEndpoint left, PinnedEndpoint right)
    {
        return ReferenceEquals(left, right) || left is not null && left.Equals(right);
    }

    public override int GetHashCode()
    {
        // The hash combines the type, the address and the list reference with the same multiplier
        // at each step, which keeps it consistent with Equals.
        return (EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<Uri>.Default.GetHashCode(adresse)) * -1521134295 + EqualityComparer<IReadOnlyList<byte[]>>.Default.GetHashCode(pins);
    }

    public override bool Equals(object obj)
    {
        return Equals(obj as PinnedEndpoint);
    }

    public bool Equals(PinnedEndpoint other)
    {
        return ReferenceEquals(this, other) || other is not null && EqualityContract == other.EqualityContract && EqualityComparer<Uri>.Default.Equals(adresse, other.adresse) && EqualityComparer<IReadOnlyList<byte[]>>.Default.Equals(pins, other.pins);
    }

    public void Deconstruct(out Uri adresse, out IReadOnlyList<byte[]> pins)
    {
        adresse = Adresse;
        pins = Pins;
    }

    public PinnedEndpoint Clone()
    {
        return new PinnedEndpoint(this);
    }
}
