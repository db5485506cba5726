/*
 * Opens links through the current top-level window's launcher once they pass a check: Classify
 * decides whether a URI may be launched, CanLaunch and LaunchAsync both reuse it, and launch
 * failures come back as false rather than as exceptions.
 */
using Avalonia.Controls;
using Avalonia.Input.Platform;

namespace TalroVia.Presentation.Help;

public sealed class AvaloniaExternalLauncher : IExternalLauncher
{

    private readonly Func<TopLevel?> _topLevel;

    public AvaloniaExternalLauncher(Func<TopLevel?> topLevel)
    {
        ArgumentNullException.ThrowIfNull(topLevel);
        _topLevel = topLevel;
    }

    public LaunchRefusal Classify(Uri uri)
    {
        ArgumentNullException.ThrowIfNull(uri);

        if (!SupportLink.IsPermittedScheme(uri))
        {
            return LaunchRefusal.SchemeNotPermitted;
        }

        // Only URIs with a permitted scheme reach this check; with no window, nothing can handle
        // the link.
        return _topLevel() is null ? LaunchRefusal.NoHandler : LaunchRefusal.None;
    }

    public bool CanLaunch(Uri uri) => Classify(uri) == LaunchRefusal.None;

    public async Task<bool> LaunchAsync(Uri uri)
    {
        ArgumentNullException.ThrowIfNull(uri);

        if (Classify(uri) != LaunchRefusal.None)
        {
            return false;
        }

        // The window is fetched again because the delegate may return null even after Classify saw
        // one.
        var topLevel = _topLevel();
        if (topLevel is null)
        {
            return false;
        }

        try
        {
            return await topLevel.Launcher.LaunchUriAsync(uri).ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {

            return false;
        }
    }
}
