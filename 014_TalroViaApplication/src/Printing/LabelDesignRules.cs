/*
 * Validates a label design and formats it as a one-line diagnostic string. Check runs its checks
 * in a fixed order and returns the verdict of the first one that fails, or Saved. Describe does no
 * validation. It writes each field as key=value pairs joined by semicolons.
 */
using System;
using System.Linq;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

[EditionFeature(Feature.Labels)]
public sealed record LabelDesign(
    Guid Uid,
    string Name,
    LabelFormat Format,
    string StockCode,
    LabelChoices Choices,
    string PresetCode = "",
    bool IsDefault = false,
    bool IsActive = true,
    int Revision = 1,
    long UpdatedAtUtc = 0);

/// <summary>
/// Revision and UpdatedAtUtc default to zero, so an outcome built from only a verdict and a uid
/// carries no revision data.
/// </summary>
[EditionFeature(Feature.Labels)]
public readonly record struct LabelDesignOutcome(
    LabelDesignVerdict Verdict,
    Guid Uid,
    int Revision = 0,
    long UpdatedAtUtc = 0);

[EditionFeature(Feature.Labels)]
public readonly record struct LabelStockOutcome(
    LabelStockVerdict Verdict,
    Guid Uid,
    int Revision = 0,
    long UpdatedAtUtc = 0);

[EditionFeature(Feature.Labels)]
public readonly record struct LabelDesignAssignmentRequest(Guid CategoryUid, Guid DesignUid);

[EditionFeature(Feature.Labels)]
public static class LabelDesignRules
{
    /// <summary>
    /// The null guards throw before any verdict is returned. After that, order decides the result:
    /// a blank name combined with an overlong line reports RefusedNameMissing.
    /// </summary>
    public static LabelDesignVerdict Check(LabelDesign design)
    {
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(design.Choices);
        ArgumentNullException.ThrowIfNull(design.Choices.Shown);

        // Trimming makes a whitespace-only name such as "  " count as missing.
        if (design.Name.Trim().Length == 0)
        {
            return LabelDesignVerdict.RefusedNameMissing;
        }

        // Enum.IsDefined rejects integers cast to LabelFormat that match no declared member.
        if (!Enum.IsDefined(design.Format))
        {
            return LabelDesignVerdict.RefusedUnknownFormat;
        }

        LabelChoices choices = design.Choices;
        // Barcodes accept only the barcode or the SKU, never free text; shown fields must
        // be defined and each may appear only once.
        bool sound = Enum.IsDefined(choices.TextSize)
            && choices.BarcodeValue is LabelCodeValue.Barcode or LabelCodeValue.Sku
            && Enum.IsDefined(choices.QrValue)
            && choices.Shown.All(field => Enum.IsDefined(field))
            && choices.Shown.Distinct().Count() == choices.Shown.Count
            && choices.SizeAttributeUid != Guid.Empty
            && Enum.IsDefined(choices.SizeTextSize)
            && Enum.IsDefined(choices.NameMode);
        // Comparing the distinct count with the full count catches repeats: shown fields [A, A]
        // give 1 versus 2, so the design is refused.
        if (!sound)
        {
            return LabelDesignVerdict.RefusedChoiceInvalid;
        }

        // The raw length is measured without trimming, so 41 characters including spaces are
        // refused.
        if (choices.Line.Length > 40)
        {
            return LabelDesignVerdict.RefusedLineTooLong;
        }

        // QR text is length-checked even when the QR code is off or shows another value.
        if (choices.QrText.Length > 120)
        {
            return LabelDesignVerdict.RefusedQrTextTooLong;
        }

        // Only a QR code that is on and shows Text needs non-blank text; Barcode or Sku values
        // need none.
        if (choices.QrOn
            && choices.QrValue == LabelCodeValue.Text
            && choices.QrText.Trim().Length == 0)
        {
            return LabelDesignVerdict.RefusedQrTextMissing;
        }

        return LabelDesignVerdict.Saved;
    }

    // A custom stock code is a canonical lowercase D-format GUID text;
    // TryParseExact("D") also accepts uppercase, so the round trip must match exactly.
    public static bool IsCustomStockCode(string code, out Guid uid) =>
        Guid.TryParseExact(code, "D", out uid)
        && string.Equals(uid.ToString("D"), code, StringComparison.Ordinal);

    // One-line diagnostic summary of a design.
    public static string Describe(LabelDesign design)
    {
        ArgumentNullException.ThrowIfNull(design);
        LabelChoices choices = design.Choices;
        // Invariant formatting keeps the output independent of the current culture, and booleans
        // are written as 1 or 0.
        return FormattableString.Invariant($"name=\"{design.Name}\";format={LabelFormats.Code(design.Format)};stock={design.StockCode};")
            + FormattableString.Invariant($"text={choices.TextSize};barcode={choices.BarcodeValue};qr={(choices.QrOn ? 1 : 0)};")
            + FormattableString.Invariant($"qrvalue={choices.QrValue};qrtext=\"{choices.QrText}\";line=\"{choices.Line}\";")
            + FormattableString.Invariant($"shown={string.Join(',', choices.Shown.Select(LabelShownFields.Code))};preset={design.PresetCode};")
            + FormattableString.Invariant($"default={(design.IsDefault ? 1 : 0)};active={(design.IsActive ? 1 : 0)}")
            + (choices.SizeAttributeUid is { } size
                ? FormattableString.Invariant($";sizefrom={size:D}")
                : string.Empty)
            + (choices.SizeTextSize != LabelTextSize.Large
                ? FormattableString.Invariant($";sizesize={choices.SizeTextSize}")
                : string.Empty)
            + (choices.NameMode != LabelNameMode.FullName ? ";name=main" : string.Empty);
    }
}
