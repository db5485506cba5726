using TalroVia.Application.Licensing;
using TalroVia.Core.Editions;

namespace TalroVia.Persistence.Licensing;

/// <summary>Picks the platform store this computer has: the registry on Windows, the user's application data folder everywhere else.</summary>
[EditionFeature(Feature.Licensing)]
public static class LicenceMemoryPlatformStores
{
    public static ILicenceMemoryPlatformStore ForThisComputer()
    {
        // Everywhere except Windows, the copy goes in the user's application data folder, apart
        // from the keyring folder.
        if (!OperatingSystem.IsWindows())
        {
            return new FileLicenceMemoryPlatformStore(
                Path.Combine(
                    Environment.GetFolderPath(
                        Environment.SpecialFolder.ApplicationData),
                    "TelmeZo", 
                    "TalroVia", 
                    "licence-memory"));
        }

        // On Windows the copy goes under the current user's registry keys.
        return new WindowsRegistryLicenceMemoryStore();
    }
}
