using System;
using System.Collections.Generic;
using TalroVia.Application.Printing;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Inventory;

namespace TalroVia.Presentation.Receipts;

/// <summary>One serialised device on offer for labels: its serial, its variant name, the
/// code the scanner will read, its other codes, its condition and its price.</summary>
[EditionFeature(Feature.BarcodeLabels)]
public sealed record LabelDeviceChoice(
    Guid SerialUid,
    string VariantName,
    string Code,
    string OtherCodes,
    DeviceCondition? Condition,
    Money? Price);

/// <summary>A named group and the serialised devices in it that labels can be printed for.</summary>
[EditionFeature(Feature.BarcodeLabels)]
public sealed record LabelDeviceChoices(
    string Name,
    IReadOnlyList<LabelDeviceChoice> Units);

/// <summary>What a finished label run reports: its verdict, how many labels it sent, the
/// target's name, where a follow-on run would start, and the file it wrote, if any.</summary>
[EditionFeature(Feature.BarcodeLabels)]
public sealed record LabelRunSent(
    LabelRunVerdict Verdict,
    int Labels,
    string TargetName,
    int? NextStartLabel,
    string FileName = "");
