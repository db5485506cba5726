using System;

namespace TalroVia.Composition;

/// <summary>
/// A development lever for pointing a desktop build at another cloud backend.
///
/// A build whose update trust label is <c>Production</c> never follows the environment
/// variable; every other build does.
/// </summary>
public static class CloudEndpointOverride
{
    /// <summary>
    /// The cloud base URL an environment variable names, or <see langword="null"/> when
    /// this build does not honour one ‚Äî in which case the caller uses the configured
    /// default it always had.
    /// </summary>
    public static string? Read()
    {
        return Read(SystemIdentity.UpdateTrust, Environment.GetEnvironmentVariable);
    }

    /// <summary>
    /// The same decision as <see cref="Read()"/>, over a named trust label and an
    /// environment reader, so it can be exercised without touching the machine's real
    /// environment.
    /// </summary>
    public static string? Read(string? updateTrust, Func<string, string?> readVariable)
    {
        ArgumentNullException.ThrowIfNull(readVariable);

        // Ordinal and case-sensitive: any label other than exactly "Production", null included,
        // honours the variable.
        if (!string.Equals(updateTrust, "Production", StringComparison.Ordinal))
        {
            // The variable may be unset, in which case this returns null and the caller keeps its
            // default.
            return readVariable("BRARIVAN_CLOUD_API_BASE_URL");
        }

        return null;
    }
}
