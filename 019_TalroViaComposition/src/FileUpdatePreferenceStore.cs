using System.Text.Json;
using TalroVia.Application.Updates;

namespace TalroVia.Composition;

/// <summary>
/// The machine's update preferences, kept as one small JSON file in the data folder. A missing or
/// unreadable file reads as the defaults; a change is written whole through a temporary file.
/// </summary>
public sealed class FileUpdatePreferenceStore : IUpdatePreferenceStore
{
    private const string FileName = "update-preferences.json";
    private readonly string path;
    private readonly Lock gate = new();

    /// <param name="folder">The data folder the file lives in.</param>
    public FileUpdatePreferenceStore(string folder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        path = Path.Combine(folder, FileName);
    }

    /// <inheritdoc />
    public UpdatePreferenceValues Read()
    {
        lock (gate) return Load();
    }

    /// <inheritdoc />
    public UpdatePreferenceValues Update(Func<UpdatePreferenceValues, UpdatePreferenceValues> change)
    {
        ArgumentNullException.ThrowIfNull(change);
        lock (gate)
        {
            var next = change(Load());
            var stored = new Stored(next.AutoCheck, next.LastCheckedUtc, next.RemindAfterUtc, next.SkippedVersion?.ToString());
            UpdateFiles.WriteAtomically(path, JsonSerializer.SerializeToUtf8Bytes(stored));
            return next;
        }
    }

    private UpdatePreferenceValues Load()
    {
        if (UpdateFiles.ReadJson<Stored>(path) is not { } stored) return new UpdatePreferenceValues();
        return new UpdatePreferenceValues(
            stored.AutoCheck,
            stored.LastCheckedUtc,
            stored.RemindAfterUtc,
            ReleaseVersion.TryParse(stored.SkippedVersion, out var skipped) ? skipped : null);
    }

    private sealed record Stored(bool AutoCheck, DateTimeOffset? LastCheckedUtc, DateTimeOffset? RemindAfterUtc, string? SkippedVersion);
}
