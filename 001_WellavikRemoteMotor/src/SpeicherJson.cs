using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Wellavik.Remote.Motor
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(UseStringEnumConverter = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, WriteIndented = true)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.List<global::Sitzungsprofil>))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.List<global::Arbeitsbereich>))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.List<global::Uebertragungsvorlage>))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.Dictionary<global::System.String, global::System.String>))]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.504")]
    internal sealed partial class SpeicherJson : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Each metadata cache field stays null until its matching property is first read.
        /// </summary>
        private JsonTypeInfo<bool>? _Boolean;
        private JsonTypeInfo<global::Arbeitsbereich>? _Arbeitsbereich;
        private JsonTypeInfo<global::ArbeitsbereichReiter>? _ArbeitsbereichReiter;
        private JsonTypeInfo<global::Ortsprofil>? _Ortsprofil;
        private JsonTypeInfo<global::Protokoll>? _Protokoll;
        private JsonTypeInfo<global::Sitzungsprofil>? _Sitzungsprofil;
        private JsonTypeInfo<global::Uebertragungsvorgaben>? _Uebertragungsvorgaben;
        private JsonTypeInfo<global::Uebertragungsvorlage>? _Uebertragungsvorlage;
        private JsonTypeInfo<global::Verschluesselung>? _Verschluesselung;
        private JsonTypeInfo<global::Wellavik.Remote.Ssh.ProxyArt>? _ProxyArt;
        private JsonTypeInfo<global::Wellavik.Remote.Ssh.ProxyOptionen>? _ProxyOptionen;
        private JsonTypeInfo<global::System.Collections.Generic.Dictionary<global::System.String, global::System.String>>? _DictionaryStringString;
        private JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::ArbeitsbereichReiter>>? _IReadOnlyListArbeitsbereichReiter;
        private JsonTypeInfo<global::System.Collections.Generic.List<global::Arbeitsbereich>>? _ListArbeitsbereich;
        private JsonTypeInfo<global::System.Collections.Generic.List<global::Ortsprofil>>? _ListOrtsprofil;
        private JsonTypeInfo<global::System.Collections.Generic.List<global::Sitzungsprofil>>? _ListSitzungsprofil;
        private JsonTypeInfo<global::System.Collections.Generic.List<global::Uebertragungsvorlage>>? _ListUebertragungsvorlage;
        private JsonTypeInfo<global::System.Collections.Generic.List<global::System.String>>? _ListString;
        private JsonTypeInfo<global::System.Net.Sockets.AddressFamily>? _AddressFamily;
        private JsonTypeInfo<global::System.Int32>? _Int32;
        private JsonTypeInfo<global::System.String>? _String;
        /// <summary>
        /// NonPublic is included so that the attribute lookups below also find constructors and
        /// properties that are not public.
        /// </summary>
        private const System.Reflection.BindingFlags InstanceMemberBindingFlags =
                global::System.Reflection.BindingFlags.Instance |
                global::System.Reflection.BindingFlags.Public |
                global::System.Reflection.BindingFlags.NonPublic;
        public JsonTypeInfo<bool> Boolean
        {
            // The first read resolves through Options and caches the result. Later reads return
            // the same instance without another lookup.
            get => _Boolean ??= (JsonTypeInfo<bool>)Options.GetTypeInfo(typeof(bool));
        }

        private JsonTypeInfo<bool> Create_Boolean(JsonSerializerOptions options)
        {
            // If the options carry a converter registered for bool, that converter is used and the
            // built-in value info below is skipped.
            if (!TryGetTypeInfoForRuntimeCustomConverter<bool>(options, out JsonTypeInfo<bool> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<bool>(options, JsonMetadataServices.BooleanConverter);
            }

            // Marks the metadata as coming from this context, whichever branch produced it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        #region ArbeitsbereichJsonTypeInfo
        public JsonTypeInfo<global::Arbeitsbereich> Arbeitsbereich
        {
            get => _Arbeitsbereich ??= (JsonTypeInfo<global::Arbeitsbereich>)Options.GetTypeInfo(typeof(global::Arbeitsbereich));
        }

        private JsonTypeInfo<global::Arbeitsbereich> Create_Arbeitsbereich(JsonSerializerOptions options)
        {
            // A converter registered on the options for Arbeitsbereich replaces all of the object
            // metadata built in this branch.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Arbeitsbereich>(options, out JsonTypeInfo<global::Arbeitsbereich> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::Arbeitsbereich>
                {
                    // No parameterless creator is given, so reading always builds the object
                    // through its constructor. The args indexes here must match the Position
                    // values in ArbeitsbereichCtorParamInit.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Arbeitsbereich((global::System.String)args[0], (global::System.Collections.Generic.IReadOnlyList<global::ArbeitsbereichReiter>)args[1]),
                    PropertyMetadataInitializer = _ => ArbeitsbereichPropInit(options),
                    ConstructorParameterMetadataInitializer = ArbeitsbereichCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Arbeitsbereich).GetConstructor(InstanceMemberBindingFlags, binder: null, new[] { typeof(string), typeof(global::System.Collections.Generic.IReadOnlyList<ArbeitsbereichReiter>) }, modifiers: null),
                    SerializeHandler = ArbeitsbereichSerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Arbeitsbereich>(options, objectInfo);
                // Null means number handling is inherited from the options rather than overridden
                // for this type.
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static JsonPropertyInfo[] ArbeitsbereichPropInit(JsonSerializerOptions options)
        {
            // The array length must equal the number of properties filled below. A slot left empty
            // fails when the metadata is used.
            var properties = new JsonPropertyInfo[2];
            var info0 = new JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Arbeitsbereich),
                Converter = null,
                Getter = static obj => ((global::Arbeitsbereich)obj).Name,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Arbeitsbereich).GetProperty("Name", InstanceMemberBindingFlags, binder: null, typeof(global::System.String), Array.Empty<Type>(), modifiers: null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info0);
            // These flags declare Name as non-nullable on both the read and write side. They only
            // take effect when the options are set to respect nullable annotations.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::ArbeitsbereichReiter>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Arbeitsbereich),
                Converter = null,
                Getter = static obj => ((global::Arbeitsbereich)obj).Reiter,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Reiter",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Arbeitsbereich).GetProperty("Reiter", InstanceMemberBindingFlags, binder: null, typeof(global::System.Collections.Generic.IReadOnlyList<global::ArbeitsbereichReiter>), Array.Empty<Type>(), modifiers: null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<global::ArbeitsbereichReiter>>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            return properties;
        }

        /// <summary>
        /// This writes directly without going through the property metadata. Output order is the
        /// order of the checks below: Name, then Reiter. A null property is left out entirely,
        /// matching WhenWritingNull in the context options.
        /// </summary>
        private void ArbeitsbereichSerializeHandler(Utf8JsonWriter writer, global::Arbeitsbereich? value)
        {
            // A null workspace becomes a JSON null rather than an empty object.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            var __name = value.Name;
            if (__name != null)
            {
                writer.WriteString(PropName_Name, __name);
            }
            var __reiter = value.Reiter;
            if (__reiter != null)
            {
                // The tab list is written through the list handler, so each tab passes through
                // ArbeitsbereichReiterSerializeHandler.
                writer.WritePropertyName(PropName_Reiter);
                IReadOnlyListArbeitsbereichReiterSerializeHandler(writer, __reiter);
            }

            writer.WriteEndObject();
        }

        /// <summary>
        /// Position must equal the args index used by the constructor delegate in
        /// Create_Arbeitsbereich. If the two disagree, Name and Reiter end up swapped or the cast
        /// fails. HasDefaultValue is false, so a property missing from the JSON is passed as null
        /// rather than as a declared default.
        /// </summary>
        private static JsonParameterInfoValues[] ArbeitsbereichCtorParamInit() => new JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Name",
                ParameterType = typeof(global::System.String),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "Reiter",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::ArbeitsbereichReiter>),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            }
        };
        #endregion

        #region ArbeitsbereichReiterJsonTypeInfo
        public JsonTypeInfo<global::ArbeitsbereichReiter> ArbeitsbereichReiter
        {
            get => _ArbeitsbereichReiter ??= (JsonTypeInfo<global::ArbeitsbereichReiter>)Options.GetTypeInfo(typeof(global::ArbeitsbereichReiter));
        }

        private JsonTypeInfo<global::ArbeitsbereichReiter> Create_ArbeitsbereichReiter(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ArbeitsbereichReiter>(options, out JsonTypeInfo<global::ArbeitsbereichReiter> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::ArbeitsbereichReiter>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::ArbeitsbereichReiter((global::System.String)args[0], (global::System.String)args[1], (global::System.String?)args[2], (global::System.String?)args[3]),
                    PropertyMetadataInitializer = _ => ArbeitsbereichReiterPropInit(options),
                    ConstructorParameterMetadataInitializer = ArbeitsbereichReiterCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::ArbeitsbereichReiter).GetConstructor(InstanceMemberBindingFlags, binder: null, new[] { typeof(string), typeof(string), typeof(string), typeof(string) }, modifiers: null),
                    SerializeHandler = ArbeitsbereichReiterSerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::ArbeitsbereichReiter>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static JsonPropertyInfo[] ArbeitsbereichReiterPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[4];
            var info0 = new JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ArbeitsbereichReiter),
                Converter = null,
                Getter = static obj => ((global::ArbeitsbereichReiter)obj).Sitzung,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Sitzung",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ArbeitsbereichReiter).GetProperty("Sitzung", InstanceMemberBindingFlags, binder: null, typeof(global::System.String), Array.Empty<Type>(), modifiers: null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ArbeitsbereichReiter),
                Converter = null,
                Getter = static obj => ((global::ArbeitsbereichReiter)obj).Art,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Art",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ArbeitsbereichReiter).GetProperty("Art", InstanceMemberBindingFlags, binder: null, typeof(global::System.String), Array.Empty<Type>(), modifiers: null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            // Declared as a nullable string, unlike Sitzung and Art, so an absent local folder is
            // allowed.
            properties[2] = JsonMetadataServices.CreatePropertyInfo<global::System.String?>(options, new JsonPropertyInfoValues<global::System.String?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ArbeitsbereichReiter),
                Converter = null,
                Getter = static obj => ((global::ArbeitsbereichReiter)obj).LokalerOrdner,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "LokalerOrdner",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ArbeitsbereichReiter).GetProperty("LokalerOrdner", InstanceMemberBindingFlags, binder: null, typeof(global::System.String), Array.Empty<Type>(), modifiers: null),
            });

            // Declared as a nullable string, so an absent remote folder is allowed, matching
            // IsNullable in the constructor parameters.
            properties[3] = JsonMetadataServices.CreatePropertyInfo<global::System.String?>(options, new JsonPropertyInfoValues<global::System.String?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ArbeitsbereichReiter),
                Converter = null,
                Getter = static obj => ((global::ArbeitsbereichReiter)obj).EntfernterOrdner,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "EntfernterOrdner",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ArbeitsbereichReiter).GetProperty("EntfernterOrdner", InstanceMemberBindingFlags, binder: null, typeof(global::System.String), Array.Empty<Type>(), modifiers: null),
            });
            return properties;
        }

        /// <summary>
        /// This follows the same rule as the workspace handler. Each of the four strings is written
        /// only when not null, so a tab with no folders produces just Sitzung and Art.
        /// </summary>
        private void ArbeitsbereichReiterSerializeHandler(Utf8JsonWriter writer, global::ArbeitsbereichReiter? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            var __sitzung = value.Sitzung;
            if (__sitzung != null)
            {
                writer.WriteString(PropName_Sitzung, __sitzung);
            }
            var __art = value.Art;
            if (__art != null)
            {
                writer.WriteString(PropName_Art, __art);
            }
            var __lokalerOrdner = value.LokalerOrdner;
            if (__lokalerOrdner != null)
            {
                writer.WriteString(PropName_LokalerOrdner, __lokalerOrdner);
            }
            var __entfernterOrdner = value.EntfernterOrdner;
            if (__entfernterOrdner != null)
            {
                writer.WriteString(PropName_EntfernterOrdner, __entfernterOrdner);
            }

            writer.WriteEndObject();
        }

        /// <summary>
        /// The two folder parameters are nullable, so a tab without a local or remote folder reads
        /// back with null there. Sitzung and Art are not marked nullable.
        /// </summary>
        private static JsonParameterInfoValues[] ArbeitsbereichReiterCtorParamInit() => new JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Sitzung",
                ParameterType = typeof(global::System.String),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "Art",
                ParameterType = typeof(global::System.String),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "LokalerOrdner",
                ParameterType = typeof(global::System.String),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true
            },
            new()
            {
                Name = "EntfernterOrdner",
                ParameterType = typeof(global::System.String),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true
            }
        };
        #endregion

        #region OrtsprofilJsonTypeInfo
        public JsonTypeInfo<global::Ortsprofil> Ortsprofil
        {
            get => _Ortsprofil ??= (JsonTypeInfo<global::Ortsprofil>)Options.GetTypeInfo(typeof(global::Ortsprofil));
        }

        private JsonTypeInfo<global::Ortsprofil> Create_Ortsprofil(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Ortsprofil>(options, out JsonTypeInfo<global::Ortsprofil> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::Ortsprofil>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Ortsprofil((global::System.String)args[0], (global::System.String?)args[1], (global::System.String?)args[2]),
                    PropertyMetadataInitializer = _ => OrtsprofilPropInit(options),
                    ConstructorParameterMetadataInitializer = OrtsprofilCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Ortsprofil).GetConstructor(InstanceMemberBindingFlags, binder: null, new[] { typeof(string), typeof(string), typeof(string) }, modifiers: null),
                    SerializeHandler = OrtsprofilSerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Ortsprofil>(options, objectInfo);
                // Null means number handling comes from the options.
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        #endregion
    }
}
