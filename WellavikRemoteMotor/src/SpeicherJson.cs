using System.Text.Json.Serialization;

namespace Wellavik.Remote.Motor;

/// <summary>
/// Quellgenerierter JSON-Serialisierungskontext für die Persistenz der Bibliothek.
/// </summary>
/// <remarks>
/// <para>JSON-Erzeugungskontext für die Sitzungsliste.</para>
/// Hält JSON-Serialisierung (auch in nativem AOT) ohne Reflection aus.
/// Quellgenerierter Kontext für AOT-freundliche Serialisierung (trimmbar, native).
/// </remarks>
[JsonSourceGenerationOptions(
    WriteIndented = true,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    UseStringEnumConverter = true)]
[JsonSerializable(typeof(List<Sitzungsprofil>))]
[JsonSerializable(typeof(List<Arbeitsbereich>))]
[JsonSerializable(typeof(List<Uebertragungsvorlage>))]
[JsonSerializable(typeof(Dictionary<string, string>))]
internal sealed partial class SpeicherJson : JsonSerializerContext
{
}
