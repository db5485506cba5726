/*
 * Turns serial-page outcomes into what the user reads. DeviceStripCell holds one caption-and-value
 * cell of a device strip, plus display flags derived from its fields. SerialRefusals maps guard
 * verdicts, device states, per-line verdicts and code problems to localised text or resource keys.
 * Only the guard verdict becomes a finished sentence here, through the supplied localiser; the
 * other mappings return keys for the caller to look up. Every mapping ends in a catch-all arm, so
 * a value without its own arm gets a fallback (in stock, note too long, not printable, not
 * permitted) rather than an exception.
 */
using Avalonia.Threading;
using TalroVia.Application.Security;
using TalroVia.Application.Inventory;
using TalroVia.Core;
using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// Small and Tag are read through Length, so they are expected to be non-null; an empty string is
/// how a cell shows no small text or no tag. IsFigure defaults to false.
/// </summary>
[EditionFeature(Feature.Serial)]
public sealed record DeviceStripCell(
    string Caption, string Value, bool IsMuted, string Small, string Tag,
    Avalonia.Thickness Divider, bool IsFigure = false)
{
    public bool HasSmall => Small.Length > 0;
    public bool HasTag => Tag.Length > 0;
    /// <summary>
    /// A cell counts as a word only when it is neither a figure nor muted. For example, IsFigure
    /// false with IsMuted true gives false, and both false gives true.
    /// </summary>
    public bool IsWord => !IsFigure && !IsMuted;
}

/// <summary>
/// A refused serial-page action in the words they are owed.
/// </summary>
[EditionFeature(Feature.Serial)]
internal static class SerialRefusals
{
    /// <summary>
    /// Builds the refusal sentence for a blocked action. The ownership query is optional because it
    /// is consulted only for NotCoordinator, so a caller that passes null still gets a sentence for
    /// every verdict. Any verdict other than NotCoordinator or LicenceLocked reads as not
    /// permitted.
    /// </summary>
    internal static string For(
        GuardVerdict verdict, ILocaliser localiser,
        TalroVia.Application.Network.IWriteOwnershipQuery? ownership)
    {
        // For NotCoordinator, the standing comes from the ownership query; when no query is given,
        // the coordinator sentence is built as if the standing were Solo.
        var reason = verdict switch
        {
            GuardVerdict.NotCoordinator
                => CoordinatorSentence.For(
                    ownership?.Read()
                        ?? TalroVia.Application.Network.CoordinatorStanding.Solo,
                    localiser),
            GuardVerdict.LicenceLocked
                => localiser.Text(AccessStringKeys.LockedBackOffice),
            _ => localiser.Text(SerialPageStringKeys.NotPermitted),
        };
        return reason;
    }
    /// <summary>The word a device's standing carries in the list.</summary>
    internal static ResourceKey StateKey(SerialState state)
        => state switch
        {
            SerialState.Sold => SerialPageStringKeys.StateSold,
            SerialState.ToCheck => SerialPageStringKeys.StateToCheck,
            SerialState.WrittenOff => SerialPageStringKeys.StateWrittenOff,
            _ => SerialPageStringKeys.StateInStock,
        };

    /// <summary>
    /// The sentence a refused line's verdict carries — one per verdict a
    /// manual add can come back with, so a figure the page refused names
    /// itself rather than failing quietly.
    /// </summary>
    internal static ResourceKey LineKey(SerialLineVerdict verdict)
        => verdict switch
        {
            SerialLineVerdict.Ok => SerialPageStringKeys.LineOk,
            SerialLineVerdict.NumberRequired => SerialPageStringKeys.LineNumberRequired,
            SerialLineVerdict.NumberTaken => SerialPageStringKeys.LineNumberTaken,
            SerialLineVerdict.CodeLeft => SerialPageStringKeys.LineCodeLeft,
            SerialLineVerdict.DuplicateInList => SerialPageStringKeys.LineDuplicate,
            SerialLineVerdict.CodeIllFormed => SerialPageStringKeys.LineIllFormed,
            SerialLineVerdict.TooManyCodes => SerialPageStringKeys.LineTooManyCodes,
            SerialLineVerdict.ReadmitNotPossible => SerialPageStringKeys.LineReadmitNotPossible,
            SerialLineVerdict.ProductIsHeading => SerialPageStringKeys.LineProductIsHeading,
            SerialLineVerdict.PriceNegative => SerialPageStringKeys.RefusedPriceNegative,
            SerialLineVerdict.BatteryOutOfRange => SerialPageStringKeys.RefusedBattery,
            SerialLineVerdict.CyclesNegative => SerialPageStringKeys.RefusedCycles,
            SerialLineVerdict.MinPriceNegative => SerialPageStringKeys.LineMinPriceNegative,
            SerialLineVerdict.CostNegative => SerialPageStringKeys.LineCostNegative,
            SerialLineVerdict.MinPriceAbovePrice => SerialPageStringKeys.LineMinPriceAbovePrice,
            SerialLineVerdict.PriceAboveMrp => SerialPageStringKeys.LinePriceAboveMrp,
            SerialLineVerdict.FactNotForType => SerialPageStringKeys.LineFactNotForType,
            SerialLineVerdict.WarrantyNotUsed => DeviceWarrantyStringKeys.LineNotUsed,
            SerialLineVerdict.WarrantyNotANewDeviceCover => DeviceWarrantyStringKeys.LineNotACover,
            SerialLineVerdict.WarrantyAlreadyEnded => DeviceWarrantyStringKeys.LineEnded,
            SerialLineVerdict.WarrantyBeyondLength => DeviceWarrantyStringKeys.LineTooFar,
            SerialLineVerdict.RepeatedOnDevice => DeviceFromCustomerStringKeys.LineRepeatedOnDevice,
            SerialLineVerdict.CodesOfTwoDevices => DeviceFromCustomerStringKeys.LineCodesOfTwoDevices,
            SerialLineVerdict.SerialNumberRequired => DeviceFromCustomerStringKeys.LineSerialRequired,
            SerialLineVerdict.ImeiRequired => DeviceFromCustomerStringKeys.LineImeiRequired,
            SerialLineVerdict.LocksNotCleared => DeviceFromCustomerStringKeys.LineLocksNotCleared,
            _ => SerialPageStringKeys.RefusedNoteTooLong,
        };

    /// <summary>One problem in a code, named where it stands.</summary>
    internal static ResourceKey CodeProblemKey(DeviceCodeProblemKind problem)
        => problem switch
        {
            DeviceCodeProblemKind.ImeiNotDigits => SerialPageStringKeys.LineImeiDigits,
            DeviceCodeProblemKind.ImeiWrongLength => SerialPageStringKeys.LineImeiLength,
            DeviceCodeProblemKind.MacMalformed => SerialPageStringKeys.LineMacMalformed,
            DeviceCodeProblemKind.SerialTooLong => SerialPageStringKeys.LineSerialTooLong,
            DeviceCodeProblemKind.RepeatedInList => SerialPageStringKeys.LineCodeTwice,
            _ => SerialPageStringKeys.LineSerialNotPrintable,
        };
}
