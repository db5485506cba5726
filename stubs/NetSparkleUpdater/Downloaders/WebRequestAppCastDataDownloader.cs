// Stand-in for NetSparkleUpdater (not served by any registry here): fetches appcast text.
namespace NetSparkleUpdater.Downloaders;

/// <summary>Fetches a text document (the appcast or its signature) from an http(s) address, a file URI or a file path.</summary>
public sealed class WebRequestAppCastDataDownloader
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>The document's text.</summary>
    /// <exception cref="HttpRequestException">The server answered with a non-success status or could not be reached.</exception>
    /// <exception cref="IOException">The file could not be read.</exception>
    public async Task<string> DownloadAndGetAppCastDataAsync(string url)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(url);
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            using var response = await Http.GetAsync(uri).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }

        // Anything else is a local file: a file URI or a plain path.
        var path = uri is { IsFile: true } ? uri.LocalPath : url;
        return await File.ReadAllTextAsync(path).ConfigureAwait(false);
    }
}
