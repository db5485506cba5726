using System;
using TalroVia.Application.Updates;

namespace TalroVia.Composition;

/// <summary>
/// A development lever for pointing the update check at another appcast, signed with a named key,
/// in the shape of <see cref="CloudEndpointOverride"/>.
///
/// A build whose update trust label is <c>Production</c> never follows it; every other build does
/// when both variables are set. The feed is still checked as every feed is: its signature against
/// the named key, and an offer's download against the update origin.
/// </summary>
public static class UpdateFeedOverride
{
    /// <summary>The appcast address and its signing key the environment names, or <see langword="null"/>.</summary>
    public static (string AppcastUrl, UpdateSigningKeys Keys)? Read() =>
        Read(SystemIdentity.UpdateTrust, Environment.GetEnvironmentVariable);

    /// <summary>The same decision over a named trust label and an environment reader.</summary>
    public static (string AppcastUrl, UpdateSigningKeys Keys)? Read(string? updateTrust, Func<string, string?> readVariable)
    {
        ArgumentNullException.ThrowIfNull(readVariable);
        if (string.Equals(updateTrust, "Production", StringComparison.Ordinal)
            || readVariable("BRARIVAN_UPDATE_APPCAST_URL") is not { Length: > 0 } appcast
            || readVariable("BRARIVAN_UPDATE_PUBLIC_KEY") is not { Length: > 0 } publicKey)
        {
            return null;
        }

        // A key that is not canonical base-64 of an Ed25519 point is no key: the build keeps its own.
        try
        {
            return (appcast, new UpdateSigningKeys([new UpdateSigningKey(UpdateSigningKey.DeriveId(Convert.FromBase64String(publicKey)), publicKey)]));
        }
        catch (Exception exception) when (exception is FormatException or ArgumentException)
        {
            return null;
        }
    }
}
