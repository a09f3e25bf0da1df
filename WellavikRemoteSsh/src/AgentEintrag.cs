namespace Wellavik.Remote.Ssh;

/// <summary>Ein Schlüssel im eigenen Agenten mit seinen Beschränkungen.</summary>
/// <param name="Schluessel">Der private Schlüssel.</param>
/// <param name="Ablauf">Wann der Schlüssel verfällt; <c>null</c> für nie.</param>
/// <param name="Bestaetigen">Ob jede Signatur bestätigt werden muss.</param>
public sealed record AgentEintrag(PrivaterSchluessel Schluessel, DateTimeOffset? Ablauf, bool Bestaetigen);
