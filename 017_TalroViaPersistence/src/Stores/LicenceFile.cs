using System.IO;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// Reads and writes a licence file of the keyring folder: written whole to a temporary file and
/// moved into place, so a reader never sees a partial one.
/// </summary>
internal static class LicenceFile
{
    /// <summary>The file's bytes; <see langword="null"/> when there is no file.</summary>
    internal static byte[]? Read(string path) =>
        File.Exists(path) ? File.ReadAllBytes(path) : null;

    /// <summary>Replaces the file with <paramref name="body"/>.</summary>
    internal static void Write(string path, ReadOnlySpan<byte> body)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(folder))
        {
            Directory.CreateDirectory(folder);
        }

        var temporary = path + ".tmp";
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(body);
            stream.Flush(flushToDisk: true);
        }

        File.Move(temporary, path, overwrite: true);
    }
}
