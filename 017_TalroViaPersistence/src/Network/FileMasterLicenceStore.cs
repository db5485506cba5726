using TalroVia.Core.Diagnostics;
using TalroVia.Core.Editions;

namespace TalroVia.Persistence.Network;

/// <summary>
/// Keeps a device's own master licence as one file in its keyring folder.
///
/// <para>Not a datastore row. A file is replaceable, and a bad one verifies against no authority.</para>
/// </summary>
[EditionFeature(Feature.LocalNetworking)]
public sealed class FileMasterLicenceStore : TalroVia.Application.Network.IMasterLicenceStore
{
    /// <summary>One file, one master licence. Never appended.</summary>
    public const string FileName = "master-licence.relay";

    private readonly string path;

    public FileMasterLicenceStore(string keyringFolder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(keyringFolder);

        // The folder need not exist yet; Save creates it.
        path = Path.Combine(keyringFolder, FileName);
    }

    public Application.Network.MasterLicenceHolding Read()
    {
        if (!File.Exists(path))
        {
            // Nothing here is not the same as an unreadable file.
            return new Application.Network.MasterLicenceHolding(Present: false, Held: null);
        }

        try
        {
            // A file that exists but does not decode is reported as present with nothing held, the
            // same as an unreadable one.
            return Application.Network.HeldMasterLicence.TryDecode(File.ReadAllBytes(path), out Application.Network.HeldMasterLicence held)
                ? new Application.Network.MasterLicenceHolding(Present: true, Held: held)
                : new Application.Network.MasterLicenceHolding(Present: true, Held: null);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Unreadable is not absent: the file is reported as present but not decodable.
            Faults.Report(exception, $"{nameof(FileMasterLicenceStore)}.{nameof(Read)}");

            // Only IO and access errors are caught; any other exception from reading or decoding
            // propagates.
            return new Application.Network.MasterLicenceHolding(Present: true, Held: null);
        }
    }

    public void Save(Application.Network.HeldMasterLicence held)
    {
        ArgumentNullException.ThrowIfNull(held);

        // CreateDirectory does nothing when the folder is already there, so it is called on every
        // save.
        Directory.CreateDirectory(Path.GetDirectoryName(path));

        // Written whole and moved into place, so a reader never meets half a licence.
        string temp = path + ".tmp";
        File.WriteAllBytes(temp, held.Encode());
        // The overwrite move replaces the old licence in one step; a leftover temp file from a
        // failed write is simply overwritten next time.
        File.Move(temp, path, overwrite: true);
    }
}
