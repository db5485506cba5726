namespace TalroVia.Composition;

/// <summary>
/// The values a build stamps into the executable: its version, edition, update trust label,
/// cloud endpoint, sign-in client, and the fixed identities system rows are attributed to.
/// These are the values of a development build that points at this machine: no cloud base
/// URL of its own (so <see cref="CloudEndpointOverride"/> reads BRARIVAN_CLOUD_API_BASE_URL),
/// an update trust other than <c>Production</c>, and no sign-in client secret. None of them
/// grants a licence, a trial or more time on either.
/// </summary>
public static class SystemIdentity
{
    /// <summary>
    /// The build's version, as written into audit rows, telemetry and the about page: the one the
    /// build stamps (<c>-p:Version=1.2.0</c>), 0.1.0-dev when it stamps none.
    /// </summary>
    public static readonly string AppVersion = System.Reflection.CustomAttributeExtensions
        .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>(typeof(SystemIdentity).Assembly)?.InformationalVersion ?? "0.1.0-dev";

    /// <summary>The build's edition by name, as <c>ProductEditions.Parse</c> reads it.</summary>
    public const string Edition = "Basic";

    /// <summary>
    /// The update trust label. Anything but exactly <c>Production</c> lets the cloud endpoint
    /// environment variable be followed.
    /// </summary>
    public const string UpdateTrust = "Development";

    /// <summary>The stamped cloud base URL; empty, so the endpoint setting names it.</summary>
    public const string CloudApiBaseUrl = "";

    /// <summary>The Google sign-in client this build identifies as; empty when none is stamped.</summary>
    public const string GoogleClientId = "";

    /// <summary>The stamped Google client secret; null, so only CLIENT_SECRET can supply one.</summary>
    public const string? GoogleClientSecret = null;

    /// <summary>The actor that start-up rows, seeds and background work are attributed to.</summary>
    public static readonly Guid SystemActorUid = new("00000000-0000-7000-8000-000000000001");

    /// <summary>The branch rows are attributed to before a branch is configured.</summary>
    public static readonly Guid UnconfiguredBranchUid = new("00000000-0000-7000-8000-000000000002");

    /// <summary>The earliest instant a clock reading is accepted as plausible: the build date, as the build stamps it.</summary>
    public static readonly DateTimeOffset PlausibilityFloor = DateTimeOffset.Parse(System.Linq.Enumerable.Single(
        System.Reflection.CustomAttributeExtensions.GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>(typeof(SystemIdentity).Assembly),
        attribute => attribute.Key == "BuildDate").Value!, System.Globalization.CultureInfo.InvariantCulture);
}
