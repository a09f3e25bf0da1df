namespace Wellavik.Remote.Ssh;

/// <summary>Der Hostschlüssel, den ein Server im Schlüsseltausch gezeigt hat, zur Prüfung.</summary>
/// <param name="Host">Der Rechner, zu dem verbunden wird.</param>
/// <param name="Port">Sein Port.</param>
/// <param name="Schluessel">Der gezeigte Schlüssel, auch ein Zertifikat.</param>
/// <param name="Algorithmus">Der ausgehandelte Hostschlüssel-Algorithmus.</param>
public sealed record HostschluesselPruefung(string Host, int Port, OeffentlicherSchluessel Schluessel, string Algorithmus);
