/*
 * Builds a ReceiptDesign from the effective receipt-design settings at one scope, and turns a pair
 * of designs back into the setting writes that Save needs. Read parses each stored token or line
 * list into a design value. Changes runs each design value back through the matching token or join
 * helper and compares the saved and edited results. The two directions share the private helpers,
 * so a value read and then left untouched yields the same text and produces no write. Footer lines
 * use the NoFooterLines marker, and the warranty row falls back to the IMEI switch while its own
 * setting still holds the shipped default.
 */
using TalroVia.Application.Settings;

namespace TalroVia.Application.Printing;

/// <summary>Reads the receipt design's settings into the <see cref="ReceiptDesign"/> the printer path receives, and works out which of them the
/// designer's Save writes.</summary>
public static class ReceiptDesignSettings
{
    /// <summary>The stored value of a footer deliberately left blank — a lone zero-width space (U+200B), so a blank footer is not read back as
    /// "nothing saved".</summary>
    public const string NoFooterLines = "\u200B";

    /// <summary>The separator between the lines of a stored list.</summary>
    private const char LineSeparator = '\n';

    /// <param name="businessContent">The content the stored content setting is parsed against.</param>
    public static ReceiptDesign Read(ISettingsService settings, SettingScopeContext scope, ReceiptContent businessContent)
    {
        // Only settings is checked here, and that check runs before any lookup.
        System.ArgumentNullException.ThrowIfNull(settings);
        // Each property takes the effective value at the given scope and parses it with a fallback
        // rather than failing. A logo position other than "left" reads as Centre, and an unknown
        // logo size reads as Medium. The two name texts are trimmed. FooterMessages stays null
        // when nothing is stored, so SavedFooterSizes can tell that case apart from a deliberately
        // blank footer.
        var design = new ReceiptDesign
        {
            Style = ReceiptStyles.Parse(settings.Effective(SettingsCatalog.ReceiptDesignStyle, scope).Value),
            Content = ReceiptContents.Parse(settings.Effective(SettingsCatalog.ReceiptDesignContent, scope).Value, businessContent),
            ShowLogo = settings.Effective(SettingsCatalog.ReceiptDesignLogo, scope).Value,
            LogoSize = LogoSizeOf(settings.Effective(SettingsCatalog.ReceiptDesignLogoSize, scope).Value),
            LogoAlignment = settings.Effective(SettingsCatalog.ReceiptDesignLogoPosition, scope).Value == "left" ? ReceiptAlignment.Left : ReceiptAlignment.Centre,
            ShowName = settings.Effective(SettingsCatalog.ReceiptDesignName, scope).Value,
            NameFont = ReceiptFonts.ParseName(settings.Effective(SettingsCatalog.ReceiptDesignNameFont, scope).Value),
            TextFont = ReceiptFonts.ParseText(settings.Effective(SettingsCatalog.ReceiptDesignTextFont, scope).Value),
            NameLarge = settings.Effective(SettingsCatalog.ReceiptDesignNameLarge, scope).Value,
            NameBold = settings.Effective(SettingsCatalog.ReceiptDesignNameBold, scope).Value,
            NameLine = settings.Effective(SettingsCatalog.ReceiptDesignNameLine, scope).Value.Trim(),
            NameUrduOn = settings.Effective(SettingsCatalog.ReceiptDesignNameUrduOn, scope).Value,
            NameUrdu = settings.Effective(SettingsCatalog.ReceiptDesignNameUrdu, scope).Value.Trim(),
            ShowAddress = settings.Effective(SettingsCatalog.ReceiptDesignAddress, scope).Value,
            ShowTaxNumbers = settings.Effective(SettingsCatalog.ReceiptDesignTaxNumbers, scope).Value,
            ShowDrugLicence = settings.Effective(SettingsCatalog.ReceiptDesignDrugLicence, scope).Value,
            ShowCashier = settings.Effective(SettingsCatalog.ReceiptDesignCashier, scope).Value,
            ShowCustomer = settings.Effective(SettingsCatalog.ReceiptDesignCustomer, scope).Value,
            ShowPayments = settings.Effective(SettingsCatalog.ReceiptDesignPayments, scope).Value,
            ShowTaxByRate = settings.Effective(SettingsCatalog.ReceiptDesignTaxByRate, scope).Value,
            ShowBatch = settings.Effective(SettingsCatalog.ReceiptShowsBatch, scope).Value,
            LongNames = NameModeOf(settings.Effective(SettingsCatalog.ReceiptDesignLongNames, scope).Value),
            ShowSku = settings.Effective(SettingsCatalog.ReceiptDesignSku, scope).Value,
            ShowImei = settings.Effective(SettingsCatalog.ReceiptDesignImei, scope).Value,
            ShowSerial = settings.Effective(SettingsCatalog.ReceiptDesignSerial, scope).Value,
            ShowCondition = settings.Effective(SettingsCatalog.ReceiptDesignCondition, scope).Value,
            ShowPta = settings.Effective(SettingsCatalog.ReceiptDesignPta, scope).Value,
            ShowCarrierLock = settings.Effective(SettingsCatalog.ReceiptDesignCarrier, scope).Value,
            ShowFaults = settings.Effective(SettingsCatalog.ReceiptDesignFaults, scope).Value,
            ShowWarranty = WarrantyOf(settings, scope),
            ShowBarcode = settings.Effective(SettingsCatalog.ReceiptDesignBarcode, scope).Value,
            ShowMrpSavings = settings.Effective(SettingsCatalog.ReceiptDesignMrpSavings, scope).Value,
            ShowDiscountColumn = settings.Effective(SettingsCatalog.ReceiptDesignDiscountColumn, scope).Value,
            ShowFooter = settings.Effective(SettingsCatalog.ReceiptDesignFooter, scope).Value,
            FooterMessages = OwnFooterLines(settings.Effective(SettingsCatalog.ReceiptDesignFooterLines, scope).Value),
            FooterSizes = ReceiptTextSizes.Parse(settings.Effective(SettingsCatalog.ReceiptDesignFooterSizes, scope).Value),
            FooterUrdu = Lines(settings.Effective(SettingsCatalog.ReceiptDesignFooterUrdu, scope).Value),
            FooterCentred = settings.Effective(SettingsCatalog.ReceiptDesignFooterCentred, scope).Value,
            ShowCode = settings.Effective(SettingsCatalog.ReceiptDesignCode, scope).Value,
            CodeKind = ReceiptCodes.ParseKind(settings.Effective(SettingsCatalog.ReceiptDesignCodeKind, scope).Value),
            CodePlace = ReceiptCodes.ParsePlace(settings.Effective(SettingsCatalog.ReceiptDesignCodePlace, scope).Value),
        };
        return design;
    }

