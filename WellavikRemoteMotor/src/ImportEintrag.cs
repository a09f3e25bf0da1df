namespace Wellavik.Remote.Motor;

using Wellavik.Remote.Gemeinsam;

/// <summary>A session profile as accepted from an import file.</summary>
/// <param name="Profil">The profile.</param>
/// <param name="Kennwort">The secret, plaintext.</param>
/// <param name="Quelle">The client whence the profile comes.</param>
public sealed record ImportEintrag(Sitzungsprofil Profil, String? Kennwort, String Quelle);
