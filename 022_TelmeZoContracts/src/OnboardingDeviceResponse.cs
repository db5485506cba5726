/*
 * Records for onboarding a device: the request, its reply, and the licence that reply may carry;
 * enum-typed fields are serialized as their names rather than numbers.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
namespace TelmeZo.Contracts
{
 /// <summary>
 /// IssuedAt stays a string; Edition and Subscriptions default to null, so callers may omit them.
 /// </summary>
 public sealed record IssuedLicence(string Token,string TokenKeyId,string TokenId,int TokenSchemaVersion,[property:JsonConverter(typeof(JsonStringEnumConverter))] LicenceKind LicenceKind,string IssuedAt,[property:JsonConverter(typeof(JsonStringEnumConverter))] ProductEdition? Edition=null,IReadOnlyList<LicenceSubscription>? Subscriptions=null);
 /// <summary>
 /// Licence may be null, and BusinessRecord defaults to null.
 /// </summary>
 public sealed record OnboardingDeviceResponse(int SchemaVersion,string BusinessId,string DeviceId,int Ordinal,[property:JsonConverter(typeof(JsonStringEnumConverter))] OnboardingDeviceOutcome Outcome,LicenceStanding Standing,IssuedLicence? Licence,SupportContact Support,OnboardingBusinessRecord? BusinessRecord=null);
 public sealed record OnboardingDeviceRequest(OnboardingDeviceRegistration Device,[property:JsonConverter(typeof(JsonStringEnumConverter))] ProductEdition? Edition=null);
}
