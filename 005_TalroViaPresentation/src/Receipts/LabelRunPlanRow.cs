using System;
using TalroVia.Application.Printing;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Receipts;

/// <summary>One unit's place in the run: its index, its number of copies, whether it fits,
/// and why it might be held back or unsuitable, with any SKU fix.</summary>
[EditionFeature(Feature.BarcodeLabels)]
public sealed record LabelRunPlanRow(
    int Index,
    int Copies,
    bool Fits,
    LabelHeldBackReason? Held,
    LabelUnsuitable Unsuitable,
    LabelSkuFix SkuFix);

/// <summary>One way to lay labels on the page, presented to the operator as a choice.</summary>
[EditionFeature(Feature.BarcodeLabels)]
public sealed record LabelPlainOption(
    LabelPageOrientation Orientation,
    int PerPage,
    int Columns,
    int Rows,
    bool IsBest);