    /// <summary>The values the designer's Save writes — only those that differ between the saved and the edited design, so a screen that
    /// touched nothing writes nothing.</summary>
    /// <remarks>
    /// <para>Text values are compared ordinally, so a change of case alone is saved.</para>
    /// </remarks>
    public static IReadOnlyList<(SettingDefinition Definition, SettingValue Value)> Changes(ReceiptDesign saved, ReceiptDesign edited)
    {
        // Both designs are checked before any comparison starts, so a null argument throws without
        // building a partial list.
        System.ArgumentNullException.ThrowIfNull(saved);
        System.ArgumentNullException.ThrowIfNull(edited);
        // Entries are added in the order of the calls below, and each entry carries the edited
        // value.
        var changes = new List<(SettingDefinition, SettingValue)>();

        // A flag is written only when the two values differ, so an unchanged switch adds nothing.
        void Flag(SettingDefinition<bool> definition, bool before, bool after)
        {
            if (before != after) changes.Add((definition, SettingValue.FromFlag(after)));
        }
        void Text(SettingDefinition<string> definition, string before, string after)
        {
            if (!string.Equals(before, after, StringComparison.Ordinal)) changes.Add((definition, SettingValue.FromText(after)));
        }

        // Values are compared as their stored tokens rather than as enum values. Two designs whose
        // values map to the same token write nothing: LogoSizeToken turns every size other than
        // Small and Large into "medium".
        Text(SettingsCatalog.ReceiptDesignStyle, ReceiptStyles.Token(saved.Style), ReceiptStyles.Token(edited.Style));
        Text(SettingsCatalog.ReceiptDesignContent, ReceiptContents.Token(saved.Content), ReceiptContents.Token(edited.Content));
        Flag(SettingsCatalog.ReceiptDesignLogo, saved.ShowLogo, edited.ShowLogo);
        Text(SettingsCatalog.ReceiptDesignLogoSize, LogoSizeToken(saved.LogoSize), LogoSizeToken(edited.LogoSize));
        // Left becomes "left" and every other alignment becomes "centre", which mirrors Read,
        // where anything but "left" reads as Centre.
        Text(SettingsCatalog.ReceiptDesignLogoPosition, saved.LogoAlignment == ReceiptAlignment.Left ? "left" : "centre", edited.LogoAlignment == ReceiptAlignment.Left ? "left" : "centre");
        Flag(SettingsCatalog.ReceiptDesignName, saved.ShowName, edited.ShowName);
        Text(SettingsCatalog.ReceiptDesignNameFont, ReceiptFonts.Token(saved.NameFont), ReceiptFonts.Token(edited.NameFont));
        Text(SettingsCatalog.ReceiptDesignTextFont, ReceiptFonts.Token(saved.TextFont), ReceiptFonts.Token(edited.TextFont));
        Flag(SettingsCatalog.ReceiptDesignNameLarge, saved.NameLarge, edited.NameLarge);
        Flag(SettingsCatalog.ReceiptDesignNameBold, saved.NameBold, edited.NameBold);
        Text(SettingsCatalog.ReceiptDesignNameLine, saved.NameLine, edited.NameLine);
        Flag(SettingsCatalog.ReceiptDesignNameUrduOn, saved.NameUrduOn, edited.NameUrduOn);
        Text(SettingsCatalog.ReceiptDesignNameUrdu, saved.NameUrdu, edited.NameUrdu);
        Flag(SettingsCatalog.ReceiptDesignAddress, saved.ShowAddress, edited.ShowAddress);
        Flag(SettingsCatalog.ReceiptDesignTaxNumbers, saved.ShowTaxNumbers, edited.ShowTaxNumbers);
        Flag(SettingsCatalog.ReceiptDesignDrugLicence, saved.ShowDrugLicence, edited.ShowDrugLicence);
        Flag(SettingsCatalog.ReceiptDesignCashier, saved.ShowCashier, edited.ShowCashier);
        Flag(SettingsCatalog.ReceiptDesignCustomer, saved.ShowCustomer, edited.ShowCustomer);
        Flag(SettingsCatalog.ReceiptDesignPayments, saved.ShowPayments, edited.ShowPayments);
        Flag(SettingsCatalog.ReceiptDesignTaxByRate, saved.ShowTaxByRate, edited.ShowTaxByRate);
        Flag(SettingsCatalog.ReceiptShowsBatch, saved.ShowBatch, edited.ShowBatch);
        // NameModeToken writes "wrap" for every mode other than Cut and ShortReceiptName, and Read
        // turns "wrap" back into Wrap.
        Text(SettingsCatalog.ReceiptDesignLongNames, NameModeToken(saved.LongNames), NameModeToken(edited.LongNames));
        Flag(SettingsCatalog.ReceiptDesignSku, saved.ShowSku, edited.ShowSku);
        Flag(SettingsCatalog.ReceiptDesignImei, saved.ShowImei, edited.ShowImei);
        Flag(SettingsCatalog.ReceiptDesignSerial, saved.ShowSerial, edited.ShowSerial);
        Flag(SettingsCatalog.ReceiptDesignCondition, saved.ShowCondition, edited.ShowCondition);
        Flag(SettingsCatalog.ReceiptDesignPta, saved.ShowPta, edited.ShowPta);
        Flag(SettingsCatalog.ReceiptDesignCarrier, saved.ShowCarrierLock, edited.ShowCarrierLock);
        Flag(SettingsCatalog.ReceiptDesignFaults, saved.ShowFaults, edited.ShowFaults);
        // The warranty row follows the IMEI switch while it has no setting of its own, so it is written whenever either of the two changed.
        if (saved.ShowWarranty != edited.ShowWarranty || saved.ShowImei != edited.ShowImei)
            changes.Add((SettingsCatalog.ReceiptDesignWarranty, SettingValue.FromFlag(edited.ShowWarranty)));
        Flag(SettingsCatalog.ReceiptDesignBarcode, saved.ShowBarcode, edited.ShowBarcode);
        Flag(SettingsCatalog.ReceiptDesignMrpSavings, saved.ShowMrpSavings, edited.ShowMrpSavings);
        Flag(SettingsCatalog.ReceiptDesignDiscountColumn, saved.ShowDiscountColumn, edited.ShowDiscountColumn);
        Flag(SettingsCatalog.ReceiptDesignFooter, saved.ShowFooter, edited.ShowFooter);
        // FooterLinesValue keeps "no lines of its own" (null, stored as an empty string) apart
        // from "all lines blank" (stored as the marker), so that clearing the footer is still a
        // change.
        Text(SettingsCatalog.ReceiptDesignFooterLines, FooterLinesValue(saved.FooterMessages), FooterLinesValue(edited.FooterMessages));
        // Sizes are compared only for the non-blank lines, the same lines that the footer join
        // keeps, so the stored lines and the stored sizes stay the same length.
        Text(SettingsCatalog.ReceiptDesignFooterSizes, ReceiptTextSizes.Join(SavedFooterSizes(saved)), ReceiptTextSizes.Join(SavedFooterSizes(edited)));
        // Join trims each line and drops the blank ones, so adding or removing spaces or empty
        // lines alone writes nothing.
        Text(SettingsCatalog.ReceiptDesignFooterUrdu, Join(saved.FooterUrdu), Join(edited.FooterUrdu));
        Flag(SettingsCatalog.ReceiptDesignFooterCentred, saved.FooterCentred, edited.FooterCentred);
        Flag(SettingsCatalog.ReceiptDesignCode, saved.ShowCode, edited.ShowCode);
        Text(SettingsCatalog.ReceiptDesignCodeKind, ReceiptCodes.Token(saved.CodeKind), ReceiptCodes.Token(edited.CodeKind));
        Text(SettingsCatalog.ReceiptDesignCodePlace, ReceiptCodes.Token(saved.CodePlace), ReceiptCodes.Token(edited.CodePlace));
        // An empty list means the two designs store identically.
        return changes;
    }

