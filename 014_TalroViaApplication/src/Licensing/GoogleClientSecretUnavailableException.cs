namespace TalroVia.Application.Licensing;

/// <summary>
/// The Google client secret this build signs in with could not be had, so Google sign-in is not offered.
/// </summary>
public sealed class GoogleClientSecretUnavailableException : Exception
{
    /// <summary>Creates the exception with its message.</summary>
    public GoogleClientSecretUnavailableException(string message)
        : base(message)
    {
    }

    /// <summary>The secret is configured nowhere the build looked.</summary>
    /// <param name="whereLooked">The places the secret was looked for, for the message.</param>
    public static GoogleClientSecretUnavailableException NotConfigured(string whereLooked) =>
        new($"No Google client secret is configured: looked in {whereLooked}.");
}
