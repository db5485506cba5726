using TalroVia.Core.Capabilities;
using TalroVia.Application.Security;
using TalroVia.Application.Sales;
using TalroVia.Core.Editions;
using TalroVia.Core.Auditing;
using DeviceFactsProblem = TalroVia.Domain.Inventory.DeviceFactsProblem;

namespace TalroVia.Application.Inventory;

/// <summary>The per-serial register's operations, wired.</summary>
/// <remarks>
/// The one <see cref="BranchRoleSource"/> given here is what the register, readmit and device-facts
/// operations build their guard with; when it is omitted they are built without it.
/// </remarks>
[EditionFeature(Feature.Inventory)]
public sealed class SerialAdministration
{
    /// <summary>
    /// Every operation is built with the same branchUid and registerUid, so all of them guard and
    /// audit for the one branch and register.
    /// </summary>
    public SerialAdministration(
        ISerialStore serials,
        ISerialSaleLookup? saleLookup,
        IStockedProductQuery products,
        IAdjustmentWriter intake,
        IIdGenerator ids,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        IDeviceUnitWriter units,
        BranchRoleSource? branchRole = null,
        // Resolver for the device's country of origin.
        Func<string>? country = null,
        // Register-time warranty context: the admin supplies the same one register uses.
        DeviceWarrantyContext? warranty = null,
        // Device price ceiling resolver per ID; operations stay off the settings directly.
        Func<Guid, DevicePriceCeiling>? priceCeilingOf = null)
    {
        // Register and Readmit take identical arguments in identical order, so a change to one
        // signature is likely to need the same change to the other.
        Register = new RegisterSerialOperation(serials, products, intake, ids, audit, branchUid, registerUid, branchRole, country, warranty, priceCeilingOf);
        Readmit = new ReadmitSerialOperation(serials, products, intake, ids, audit, branchUid, registerUid, branchRole, country, warranty, priceCeilingOf);
        // The code checks get only the store and the guard arguments; they need neither products
        // nor the branch role.
        CheckCodes = new CheckDeviceCodesOperation(serials, audit, branchUid, registerUid);
        // Same read, trade-in wording: one store, one match rule, shared.
        CheckTradeInCodes = new CheckTradeInDeviceCodesOperation(serials, audit, branchUid, registerUid);
        // The argument order differs from Register's: country comes before branchRole, and the
        // units writer replaces intake and ids.
        UpdateFacts = new UpdateDeviceFactsOperation(serials, products, units, audit, branchUid, registerUid, country, branchRole, warranty);
        // The scan feedback, the picker and the history are reads, built here like every other
        // operation of the register.
        FindForSale = new FindSerialForSaleOperation(serials, audit, branchUid, registerUid, saleLookup);
        ListForSale = new ListSerialsForSaleOperation(serials, audit, branchUid, registerUid);
        // History's constructor throws ArgumentNullException on a null lookup, so it is built on
        // first use; with a null saleLookup only that use fails, as FindForSale accepts the lookup
        // as absent.
        history = new Lazy<SerialHistoryOperation>(() => new SerialHistoryOperation(serials, saleLookup!, audit, branchUid, registerUid));
    }

    public RegisterSerialOperation Register { get; }

    public ReadmitSerialOperation Readmit { get; }

    // Read-only confirm.
    public CheckDeviceCodesOperation CheckCodes { get; }

    // The same read, in the trade-in label's own wording.
    public CheckDeviceCodesOperation CheckTradeInCodes { get; }

    public UpdateDeviceFactsOperation UpdateFacts { get; }

    // Both of these require `Sales.Create` — see FindSerialForSaleOperation's remarks, and
    // ListSerialsForSaleOperation's.
    public FindSerialForSaleOperation FindForSale { get; }

    public ListSerialsForSaleOperation ListForSale { get; }

    private readonly Lazy<SerialHistoryOperation> history;

    public SerialHistoryOperation History => history.Value;

}

/// <summary>The effective-from date of a late installation — the day the serial's
/// former owner gave it up, never the day the shop learned of it.</summary>
/// <remarks>The shell gathers it as a day; this is the whole typed mutation, one field and
/// nothing else it could touch.</remarks>
[EditionFeature(Feature.Inventory)]
public sealed record DeviceInstalledOn(Guid SerialUid, DateOnly InstalledOn);

/// <summary>The result of recording a device's installation date.</summary>
/// <remarks>
/// The problems the domain names as typed declines come back as answers.
/// </remarks>
/// <param name="Verdict">Whether the date was recorded.</param>
/// <param name="SaleDay">
/// The date of the serial's sale, when the serial has been sold and one is
/// registered — the one day earlier than which a component cannot have been in the device.
/// </param>
/// <param name="Problem">Why the date was declined.</param>
[EditionFeature(Feature.Inventory)]
public readonly record struct DeviceInstalledOnOutcome(
    DeviceInstalledOnVerdict Verdict,
    DateOnly? SaleDay = default,
    DeviceFactsProblem Problem = default);