    /// <summary>The size of each non-blank footer line of the design, or the stored sizes when the design has no footer lines of its own.</summary>
    private static IReadOnlyList<int> SavedFooterSizes(ReceiptDesign design)
    {
        // Without footer lines of its own, the design's stored sizes pass through unchanged, and
        // both sides of the comparison then use their stored sizes.
        if (design.FooterMessages is not { } lines) return design.FooterSizes;
        // The index is counted before blank lines are dropped, so FooterSizeAt is asked for the
        // line's position in the full list. For example, ["Thanks", " ", "Visit"] asks for sizes 0
        // and 2 and returns two sizes, one for each joined line.
        return [.. lines.Select((line, index) => (line, index)).Where(entry => entry.line.Trim().Length > 0).Select(entry => design.FooterSizeAt(entry.index))];
    }

    /// <summary>The warranty row's own setting when one is stored, otherwise the IMEI switch (see <see cref="ReceiptDesign.ShowWarranty"/>).</summary>
    private static bool WarrantyOf(ISettingsService settings, SettingScopeContext scope)
    {
        // The warranty setting is read first, to see whether it still holds its shipped default.
        var own = settings.Effective(SettingsCatalog.ReceiptDesignWarranty, scope);
        // While the shipped default is in place, the warranty row takes the IMEI switch's
        // effective value. That is why Changes also writes the warranty when only the IMEI switch
        // changed: the write keeps the row at its current value once the two stop being linked.
        return own.IsShippedDefault ? settings.Effective(SettingsCatalog.ReceiptDesignImei, scope).Value : own.Value;
    }

