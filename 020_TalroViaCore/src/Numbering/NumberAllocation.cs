namespace TalroVia.Core.Numbering;

/// <summary>
/// One number, reserved and rendered: the string that goes on the document and the
/// integer beside it, together with the reset occasion that decided which counter it came from.
/// </summary>
public sealed record NumberAllocation
{
    internal NumberAllocation(
        string documentNumber,
        long number,
        NumberingOccasion occasion,
        NumberAllocationCause cause,
        NumberingCounter counter)
    {
        // Internal, so only this assembly builds an allocation; the NumberingAllocator builds one
        // only after the counter has been written.
        DocumentNumber = documentNumber;
        Number = number;
        Occasion = occasion;
        Cause = cause;
        Counter = counter;
    }

    /// <summary>The number as printed on the document, as the series renders it.</summary>
    public string DocumentNumber { get; }

    /// <summary>The same number as the value of the sequence - the integer the counter persists.</summary>
    public long Number { get; }

    /// <summary>The reset occasion the reservation resolved.</summary>
    public NumberingOccasion Occasion { get; }

    /// <summary>Why the number reads what it does, for the audit trail.</summary>
    public NumberAllocationCause Cause { get; }

    /// <summary>The counter as it now stands, already written to the store.</summary>
    public NumberingCounter Counter { get; }
}
