using Microsoft.Win32;
using TalroVia.Application.Licensing;
using TalroVia.Core.Editions;

namespace TalroVia.Persistence.Licensing;

/// <summary>
/// The Windows resting place: under the user's own keys, one per scope. A registry value
/// that is not binary reads as unavailable rather than as a record to be treated as
/// tampered.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
[EditionFeature(Feature.Licensing)]
public sealed class WindowsRegistryLicenceMemoryStore 
    : ILicenceMemoryPlatformStore
{
    private const string Root = @"Software\Brarivan Systems\TalroVia\LicenceMemory";
    private const string ValueName = "Record";

    public byte[]? Read(string scope)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(scope);
        try
        {
            // A missing key returns null, so the lookup reads as unavailable.
            using var key = Registry.CurrentUser
                .OpenSubKey(Root + "\\" + scope);

            // A record this size was never written here; anything larger is refused.
            return key?.GetValue(ValueName) is byte[] { Length: <= 16384 }
                    value
                ? value
                : null;
        }
        catch (Exception ex) when (
            ex is System.Security.SecurityException or 
                UnauthorizedAccessException or 
                IOException)
        {
            // Denied or failing access reads as unavailable rather than as a tampered record.
            return null;
        }
    }

    public bool Write(string scope, ReadOnlySpan<byte> record)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(scope);
        try
        {
            // CreateSubKey opens the key if it already exists, so the first write and every later
            // one take the same path.
            using var key = Registry.CurrentUser
                .CreateSubKey(Root + "\\" + scope, writable: true)!;
            
            key.SetValue(
                ValueName, 
                record.ToArray(), 
                RegistryValueKind.Binary);
            
            return true;
        }
        catch (Exception ex) when (
            ex is System.Security.SecurityException or 
                UnauthorizedAccessException or 
                IOException)
        {
            // A denied write returns false, so the caller can still try its other copies.
            return false;
        }
    }
}
