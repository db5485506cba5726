using System.Security.Cryptography;
using System.Text;
using TalroVia.Core.Editions;

namespace TalroVia.Persistence.Licensing;

/// <summary>
/// Where one sale point counts its copies of the memory from, so that two devices at one
/// location do not count each other's copies and a business counts once in each place it
/// is rung up.
/// </summary>
[EditionFeature(Feature.Licensing)]
public static class LicenceMemoryScope
{
    /// <summary>The folder's full path, without its trailing separator and in lower case, hashed to a short key.</summary>
    public static string For(string keyringFolder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(keyringFolder);
        
        // Relative paths and trailing separators resolve to one form, so one folder written two
        // ways gives one scope.
        var full = Path.GetFullPath(keyringFolder)
            .TrimEnd(
                Path.DirectorySeparatorChar, 
                Path.AltDirectorySeparatorChar);
        
        // Lower case makes folders differing only by letter case share a scope, on any file
        // system.
        var bytes = SHA256.HashData(
            Encoding.UTF8.GetBytes(full.ToLowerInvariant()));
        
        // Only the first 8 hash bytes are kept, which gives 16 hex characters.
        return Convert.ToHexStringLower(bytes.AsSpan(0, 8));
    }
}
