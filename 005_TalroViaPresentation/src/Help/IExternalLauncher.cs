namespace TalroVia.Presentation.Help;

/// <summary>
/// Hands a link to whatever this computer opens links with: a browser, a mail client, a
/// messaging app.
/// </summary>
public interface IExternalLauncher
{
    /// <summary>Why <paramref name="uri"/> would not be handed over now, or
    /// <see cref="LaunchRefusal.None"/>.</summary>
    LaunchRefusal Classify(Uri uri);

    /// <summary>Whether <paramref name="uri"/> would be handed over now.</summary>
    bool CanLaunch(Uri uri);

    /// <summary>Hands <paramref name="uri"/> over; false when it was refused or nothing took it.</summary>
    Task<bool> LaunchAsync(Uri uri);
}
