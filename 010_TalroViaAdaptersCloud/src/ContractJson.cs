/*
 * Builds one shared, frozen set of System.Text.Json options for the contract types. Property names
 * become snake_case, and required constructor parameters and nullable annotations are enforced. A
 * resolver modifier drops selected null fields when writing. Three enums use a tolerant converter
 * that maps unknown wire strings to a fallback member; any other enum falls through to the strict
 * string converter, which rejects integers. The options are created once in the static initializer
 * and made read-only, so no caller can add converters afterwards.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using TelmeZo.Contracts;

namespace TalroVia.Adapters.Cloud;

/// <summary>
/// The JSON codec for the TelmeZo contract client.
/// </summary>
public static class ContractJson
{
    /// <summary>The read-only serializer options used by the contract client.</summary>
    public static JsonSerializerOptions Options { get; } = Create();
    /// <summary>
    /// These are JSON names after the snake_case policy, so a property SystemModel is matched as
    /// "system_model"; the ordinal comparer means case must match exactly.
    /// </summary>
    private static readonly HashSet<string> OmittedWhenNull = new HashSet<string>(StringComparer.Ordinal) { "edition", "province", "system_manufacturer", "system_model", "computer_name", "machine_signals" };

    private static JsonSerializerOptions Create()
    {
        DefaultJsonTypeInfoResolver resolver = new DefaultJsonTypeInfoResolver();
        // The modifier runs when metadata for each type is first built, not on every
        // serialization.
        resolver.Modifiers.Add(OmitOptionalNulls);
        JsonSerializerOptions options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            RespectRequiredConstructorParameters = true,
            RespectNullableAnnotations = true,
            TypeInfoResolver = resolver,
            Converters =
            {
                new TolerantEnumConverter<OnboardingBusinessType>(unknown: OnboardingBusinessType.Other),
                new TolerantEnumConverter<TaxRegistrationKind>(unknown: TaxRegistrationKind.Other),
                new TolerantEnumConverter<LicenceSubscriptionCode>(unknown: LicenceSubscriptionCode.NotCurrent),
                new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower, allowIntegerValues: false),
            },
        };
        // Freezing lets every caller share the one instance; any later attempt to change it
        // throws.
        options.MakeReadOnly();
        return options;
    }

    // Omits, on serialization, the optional contract fields whose value is null.
    private static void OmitOptionalNulls(JsonTypeInfo typeInfo)
    {
        // Only object contracts in the same namespace as ProductEdition are touched, so other
        // types keep writing their nulls.
        if (typeInfo.Kind != JsonTypeInfoKind.Object
            || typeInfo.Type.Namespace != typeof(ProductEdition).Namespace)
        {
            return;
        }

        foreach (JsonPropertyInfo property in typeInfo.Properties)
        {
            if (OmittedWhenNull.Contains(property.Name))
            {
                // This affects writing only: the field is left out when null and written as usual
                // otherwise.
                property.ShouldSerialize = static (_, value) => value is not null;
            }
        }
    }

    private sealed class TolerantEnumConverter<T>(T unknown) : JsonConverter<T> where T : struct, Enum
    {
        /// <summary>
        /// Wire names come from snake-casing each member name, so NotCurrent maps to "not_current".
        /// </summary>
        private static readonly Dictionary<string, T> ByName = Enum.GetValues<T>()
            .ToDictionary(value => JsonNamingPolicy.SnakeCaseLower.ConvertName(value.ToString()), value => value, StringComparer.Ordinal);
        private static readonly Dictionary<T, string> ToName = ByName.ToDictionary(pair => pair.Value, pair => pair.Key);

        public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // A known string maps to its member, and an unrecognised string such as "xyz" yields
            // the fallback given to the constructor. Any non-string token, including a number or a
            // JSON null, throws JsonException.
            return reader.TokenType == JsonTokenType.String
                && reader.GetString() is { } name
                && ByName.TryGetValue(name, out T value)
                ? value
                : reader.TokenType == JsonTokenType.String
                    ? unknown
                    : throw new JsonException(FormattableString.Invariant($"{typeof(T).Name} must be a string."));
        }

        public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
        {
            // A value with no named member, such as a cast integer or a flag combination, throws
            // instead of being written as a number.
            writer.WriteStringValue(
                ToName.TryGetValue(value, out string? name)
                    ? name
                    : throw new JsonException(FormattableString.Invariant($"{typeof(T).Name} {value} has no wire name.")));
        }
    }
}
