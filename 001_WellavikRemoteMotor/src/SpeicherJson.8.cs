using System.Text.Json.Serialization;
using Wellavik.Remote.Ftp;
using Wellavik.Remote.Scp;
using Wellavik.Remote.Sftp;
using Wellavik.Remote.Ssh;
using Wellavik.Remote.WebDav;

namespace Wellavik.Remote.Motor;

/// <summary>
/// <para>JSON-Erzeugungskontext für die Sitzungsliste.</para>
/// </summary>
[JsonSourceGenerationOptions(WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, UseStringEnumConverter = true)]
[JsonSerializable(typeof(List<Sitzungsprofil>))]
[JsonSerializable(typeof(List<Arbeitsbereich>))]
[JsonSerializable(typeof(List<Uebertragungsvorlage>))]
[JsonSerializable(typeof(Dictionary<string, string>))]
internal sealed partial class SpeicherJson : JsonSerializerContext;
