// Stand-in for NetSparkleUpdater (not served by any registry here): downloads one file.
using System.ComponentModel;
using NetSparkleUpdater.Events;
using NetSparkleUpdater.Interfaces;

namespace NetSparkleUpdater.Downloaders;

/// <summary>
/// Copies one file from an http(s) address or a file URI to a local path, reporting progress, and ends every
/// attempt with <see cref="DownloadFileCompleted"/> (carrying the error, or the cancellation) instead of throwing.
/// </summary>
public sealed class WebFileDownloader : IDisposable
{
    private const int BufferSize = 81920;
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    private readonly ILogger? logger;
    private readonly CancellationTokenSource cancel = new();

    /// <summary>Creates a downloader that reports to <paramref name="logger"/>, which may be null.</summary>
    public WebFileDownloader(ILogger? logger) => this.logger = logger;

    /// <summary>Raised as bytes arrive.</summary>
    public event EventHandler<ItemDownloadProgressEventArgs>? DownloadProgressChanged;

    /// <summary>Raised once when the download ends, with its error or cancellation.</summary>
    public event AsyncCompletedEventHandler? DownloadFileCompleted;

    /// <summary>Downloads <paramref name="uri"/> into <paramref name="downloadFilePath"/>, replacing any file there.</summary>
    public async Task DownloadFile(Uri uri, string downloadFilePath)
    {
        ArgumentNullException.ThrowIfNull(uri);
        ArgumentException.ThrowIfNullOrWhiteSpace(downloadFilePath);
        Exception? error = null;
        try
        {
            if (uri.IsFile)
            {
                await using var source = new FileStream(uri.LocalPath, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, useAsync: true);
                await CopyAsync(source, source.Length, downloadFilePath).ConfigureAwait(false);
            }
            else
            {
                using var response = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancel.Token).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                await using var source = await response.Content.ReadAsStreamAsync(cancel.Token).ConfigureAwait(false);
                await CopyAsync(source, response.Content.Headers.ContentLength ?? -1, downloadFilePath).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            logger?.PrintMessage("Download cancelled", uri);
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            logger?.PrintMessage("Download failed", uri, exception.GetType().Name);
            error = exception;
        }

        DownloadFileCompleted?.Invoke(this, new AsyncCompletedEventArgs(error, cancel.IsCancellationRequested, null));
    }

    /// <summary>Stops a download in progress; it then completes as cancelled.</summary>
    public void CancelDownload() => cancel.Cancel();

    /// <inheritdoc />
    public void Dispose() => cancel.Dispose();

    private async Task CopyAsync(Stream source, long total, string destination)
    {
        await using var target = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, useAsync: true);
        var buffer = new byte[BufferSize];
        long received = 0;
        var lastPercent = -1;
        int read;
        while ((read = await source.ReadAsync(buffer, cancel.Token).ConfigureAwait(false)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read), cancel.Token).ConfigureAwait(false);
            received += read;
            var percent = total > 0 ? (int)Math.Min(100, received * 100 / total) : 0;
            if (percent != lastPercent)
            {
                lastPercent = percent;
                DownloadProgressChanged?.Invoke(this, new ItemDownloadProgressEventArgs(percent));
            }
        }
    }
}
