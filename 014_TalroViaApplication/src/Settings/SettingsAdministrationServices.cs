using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Settings;

/// <summary>Stores the refund policy</summary>
public interface IRefundPolicyStore
{
    /// <summary>Writes the given values and returns what it recorded</summary>
    /// <remarks>
    /// <paramref name="storeCreditMethodEnabled" /> is whether the system refund-to-store-credit method is present. <c>null</c> leaves the method untouched.
    /// </remarks>
    IReadOnlyList<StoredSetting> Save(TalroVia.Application.Sales.RefundPolicy policy, bool? storeCreditMethodEnabled);
}

/// <summary>Stores setting values</summary>
public interface ISettingStore
{
    /// <summary>Every stored value, so a store can load them before receiving any change</summary>
    IReadOnlyList<StoredSetting> ReadAll();

    /// <summary>Stores a value, replacing one already stored for the same key and scope</summary>
    void Write(StoredSetting setting);

    /// <summary>Removes a stored value, which is what restores every level below the one it was on</summary>
    void Delete(SettingKey key);

    /// <summary>
    /// Stored identifiers this build has no definition for.
    /// </summary>
    /// <remarks>
    /// A value stored by a newer build is kept rather than deleted, and this names what is there without decoding the values.
    /// </remarks>
    IReadOnlyList<string> UndeclaredDefinitionIds();
}

/// <summary>Reads effective setting values and reports changes to them</summary>
public interface ISettingsService
{
    EffectiveValue<T> Effective<T>(SettingDefinition<T> definition, in SettingScopeContext context);

    SettingsSnapshot Snapshot(in SettingScopeContext context);

    event EventHandler<SettingChangedEventArgs> SettingChanged;
}

/// <summary>Removes the sample data a new shop starts with</summary>
public interface IPristineShopCleanup
{
    /// <summary>Why the sample data cannot be removed, or <c>null</c> if it can</summary>
    Task<string> WhyNotAsync(CancellationToken cancellationToken);

    Task<SeedRemovalResult> RemoveAsync(SeedRemovalRequest request, string reason, Guid actorUid, CancellationToken cancellationToken);
}

/// <summary>What a critical action cost to put right if someone had to come back about it</summary>
public enum ConsequenceClass
{
    Trivial = 1,

    Ordinary = 2,

    Notable = 3,

    Irreversible = 4
}

/// <summary>Why a refund policy change did or did not go through</summary>
public enum RefundPolicyVerdict
{
    /// <summary>
    /// Numbered from 1, so a zero value is never read as Applied.
    /// </summary>
    Applied = 1,
    NoChange = 2,
    /// <summary>
    /// Store credit depends on the edition, so this is refused even when the values are otherwise
    /// valid.
    /// </summary>
    StoreCreditNotInEdition = 3,
    ExpiryNotADefault = 4
}

/// <summary>Why a setting change did or did not go through</summary>
public enum SettingChangeVerdict
{
    /// <summary>
    /// Numbered by hand and not in order: NotCoordinator (10) sits among 1 to 9, and
    /// LockedByHistory is 11. A new verdict takes the next unused number, 12.
    /// </summary>
    Applied = 1,
    NoChange = 2,
    UnknownSetting = 3,
    ScopeNotPermitted = 4,
    /// <summary>
    /// Declared out of numeric order. Keep the number 10 and do not reorder by value.
    /// </summary>
    NotCoordinator = 10,
    WrongKind = 5,
    ConfirmationRequired = 6,
    BackupRequired = 7,
    NotGovernedHere = 8,
    /// <summary>
    /// The value itself was refused, as opposed to WrongKind, where the kind did not match the
    /// setting.
    /// </summary>
    ValueRejected = 9,
    LockedByHistory = 11
}

/// <summary>The group a setting is shown under</summary>
public enum SettingGroup
{
    Shop = 1,
    Formats = 2,
    Selling = 3,
    Money = 4,
    Till = 5,
    Policies = 6,
    Scanning = 7,
    Receipts = 8,
    Tax = 9,
    Returns = 10,
    StaffPay = 11
}

/// <summary>The level a setting value is stored at</summary>
public enum SettingScope
{
    /// <summary>
    /// Ordered from widest to narrowest. A value at a narrower scope is stored beneath the wider
    /// ones.
    /// </summary>
    Business = 1,
    Branch = 2,
    Register = 3,
    User = 4
}

/// <summary>Where an effective setting value came from</summary>
public enum SettingSource
{
    /// <summary>
    /// One more than the matching SettingScope number, because ShippedDefault takes 1. Do not
    /// convert between the two enums by casting.
    /// </summary>
    ShippedDefault = 1,
    Business = 2,
    Branch = 3,
    Register = 4,
    User = 5
}

/// <summary>How prominently a setting is offered</summary>
public enum SettingTier
{
    /// <summary>
    /// Preset and Onboarding settings are grouped by where they are set, not by how often they are
    /// used.
    /// </summary>
    Everyday = 1,
    Advanced = 2,
    Preset = 3,
    Onboarding = 4
}
