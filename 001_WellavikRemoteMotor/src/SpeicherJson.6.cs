using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Wellavik.Remote.Motor
{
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
}
