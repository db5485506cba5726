// Stand-in for the TelmeZo cloud: the records it keeps (businesses, devices, onboarding tickets, idempotent answers,
// device reports).
using System.Text.Json;
using TelmeZo.Contracts;

namespace TelmeZoCloud;

/// <summary>
/// Everything the stand-in server remembers, kept in memory and, when a data file is named, written to it as
/// JSON after every change and read back at start.
/// </summary>
public sealed class CloudRecords
{
    private static readonly JsonSerializerOptions FileJson = new() { WriteIndented = true };

    private readonly Lock gate = new();
    private readonly string? path;
    private readonly Dictionary<string, HashSet<string>> seenNonces = new(StringComparer.Ordinal);

    private CloudRecords(string? path, State state)
    {
        this.path = path;
        Data = state;
    }

    /// <summary>The records; read and change them only inside <see cref="Change{T}"/> or <see cref="Read{T}"/>.</summary>
    private State Data { get; }

    /// <summary>Opens the records kept in <paramref name="dataFile"/>, or fresh in-memory records when it is null.</summary>
    public static CloudRecords Open(string? dataFile)
    {
        var state = dataFile is not null && File.Exists(dataFile)
            ? JsonSerializer.Deserialize<State>(File.ReadAllText(dataFile), FileJson) ?? new State()
            : new State();
        return new CloudRecords(dataFile, state);
    }

    /// <summary>Reads under the lock.</summary>
    public T Read<T>(Func<State, T> read)
    {
        lock (gate)
        {
            return read(Data);
        }
    }

    /// <summary>Changes under the lock, then writes the file.</summary>
    public T Change<T>(Func<State, T> change)
    {
        lock (gate)
        {
            var result = change(Data);
            if (path is not null)
            {
                File.WriteAllText(path, JsonSerializer.Serialize(Data, FileJson));
            }
            return result;
        }
    }

    /// <summary>Records a device's nonce; false when the device already used it.</summary>
    public bool TryUseNonce(string deviceId, string nonce)
    {
        lock (gate)
        {
            if (!seenNonces.TryGetValue(deviceId, out var nonces))
            {
                seenNonces[deviceId] = nonces = new HashSet<string>(StringComparer.Ordinal);
            }
            return nonces.Add(nonce);
        }
    }

    /// <summary>The whole record set as it is stored.</summary>
    public sealed class State
    {
        public List<StoredBusiness> Businesses { get; set; } = [];

        public List<StoredDevice> Devices { get; set; } = [];

        public List<StoredTicket> Tickets { get; set; } = [];

        public List<StoredAnswer> Answers { get; set; } = [];

        public List<StoredReport> Reports { get; set; } = [];
    }

    /// <summary>One registered business, as its first computer described it.</summary>
    public sealed class StoredBusiness
    {
        public string Id { get; set; } = string.Empty;

        public string Country { get; set; } = string.Empty;

        public OnboardingBusinessType BusinessType { get; set; }

        public OnboardingBusinessProfile Profile { get; set; } = null!;

        public OnboardingAdministrator Administrator { get; set; } = null!;

        public string OnboardedAt { get; set; } = string.Empty;

        public ProductEdition? Edition { get; set; }

        /// <summary>The Google account whose ticket registered the business; null for a ticketless registration.</summary>
        public string? AccountSubject { get; set; }

        public string? AccountEmail { get; set; }
    }

    /// <summary>An onboarding ticket an identify call issued: the account it proves, bound to one device.</summary>
    public sealed class StoredTicket
    {
        public string Value { get; set; } = string.Empty;

        public string ExpiresAt { get; set; } = string.Empty;

        public string DeviceBinding { get; set; } = string.Empty;

        public string AccountSubject { get; set; } = string.Empty;

        public string AccountEmail { get; set; } = string.Empty;
    }

    /// <summary>One computer of a business, with the public key its signed calls are checked against.</summary>
    public sealed class StoredDevice
    {
        public string DeviceId { get; set; } = string.Empty;

        public string BusinessId { get; set; } = string.Empty;

        public int Ordinal { get; set; }

        public string PublicKey { get; set; } = string.Empty;

        public string RecoverySecretSha256 { get; set; } = string.Empty;

        public string AppVersion { get; set; } = string.Empty;

        public DevicePlatform Platform { get; set; }

        public string OsVersion { get; set; } = string.Empty;

        public string? ComputerName { get; set; }

        public string? LastCheckInAt { get; set; }

        public int CheckIns { get; set; }
    }

    /// <summary>The answer given to one idempotency key, replayed when the same request comes again.</summary>
    public sealed class StoredAnswer
    {
        public string Key { get; set; } = string.Empty;

        public string DeviceId { get; set; } = string.Empty;

        public string RequestSha256 { get; set; } = string.Empty;

        public string Body { get; set; } = string.Empty;
    }

    /// <summary>One report a device posted: an edition notice, telemetry events or an analytics batch.</summary>
    public sealed class StoredReport
    {
        public string DeviceId { get; set; } = string.Empty;

        public string Kind { get; set; } = string.Empty;

        public string ReceivedAt { get; set; } = string.Empty;

        public string Body { get; set; } = string.Empty;
    }
}
