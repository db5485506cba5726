using TalroVia.Core.Capabilities;
using TalroVia.Domain.Finance;
using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Finalisation;
using TalroVia.Persistence.Engine;

namespace TalroVia.Persistence.Inventory;

/// <summary>
/// The table set of a build that ships no device register, which is every build
/// until the register's own feature lands.
/// </summary>
/// <remarks>
/// Every write is refused, and every read reports that no unit is known.
/// </remarks>
public sealed class NoUnitRows : IUnitRows
{
    /// <summary>The one instance a build with no register hands to every finalisation.</summary>
    public static NoUnitRows Instance { get; } = new();

    /// <inheritdoc />
    public IReadOnlyList<FinalisationRow> InsertRows(Serial serial, long createdAtUtc) =>
        throw Refused();

    /// <inheritdoc />
    public IReadOnlyList<FinalisationRow> ReadmitRows(
        Serial returning,
        IReadOnlyList<DeviceCode> addedCodes,
        int nextPosition) =>
        throw Refused();

    /// <inheritdoc />
    public FinalisationRow StateRow(Guid serialUid, SerialState state, Guid? locationUid) =>
        throw Refused();

    /// <inheritdoc />
    public FinalisationRow LeaveRow(
        Guid serialUid,
        SerialState state,
        Guid? locationUid,
        params SerialState[] leaving) =>
        throw Refused();

    /// <inheritdoc />
    public FinalisationRow LocationRow(Guid serialUid, Guid locationUid) => throw Refused();

    /// <inheritdoc />
    public (SerialState State, Guid? LocationUid)? StateWithin(
        DatastoreConnection connection,
        Guid serialUid) => null;

    /// <inheritdoc />
    public Guid? ProductWithin(DatastoreConnection connection, Guid serialUid) => null;

    /// <inheritdoc />
    public string? UnitFactsJsonWithin(
        DatastoreConnection connection,
        Guid serialUid,
        string country) => null;

    /// <inheritdoc />
    public (DeviceCondition? Condition, DeviceFacts Facts)? WarrantyBasisWithin(
        DatastoreConnection connection,
        Guid serialUid) => null;

    /// <inheritdoc />
    public bool SoldUnderSaleWithin(
        DatastoreConnection connection,
        Guid serialUid,
        Guid saleUid) => false;

    /// <summary>
    /// A single factory, so every refused write carries the same message; callers see
    /// InvalidOperationException, not a missing-row result.
    /// </summary>
    private static InvalidOperationException Refused() =>
        new(
            "This build has no device register, so a unit cannot be written "
            + "(FEAT-CORE-012).");
}
