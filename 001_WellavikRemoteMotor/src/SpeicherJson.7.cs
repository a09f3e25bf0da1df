using System.Buffers;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Wellavik.Remote.Motor
{
    [JsonSourceGenerationOptions(WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, UseStringEnumConverter = true)]
    [JsonSerializable(typeof(List<Sitzungsprofil>))]
    [JsonSerializable(typeof(List<Arbeitsbereich>))]
    [JsonSerializable(typeof(List<Uebertragungsvorlage>))]
    [JsonSerializable(typeof(Dictionary<string, string>))]
    internal sealed partial class SpeicherJson : JsonSerializerContext, IJsonTypeInfoResolver
    {
    }
}
