namespace Wellavik.Remote.Ssh;

/// <summary>Ein Eintrag der Hostschlüsseldatei (<c>known_hosts</c>).</summary>
/// <param name="Markierung">Die Markierung (<c>@cert-authority</c>, <c>@revoked</c> o. a.), sonst leer.</param>
/// <param name="Muster">Die Hostmuster (durch Kommas getrennt, auch negiert mit <c>!</c>, oder als Hashmuster).</param>
/// <param name="Schluessel">Der öffentliche Schlüssel.</param>
/// <param name="Kommentar">Der nachgestellte Kommentar.</param>
/// <param name="Zeile">Die Zeilennummer.</param>
public sealed record HostEintrag(
    string Markierung,
    string Muster,
    OeffentlicherSchluessel Schluessel,
    string Kommentar,
    int Zeile);
