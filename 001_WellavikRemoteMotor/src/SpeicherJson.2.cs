namespace Wellavik.Remote.Motor;

/// <summary>
/// Quellgenerierter JSON-Serialisierungskontext für die Persistenz der Bibliothek.
/// </summary>
/// <remarks>
/// Hält JSON-Serialisierung (auch in nativem AOT) ohne Reflection aus.
/// </remarks>
[System.Text.Json.Serialization.JsonSourceGenerationOptions(
    WriteIndented = true,
    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    UseStringEnumConverter = true)]
[System.Text.Json.Serialization.JsonSerializable(typeof(System.Collections.Generic.List<Sitzungsprofil>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(System.Collections.Generic.List<Arbeitsbereich>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(System.Collections.Generic.List<Uebertragungsvorlage>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(System.Collections.Generic.Dictionary<string, string>))]
internal sealed partial class SpeicherJson : System.Text.Json.Serialization.JsonSerializerContext
{ }