    /// <summary>The stored footer lines without the blank-footer marker — <c>null</c> when nothing is stored.</summary>
    private static List<string>? OwnFooterLines(string stored)
        => string.IsNullOrWhiteSpace(stored) ? null : Lines(stored).Where(line => !string.Equals(line, NoFooterLines, StringComparison.Ordinal)).ToList();

    /// <summary>
    /// For example, null gives an empty string, ["a", "b"] gives "a\nb", and [" ", ""] joins to
    /// nothing and so stores the marker. When the marker is read back, OwnFooterLines filters it
    /// out and returns an empty list instead of null.
    /// </summary>
    private static string FooterLinesValue(IReadOnlyList<string>? lines)
        => lines is null ? string.Empty : Join(lines) is { Length: > 0 } joined ? joined : NoFooterLines;

    /// <summary>
    /// For example, ["  a ", " ", "b"] gives "a\nb". A null list gives an empty string, the same as
    /// a list whose lines are all blank.
    /// </summary>
    private static string Join(IReadOnlyList<string>? lines)
        => lines is null ? string.Empty : string.Join(LineSeparator, lines.Where(line => line.Trim().Length > 0).Select(line => line.Trim()));

    /// <summary>
    /// Splits on the separator, trims each piece and drops the empty ones, so an empty string gives
    /// an empty list and "a\n\n b" gives ["a", "b"].
    /// </summary>
    private static List<string> Lines(string stored)
        => stored.Split(LineSeparator).Select(line => line.Trim()).Where(line => line.Length > 0).ToList();

