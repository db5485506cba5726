using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Finalisation;

namespace TalroVia.Persistence.Inventory;

/// <summary>
/// The rows a unit's identity commits together with the receipt line that takes it in, in
/// their one posting shape. A unit is written once, with its facts whole, its identity
/// closure beside it, its first state beside that and any first location after both: a
/// reader that finds the unit finds a settled identity rather than a transient, and nothing
/// in between is ever observed.
/// </summary>
public interface IUnitRows
{
    /// <summary>
    /// Rows for one unit in the posting order the type summary fixes: facts, then identity closure,
    /// then first state, then any location.
    /// </summary>
    IReadOnlyList<FinalisationRow> InsertRows(Serial serial, long createdAtUtc);

    /// <summary>
    /// The closure for an inward's returns: the units already written under their own
    /// identifiers come home from the customer, the codes a customer reported are new and
    /// close under the same rules with the same refusals.
    /// </summary>
    IReadOnlyList<FinalisationRow> ReadmitRows(
        Serial returning,
        IReadOnlyList<DeviceCode> addedCodes,
        int nextPosition);

    /// <summary>
    /// A null location is allowed: the state row then carries no location.
    /// </summary>
    FinalisationRow StateRow(Guid serialUid, SerialState state, Guid? locationUid);

    /// <summary>
    /// The leaving list names the states the unit may be leaving; params lets it be given inline,
    /// and with none given the list is empty.
    /// </summary>
    FinalisationRow LeaveRow(
        Guid serialUid,
        SerialState state,
        Guid? locationUid,
        params SerialState[] leaving);

    /// <summary>
    /// Moves a unit to a location without changing its state.
    /// </summary>
    FinalisationRow LocationRow(Guid serialUid, Guid locationUid);

    (SerialState State, Guid? LocationUid)? StateWithin(DatastoreConnection connection, Guid serialUid);

    /// <summary>
    /// Null when the serial has no product found on this connection.
    /// </summary>
    Guid? ProductWithin(DatastoreConnection connection, Guid serialUid);

    /// <summary>
    /// The country is an input, so the same unit may give different facts JSON for different
    /// countries.
    /// </summary>
    string UnitFactsJsonWithin(DatastoreConnection connection, Guid serialUid, string country);

    /// <summary>
    /// The condition and facts a unit's warranty decides on, absent when the unit is no
    /// serial's. The facts are whatever the catalogue settings-read returned, copied out so
    /// the evaluation needs no connection of its own.
    /// </summary>
    (DeviceCondition? Condition, DeviceFacts Facts)? WarrantyBasisWithin(
        DatastoreConnection connection, Guid serialUid);

    /// <summary>
    /// True only when the unit was sold under exactly the given sale.
    /// </summary>
    bool SoldUnderSaleWithin(DatastoreConnection connection, Guid serialUid, Guid saleUid);
}
