using System.Text.Json;
using TalroVia.Application.Updates;

namespace TalroVia.Composition;

/// <summary>
/// The note an update leaves for the next start, kept as a JSON file in the data folder until the
/// report on it has been seen.
/// </summary>
public sealed class FileUpdateNoteStore : IUpdateNoteStore
{
    private const string FileName = "update-note.json";
    private readonly string path;

    /// <param name="folder">The data folder the file lives in.</param>
    public FileUpdateNoteStore(string folder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        path = Path.Combine(folder, FileName);
    }

    /// <summary>The note, or null where none was left or it can no longer be read.</summary>
    public UpdateNote Read()
    {
        if (UpdateFiles.ReadJson<Stored>(path) is not { } stored
            || !ReleaseVersion.TryParse(stored.FromVersion, out var from)
            || !ReleaseVersion.TryParse(stored.ToVersion, out var to))
        {
            return null;
        }

        return new UpdateNote(from, to, stored.BackupPath ?? string.Empty, stored.InstallerPath ?? string.Empty,
            stored.WrittenUtc, stored.HandOver, stored.Summary);
    }

    /// <inheritdoc />
    public void Write(UpdateNote note)
    {
        ArgumentNullException.ThrowIfNull(note);
        var stored = new Stored(note.FromVersion.ToString(), note.ToVersion.ToString(), note.BackupPath,
            note.InstallerPath, note.WrittenUtc, note.HandOver, note.Summary);
        UpdateFiles.WriteAtomically(path, JsonSerializer.SerializeToUtf8Bytes(stored));
    }

    /// <inheritdoc />
    public bool Consume()
    {
        if (!File.Exists(path)) return false;
        File.Delete(path);
        return true;
    }

    private sealed record Stored(
        string FromVersion,
        string ToVersion,
        string? BackupPath,
        string? InstallerPath,
        DateTimeOffset WrittenUtc,
        UpdateHandOverOutcome? HandOver,
        string? Summary);
}