    /// <summary>
    /// Any token other than "small" or "large", including an empty one, reads as Medium, and
    /// LogoSizeToken writes "medium" back for it.
    /// </summary>
    private static ReceiptLogoSize LogoSizeOf(string token) => token switch
    {
        "small" => ReceiptLogoSize.Small,
        "large" => ReceiptLogoSize.Large,
        _ => ReceiptLogoSize.Medium,
    };

    private static string LogoSizeToken(ReceiptLogoSize size) => size switch
    {
        ReceiptLogoSize.Small => "small",
        ReceiptLogoSize.Large => "large",
        _ => "medium",
    };

    /// <summary>
    /// Any token other than "cut" or "short" reads as Wrap. NameModeToken writes the same three
    /// tokens, so a token read here and saved unchanged compares as equal.
    /// </summary>
    private static ReceiptNameMode NameModeOf(string token) => token switch
    {
        "cut" => ReceiptNameMode.Cut,
        "short" => ReceiptNameMode.ShortReceiptName,
        _ => ReceiptNameMode.Wrap,
    };

    private static string NameModeToken(ReceiptNameMode mode) => mode switch
    {
        ReceiptNameMode.Cut => "cut",
        ReceiptNameMode.ShortReceiptName => "short",
        _ => "wrap",
    };

    /// <summary>The logo width in dots the setting names.</summary>
    public static int LogoDots(ReceiptLogoSize size) => size switch
    {
        ReceiptLogoSize.Small => 192,
        ReceiptLogoSize.Large => 384,
        _ => 288,
    };
}
