/*
 * Writes a credential verifier as one prefixed string and parses such strings back. Encode lays
 * out the version, the three Argon2id parameters, the salt and the value. TryDecode reverses this
 * by checking the prefix and field counts, parsing the numbers, and handing the decoded bytes to
 * CredentialVerifier.Restore. Malformed text yields false rather than an exception.
 */
using System.Globalization;
using TalroVia.Core.Security;

namespace TalroVia.Application.Onboarding.Access;

/// <summary>One string per verifier.</summary>
/// <remarks>
/// <c>sellyv{version}$m={memory},t={iterations},p={parallelism}${salt}${value}</c>, the two byte fields RFC 4648 base64url
/// without padding.
/// </remarks>
public static class CredentialVerifierText
{
    private const string Prefix = "sellyv";

    public static string Encode(CredentialVerifier verifier)
    {
        ArgumentNullException.ThrowIfNull(verifier);
        var parameters = verifier.Parameters;
        // Invariant culture keeps the numbers free of culture-specific digits or separators.
        return string.Create(
            CultureInfo.InvariantCulture,
            $"{Prefix}{verifier.Version}$m={parameters.MemoryKibibytes},t={parameters.Iterations},p={parameters.Parallelism}${Base64Url(verifier.Salt)}${Base64Url(verifier.Value)}");
    }

    /// <returns>False when <paramref name="text"/> is not a verifier — a tenant row of the wrong shape is a bug, not a credential to try.</returns>
    public static bool TryDecode(string text, out CredentialVerifier? verifier)
    {
        verifier = null;
        if (string.IsNullOrEmpty(text) || !text.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return false;
        }

        // Splitting on '$' is unambiguous because base64url output never contains '$'. The fields
        // are version, parameters, salt and value.
        var fields = text[Prefix.Length..].Split('$');
        // NumberStyles.None rejects signs and whitespace, so "-1" or " 2" fail here.
        if (fields.Length != 4
            || !int.TryParse(fields[0], NumberStyles.None, CultureInfo.InvariantCulture, out var version)
            || !TryParameters(fields[1], out var parameters))
        {
            return false;
        }

        try
        {
            // Restore takes the value first and the salt second, which is the reverse of their
            // order in the text.
            verifier = CredentialVerifier.Restore(FromBase64Url(fields[3]), FromBase64Url(fields[2]), version, parameters);
            return true;
        }
        catch (Exception exception) when (exception is ArgumentException or FormatException)
        {
            return false;
        }
    }

    private static bool TryParameters(string text, out Argon2idParameters parameters)
    {
        parameters = default;
        var fields = text.Split(',');
        if (fields.Length != 3
            || !TryField(fields[0], "m=", out var memory)
            || !TryField(fields[1], "t=", out var iterations)
            || !TryField(fields[2], "p=", out var parallelism))
        {
            return false;
        }

        parameters = new Argon2idParameters(memory, iterations, parallelism);
        return true;
    }

    private static bool TryField(string field, string name, out int value)
    {
        value = 0;
        // For example, "m=65536" gives 65536, while "m=" or "x=1" fails.
        return field.StartsWith(name, StringComparison.Ordinal)
               && int.TryParse(field.AsSpan(name.Length), NumberStyles.None, CultureInfo.InvariantCulture, out value);
    }

    private static string Base64Url(ReadOnlySpan<byte> bytes)
        => Convert.ToBase64String(bytes, Base64FormattingOptions.None).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] FromBase64Url(string text)
    {
        var standard = text.Replace('-', '+').Replace('_', '/');
        // Restores padding: a length of 3 gets one '=', 2 gets two, and 4 gets none. A length of 1
        // mod 4 gets three, which FromBase64String rejects with the FormatException caught above.
        standard += new string('=', (4 - standard.Length % 4) % 4);
        return Convert.FromBase64String(standard);
    }
}
