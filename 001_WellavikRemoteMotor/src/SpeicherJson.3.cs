using System.Text.Json;
using System.Text.Json.Serialization;

namespace Wellavik.Remote.Motor;

[JsonSerializable(typeof(List<Sitzungsprofil>))]
[JsonSerializable(typeof(List<Arbeitsbereich>))]
[JsonSerializable(typeof(List<Uebertragungsvorlage>))]
[JsonSerializable(typeof(Dictionary<string, string>))]
[JsonSourceGenerationOptions(WriteIndented = true,
                            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                            UseStringEnumConverter = true)]
internal sealed partial class SpeicherJson : JsonSerializerContext;
