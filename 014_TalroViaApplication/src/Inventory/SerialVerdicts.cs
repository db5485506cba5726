using System;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Inventory
{
    /// <summary>Writes one audit entry for a change to a serial.</summary>
    [EditionFeature(Feature.Customers)]
    internal delegate Task SerialAuditWriter(AuditAction action, Guid serialUid,
        AuditValue before, AuditValue after, string reason, CancellationToken cancellationToken);

    /// <summary>How registering a batch of serials went.</summary>
    [EditionFeature(Feature.Customers)]
    public enum SerialIntakeVerdict
    {
        /// <summary>
        /// Only Registered writes the batch; LinesRefused means per-line verdicts explain the
        /// refusal.
        /// </summary>
        Registered = 1,
        UnknownProduct = 2,
        NotSerialTracked = 3,
        NoLines = 4,
        LinesRefused = 5,
        ReasonNotAllowed = 6,
        NoNumberingSeries = 7,
        ClientKeyRequired = 8,
        UnrelatedProducts = 9,

        /// <summary>The units could not be put away: a document still holds them.</summary>
        UnitReserved = 10,

        /// <summary>The stock write refused the intake for another reason.</summary>
        MutationRefused = 11,
    }

    /// <summary>Why one serial line was accepted or refused.</summary>
    [EditionFeature(Feature.Customers)]
    public enum SerialLineVerdict
    {
        /// <summary>
        /// Every verdict other than Ok refuses that line alone.
        /// </summary>
        Ok = 1,
        NumberRequired = 2,
        NumberTaken = 3,
        CodeLeft = 4,
        /// <summary>
        /// DuplicateInList is a repeat within the batch itself, apart from a number already taken.
        /// </summary>
        DuplicateInList = 5,
        CodeIllFormed = 6,
        TooManyCodes = 7,
        ReadmitNotPossible = 8,
        ProductIsHeading = 9,
        PriceNegative = 10,
        BatteryOutOfRange = 11,
        CyclesNegative = 12,
        NoteTooLong = 13,
        MinPriceNegative = 14,
        CostNegative = 15,
        FactNotForType = 16,
        WarrantyNotUsed = 17,
        WarrantyNotANewDeviceCover = 18,
        WarrantyAlreadyEnded = 19,
        WarrantyBeyondLength = 20,
        RepeatedOnDevice = 21,
        /// <summary>
        /// The codes given on one line belong to two different devices.
        /// </summary>
        CodesOfTwoDevices = 22,
        SerialNumberRequired = 23,
        ImeiRequired = 24,
        LocksNotCleared = 25,
        MinPriceAbovePrice = 26,
        PriceAboveMrp = 27,

        /// <summary>The number is on record for a unit that has left the shop (sold or written off).</summary>
        NumberOnRecord = 28,
    }

    /// <summary>What a scanned serial resolved to.</summary>
    [EditionFeature(Feature.Customers)]
    public enum SerialScanVerdict
    {
        /// <summary>
        /// Found is the only verdict that lets the scan proceed as stock here.
        /// </summary>
        Found = 1,
        NotRegistered = 2,
        NotInStockHere = 3,
        Sold = 4,
        ToCheck = 5,
        WithSupplier = 6,
        LeftTheShop = 7,
    }
}
