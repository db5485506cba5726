using TalroVia.Core.Editions;

namespace TalroVia.Application.Inventory;

[EditionFeature(Feature.DeviceHistory)]
public enum DeviceSupplierVerdict
{
    /// <summary>The document was saved.</summary>
    Moved = 1,

    /// <summary>
    /// No unit has that serial.
    /// </summary>
    UnknownSerial,

    /// <summary>Only a unit in stock, or already with the supplier being brought back, can be sent — see <c>DeviceSupplierActivity.SendVerdict</c>, which now owns this refusal before the document is keyed.</summary>
    NotInStateToSend,

    /// <summary>The unit is already with a supplier — adding a second destination is the next record's own question, and naming a second supplier on the same line cannot keep the first one's figures beside it.</summary>
    AlreadyWithSupplier,

    /// <summary>Nothing is with a supplier, for this device, against this supplier.</summary>
    NotWithSupplier,

    /// <summary>The unit he is returning is not in a returnable state.</summary>
    ReturnStateInvalid,

    /// <summary>No such supplier.</summary>
    UnknownSupplier,

    /// <summary>The note is too long to record.</summary>
    NoteTooLong
}
