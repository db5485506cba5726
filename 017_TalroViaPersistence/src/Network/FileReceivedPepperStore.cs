using TalroVia.Core.Diagnostics;
using TalroVia.Core.Editions;
using TalroVia.Core.Security;
using TalroVia.Application.Security;
using System.Security.Cryptography;

namespace TalroVia.Persistence.Network;

/// <summary>
/// The keyring's own file for the peppers a peer gave this device. One file, not a
/// datastore table: a pepper needs to be readable before — or without — any datastore
/// handle open.
/// </summary>
[EditionFeature(Feature.LocalNetworking)]
public sealed class FileReceivedPepperStore : IReceivedPepperStore
{
    public const string FileName = "branch.peppers";

    /// <summary>How many peppers stay on disk at once.</summary>
    public const int Capacity = 8;

    private readonly string path;
    /// <summary>
    /// Read and Keep both take this lock, and Keep calls Read while holding it; the lock is
    /// re-entrant, so this does not deadlock.
    /// </summary>
    private readonly object gate = new();

    public FileReceivedPepperStore(string keyringFolder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(keyringFolder);

        path = Path.Combine(keyringFolder, FileName);
    }

    public IReadOnlyList<DevicePepper> Read()
    {
        lock (gate)
        {
            byte[] raw;

            try
            {
                if (!File.Exists(path))
                {
                    // An absent file means no peppers, not a fault, so nothing is reported.
                    return [];
                }

                raw = File.ReadAllBytes(path);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                Faults.Report(exception, $"{nameof(FileReceivedPepperStore)}.{nameof(Read)}");

                return [];
            }

            try
            {
                // Each pepper is 32 bytes: a 96-byte file gives three. Any file whose length is
                // not a multiple of 32 is treated as empty, discarding all of it.
                if (raw.Length == 0 || raw.Length % 32 != 0)
                {
                    return [];
                }

                List<DevicePepper> result = new(raw.Length / 32);

                for (int offset = 0; offset < raw.Length; offset += 32)
                {
                    // Copied into a DevicePepper rather than handed out in place — the span over
                    // `raw` ends with this method, the pepper should not.
                    result.Add(DevicePepper.FromBytes(raw.AsSpan(offset, 32)));
                }

                return result;
            }
            finally
            {
                // The raw copy is zeroed whether decoding succeeds or throws, leaving only the
                // DevicePepper copies.
                CryptographicOperations.ZeroMemory(raw);
            }
        }
    }

    public void Keep(IReadOnlyList<DevicePepper> peppers)
    {
        ArgumentNullException.ThrowIfNull(peppers);

        lock (gate)
        {
            // Starts from what is on disk, so earlier peppers keep their place and their order.
            List<DevicePepper> kept = [.. Read()];
            bool changed = false;

            foreach (DevicePepper pepper in peppers)
            {
                // Already here, under the same identifier. Passing one in again is not news and
                // is not a rewrite of the file.
                if (kept.Any(existing => existing.IsNamedBy(pepper.Identifier)))
                {
                    continue;
                }

                kept.Add(pepper);
                changed = true;
            }

            // With nothing new, the file is left untouched.
            if (!changed)
            {
                return;
            }

            // Newest kept, oldest dropped off the front, so the file does not grow without bound.
            if (kept.Count > Capacity)
            {
                // With 8 kept and 3 new, the count is 11 and the first 3, the oldest, are removed.
                kept.RemoveRange(0, kept.Count - Capacity);
            }

            byte[] buffer = new byte[kept.Count * 32];

            try
            {
                for (int i = 0; i < kept.Count; i++)
                {
                    kept[i].CopyTo(buffer.AsSpan(i * 32, 32));
                }

                Directory.CreateDirectory(Path.GetDirectoryName(path)!);

                string temp = path + ".tmp";

                File.WriteAllBytes(temp, buffer);
                File.Move(temp, path, overwrite: true);
            }
            finally
            {
                // The plaintext buffer is zeroed even if the write or move fails.
                CryptographicOperations.ZeroMemory(buffer);
            }
        }
    }
}
