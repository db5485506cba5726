using System.Text.Json.Serialization;

namespace TelmeZo.Contracts;

/// <summary>The licence subscription code. Member names are the wire strings.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<LicenceSubscriptionCode>))]
public enum LicenceSubscriptionCode
{
    /// <summary>
    /// Renaming any member changes the wire string, because the converter serializes member names.
    /// </summary>
    Active,
    GraceUnpaid,
    Unpaid,
    Expired,
    /// <summary>A code this build doesn't know, read tolerantly from the wire.</summary>
    NotCurrent
}
