/*
 * Turns each outcome ruling into localised refusal text through DesignsWords.Text, filling named
 * placeholders such as "name", "max" or "when". Every method rejects a null words first and then
 * switches on the ruling alone. Some arms use the caller's name, some the outcome's UpdatedAtUtc
 * passed through words.When, and some fixed limits. Any ruling without its own arm, including a
 * success value if one is passed, yields the general RefusedFailed text.
 */
using TalroVia.Application.Printing;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Features.Labels;

/// <summary>
/// Turns the ruling a design-book or stock-book mutation came back with into the text of the refusal that stopped it; any ruling not named falls back to a general failure.
/// </summary>
[EditionFeature(Feature.BarcodeLabels)]
public static class DesignsRefusals
{
    /// <summary>Says what the guard refused on its own.</summary>
    public static string Of(DesignsWords words, GuardVerdict verdict)
    {
        // Checked first because every arm, the fallback included, reads its text from words.
        ArgumentNullException.ThrowIfNull(words, nameof(words));
        // Only this method takes a bare GuardVerdict, so only it can name permission, coordinator
        // or licence refusals.
        return verdict switch
        {
            GuardVerdict.PermissionDenied => words.Text(BarcodeLabelsDesignsStringKeys.RefusedPermission),
            GuardVerdict.NotCoordinator => words.Text(BarcodeLabelsDesignsStringKeys.RefusedCoordinator),
            GuardVerdict.LicenceLocked => words.Text(BarcodeLabelsDesignsStringKeys.RefusedLicence),
            _ => words.Text(BarcodeLabelsDesignsStringKeys.RefusedFailed),
        };
    }

    /// <summary>Says what refused a stored design a write, naming the design when its name is the thing to name.</summary>
    public static string OfDesign(DesignsWords words, LabelDesignOutcome outcome, string name)
    {
        // The name parameter is used only for RefusedNameTaken; other arms ignore it, so a caller
        // can pass whatever name it holds.
        ArgumentNullException.ThrowIfNull(words, nameof(words));
        // RefusedUnknownFormat and RefusedChoiceInvalid share one invalid text. The 40 and 120
        // limits are literals here and are not read from the outcome, so the figure shown changes
        // only when these literals change.
        return outcome.Verdict switch
        {
            LabelDesignVerdict.RefusedNameMissing => words.Text(BarcodeLabelsDesignsStringKeys.RefusedNameMissing),
            LabelDesignVerdict.RefusedNameTaken => words.Text(BarcodeLabelsDesignsStringKeys.RefusedNameTaken, ("name", name)),
            LabelDesignVerdict.RefusedUnknownStock => words.Text(BarcodeLabelsDesignsStringKeys.RefusedUnknownStock),
            LabelDesignVerdict.RefusedLineTooLong => words.Text(BarcodeLabelsDesignsStringKeys.RefusedLineLong, ("max", words.Formatter.Count(40L))),
            LabelDesignVerdict.RefusedQrTextTooLong => words.Text(BarcodeLabelsDesignsStringKeys.RefusedQrLong, ("max", words.Formatter.Count(120L))),
            LabelDesignVerdict.RefusedQrTextMissing => words.Text(BarcodeLabelsDesignsStringKeys.RefusedQrMissing),
            LabelDesignVerdict.RefusedStale => words.Text(BarcodeLabelsDesignsStringKeys.RefusedStale, ("when", words.When(outcome.UpdatedAtUtc))),
            LabelDesignVerdict.RefusedUnknownDesign => words.Text(BarcodeLabelsDesignsStringKeys.RefusedUnknownDesign),
            LabelDesignVerdict.RefusedDesignArchived => words.Text(BarcodeLabelsDesignsStringKeys.RefusedArchivedDesign),
            LabelDesignVerdict.RefusedUnknownFormat or LabelDesignVerdict.RefusedChoiceInvalid => words.Text(BarcodeLabelsDesignsStringKeys.RefusedInvalid),
            _ => words.Text(BarcodeLabelsDesignsStringKeys.RefusedFailed),
        };
    }

    /// <summary>Says what refused a stored sheet a write, naming the sheet when its name is the thing to name.</summary>
    public static string OfStock(DesignsWords words, LabelStockOutcome outcome, string name)
    {
        // Same precondition as the other methods: a null words throws before any ruling is read.
        ArgumentNullException.ThrowIfNull(words, nameof(words));
        // Sheet rulings reuse design keys for stale and missing-name refusals.
        // RefusedSizeOutOfRange fills min and max from fixed values passed through words.Mm, not
        // from the outcome.
        return outcome.Verdict switch
        {
            LabelStockVerdict.RefusedNameTaken => words.Text(BarcodeLabelsDesignsStringKeys.AddNameTaken, ("name", name)),
            LabelStockVerdict.RefusedSizeOutOfRange => words.Text(BarcodeLabelsDesignsStringKeys.AddRange, ("min", words.Mm(10000)), ("max", words.Mm(500000))),
            LabelStockVerdict.RefusedShapeInvalid => words.Text(BarcodeLabelsDesignsStringKeys.AddShape),
            LabelStockVerdict.RefusedInUse => words.Text(BarcodeLabelsDesignsStringKeys.PaperInUse, ("name", name)),
            LabelStockVerdict.RefusedStale => words.Text(BarcodeLabelsDesignsStringKeys.RefusedStale, ("when", words.When(outcome.UpdatedAtUtc))),
            LabelStockVerdict.RefusedNameMissing => words.Text(BarcodeLabelsDesignsStringKeys.RefusedNameMissing),
            _ => words.Text(BarcodeLabelsDesignsStringKeys.RefusedFailed),
        };
    }

    /// <summary>Says what refused lifting a template in.</summary>
    public static string OfTemplate(DesignsWords words, LabelTemplateOutcome outcome)
    {
        // No name parameter here, so template refusals never name the template.
        ArgumentNullException.ThrowIfNull(words, nameof(words));
        // An unknown template reuses the unknown-design text, and RefusedWillNotPrint maps to the
        // RefusedOlder key.
        return outcome.Verdict switch
        {
            LabelTemplateVerdict.RefusedStale => words.Text(BarcodeLabelsDesignsStringKeys.RefusedStale, ("when", words.When(outcome.UpdatedAtUtc))),
            LabelTemplateVerdict.RefusedUnknownTemplate => words.Text(BarcodeLabelsDesignsStringKeys.RefusedUnknownDesign),
            LabelTemplateVerdict.RefusedWillNotPrint => words.Text(BarcodeLabelsDesignsStringKeys.RefusedOlder),
            _ => words.Text(BarcodeLabelsDesignsStringKeys.RefusedFailed),
        };
    }
}
