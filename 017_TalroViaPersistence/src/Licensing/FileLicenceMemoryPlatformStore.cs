/*
 * Keeps one licence-memory record per scope as a .bin file named after the scope in one folder;
 * I/O and access failures come back as null from reads and false from writes rather than as
 * exceptions.
 */
using TalroVia.Application.Licensing;
using TalroVia.Core.Editions;

namespace TalroVia.Persistence.Licensing;

/// <summary>
/// A platform's store kept in one of the operating system's user folders, one file per
/// scope. Not the folder beside the keyring, which is what the "keyring" copy is there
/// to be.
/// </summary>
[EditionFeature(Feature.Licensing)]
public sealed class FileLicenceMemoryPlatformStore 
    : ILicenceMemoryPlatformStore
{
    private readonly string folder;
    
    public FileLicenceMemoryPlatformStore(string folder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        this.folder = folder;
    }

    public byte[]? Read(string scope)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(scope);
        try
        {
            var path = Path.Combine(folder, scope + ".bin");
            
            // A missing file or one over 16384 bytes reads as null, the same answer as no record;
            // a file removed between the check and the read throws FileNotFoundException, an
            // IOException, and lands in the catch below.
            return File.Exists(path) && 
                new FileInfo(path).Length <= 16384
                ? File.ReadAllBytes(path)
                : null;
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public bool Write(string scope, ReadOnlySpan<byte> record)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(scope);
        try
        {
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, scope + ".bin");
            // The record goes to a .tmp sibling and is flushed to disk before being moved over the
            // real file, so an interrupted write leaves the previous record in place.
            var temporary = path + ".tmp";
            using (var stream = new FileStream(
                temporary, 
                FileMode.Create, 
                FileAccess.Write, 
                FileShare.None))
            {
                stream.Write(record);
                stream.Flush(flushToDisk: true);
            }

            File.Move(temporary, path, overwrite: true);
            return true;
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
