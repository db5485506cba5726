using System;
using Avalonia.Media;
using FluentIcons.Common;
using TalroVia.Core.Input;

namespace TalroVia.Presentation.Features.Labels;

public sealed partial class BarcodeLabelsPrintTabViewModel : ObservableObject, IDisposable
{
    public bool IsRoll => _template is PrintTemplate.Roll;

    /// <summary>
    /// A test print needs page stock whose seal has a positive width and height.
    /// </summary>
    public bool CanTest => _template is PrintTemplate.Page
        && _page is { Seal.WidthMm: > 0, Seal.HeightMm: > 0 };

    public string TestOneLabel => GetTestKey() switch
    {
        "nextLabelConstructor" => "BarcodeLabelsTestOneLabelConstructor".Localize(),
        "nextLabelProbe" => "BarcodeLabelsTestOneLabelProbe".Localize(),
        _ => "BarcodeLabelsTestOneLabel".Localize(),
    };

    public string TestKey => GetTestKey();

    public string FootProducts
    {
        get => _footProducts;
        private set => SetProperty(ref _footProducts, value);
    }

    public string FootLabels
    {
        get => _footLabels;
        private set => SetProperty(ref _footLabels, value);
    }

    public string FootHeld
    {
        get => _footHeld;
        private set { if (SetProperty(ref _footHeld, value)) OnPropertyChanged(nameof(HasFootHeld)); }
    }

    public bool HasFootHeld => _footHeld.Length != 0;

    public string FootHint
    {
        get => _footHint;
        private set
        {
            if (SetProperty(ref _footHint, value))
            {
                OnPropertyChanged(nameof(HasFooterLine));
                OnPropertyChanged(nameof(FooterLead));
                OnPropertyChanged(nameof(FooterRest));
            }
        }
    }

    public bool HasFooterLine => _footHint.Length != 0;

    /// <summary>
    /// Only the Caption, Offset and Region tones style the footer as a warning.
    /// </summary>
    public bool FooterIsWarning => _footTone is FooterTone.Caption or FooterTone.Offset or FooterTone.Region;

    /// <summary>
    /// Both parts are split from the same FootHint text, so either one changes only when the hint
    /// changes.
    /// </summary>
    public string FooterLead => LeadAndRest(FootHint).lead;

    public string FooterRest => LeadAndRest(FootHint).rest;

    /// <summary>
    /// Page stock needs only targets. Roll stock also needs a positive cut width and printer width,
    /// and any rotation except FullCut.
    /// </summary>
    public bool CanPrint => _template is PrintTemplate.Page
        ? _page is { HasTargets: true }
        : _roll is { HasTargets: true, CutWidthMm: > 0, PrinterWidthMm: > 0, Rotation: not Rotation.FullCut };

    /// <summary>
    /// When printing is possible, the label depends on CanDirect first and CanTakeOver second.
    /// Otherwise it falls back to the plain print label.
    /// </summary>
    public string PrintLabel => CanPrint ? CanDirect ? TakeoverLabel.Localize() : CanTakeOver ? "BarcodeLabelsUseHardware".Localize() : "BarcodeLabelsPrintQueued".Localize() : "BarcodeLabelsPrint".Localize();

    /// <summary>
    /// Page stock always counts as one label for the heading, while roll stock uses the copy count.
    /// A count of zero or less gets the empty-preview wording.
    /// </summary>
    public string PreviewHeading => (_template is PrintTemplate.Page ? 1 : _copies) switch
    {
        var n when n < 1 => "BarcodeLabelsPreviewZero".Localize(),
        1 => "BarcodeLabelsPreviewOne".Localize(),
        var n => string.Format("BarcodeLabelsPreview".Localize(), n),
    };

    /// <summary>Speech, not a status token — the token key is never
    /// rendered, and the result-collection fallback pattern hid exactly
    /// this with the raw key on screen.</summary>
    public static string? ResultMessage(LabelsPrintResult result) => result switch
    {
        LabelsPrintResult.NothingToPrint => null,
        LabelsPrintResult.Printed p => p.Quantity is 1
            ? "BarcodeLabelsPrintedSingular".Localize()
            : p.Quantity is > 1
                ? string.Format("BarcodeLabelsPrintedPlural".Localize(), p.Quantity)
                : p.BeyondCapacity.Label().Localize(),
        LabelsPrintResult.Failed f => f.Message,
        _ => result.GetType().Name,
    };

    /// <summary>Direct-render emits one uninterrupted stream ending in the
    /// hardware's FormFeedAction, so there is nothing after EndDocument
    /// for the driver to do; replaying that stream a second time through
    /// printer settings prints the same labels twice. Snapshot strategies
    /// keep the replay path they were verified on.</summary>
    public bool PrintDialogPrintsPage
        => Services.StrategyId is not TalroVia.Core.Printing.BarcodeLabelStrategyIds.Direct;


    /// <summary>
    /// This is true only for page stock with a page but no targets. With no page at all it is
    /// false.
    /// </summary>
    public bool ShowsEmptyPreview => _template is PrintTemplate.Page && _page is { HasTargets: false };

    /// <summary>True only while a roll run wants several rolls. Decides
    /// whether the between-roll buttons render — and nothing else: the
    /// note that comes back after each cut is a reason not to grow, not a
    /// command, so it is offered on every roll permanently.</summary>
    public bool IsRollContinue
    {
        get => _isRollContinue;
        private set { if (SetProperty(ref _isRollContinue, value)) OnPropertyChanged(nameof(StopButtonName)); }
    }

    /// <summary>Standing between rolls it should read as a quiet way out,
    /// not the next action — and it may appear before a roll has ever run.</summary>
    public string StopButtonName => _lastWasRoll is true ? "BarcodeLabelsRollDone".Localize() : "BarcodeLabelsRollStop".Localize();

    /// <summary>See <see cref="IsRollContinue"/>: data, not mode — reset
    /// and a product with more rows flip this off, and a roll still cuts
    /// afterwards.</summary>
    public bool LastPrintWasContinued
    {
        get => _lastPrintWasContinued;
        private set => SetProperty(ref _lastPrintWasContinued, value);
    }

    /// <summary>
    /// A count of zero means no roll has been fed yet, so the text reports the start instead of a
    /// count.
    /// </summary>
    public string ProgressText => _fedTotal switch
    {
        0 => "BarcodeLabelsStartingRoll".Localize(),
        var n => string.Format("BarcodeLabelsRollsFed".Localize(), n),
    };

    /// <summary>Between means one period sits on the last cut with
    /// something after it; in the folder it gets the ✂ badge on the card.
    /// Anything in the following rolls leaves the flag (a tighter label
    /// end than next start); the topmost on a later roll means the pair
    /// is complete.</summary>
    public bool BetweenOnTop => Files.Count > 0 && Files[^1].BetweenLabels;

    /// <summary>The template's promise by name, appended last so it is the
    /// final word on the line rather than a second head to the single cut
    /// it repeats. Armed it claims the label, so the note loses its own.</summary>
    public string ProgressHold
        => Services.Hold.ContinuesAfter
        && Services.Move?.ProbeAction is { ClaimsLabelEnd: not true }
            ? string.Format("BarcodeLabelsRollHolds".Localize(), ProgressText)
            : ProgressText;

}
