namespace App.DeviceAttestation;

/// <summary>Ein ausgestellter, signierter Datensatz samt der Kennung des Artefakts.</summary>
sealed record SignedRecord(string Schluessel, string Signatur, string Stand, string Pruefsumme, string Stempel);
