namespace TalroVia.Presentation.Localisation;

/// <summary>Localisation keys used by the trade-in flow.</summary>
public static partial class TradeInStringKeys {
    /// <summary>The provenance of a protected value.</summary>
    public const string ProvenanceLabel = "trade_in.provenance_label";

    /// <summary>A value that was copied forward from the previous unit.</summary>
    public const string ProvenanceCopied = "trade_in.provenance_copied";

    /// <summary>A value supplied by the system for us.</summary>
    public const string ProvenanceSupplied = "trade_in.provenance_supplied";

    /// <summary>A value the affected kind cannot take.</summary>
    public const string KindFrozen = "trade_in.kind_frozen";

    /// <summary>The conversion guard is on; where it stands comes next.</summary>
    public const string GuardSatisfied = "trade_in.guard_satisfied";

    /// <summary>The next sheet also makes a trade-in.</summary>
    public const string GuardFollowsTradeIn = "trade_in.guard_follows_trade_in";

    /// <summary>The next sheet contains no trade-in.</summary>
    public const string GuardFollowsNoTradeIn = "trade_in.guard_follows_no_trade_in";

    /// <summary>The matched value was <c>{value}</c>.</summary>
    public const string BridgeMatched = "trade_in.bridge_matched";

    /// <summary>Here, the title of the answers disclosure.</summary>
    public const string BridgeReveal = "trade_in.bridge_reveal";

    /// <summary>Here, the button that discloses the wizard's answers.</summary>
    public const string BridgeRevealAction = "trade_in.bridge_reveal_action";

    /// <summary>Save and trade in, the button label.</summary>
    public const string SaveAndOffer = "trade_in.save_and_offer";

    /// <summary>The condition hand template group.</summary>
    public const string HandGroup = "trade_in.hand_group";

    /// <summary>The exams hand template group.</summary>
    public const string ExamsGroup = "trade_in.exams_group";

    /// <summary>The damages hand template group.</summary>
    public const string DamagesGroup = "trade_in.damages_group";

    /// <summary>One actionable problem, for the offer's list of everything to fix.</summary>
    public const string ProblemRow = "trade_in.problem_row";

    /// <summary>No dxdiag file is chosen.</summary>
    public const string DxdiagChooseNothing = "trade_in.dxdiag_choose_nothing";

    /// <summary>A file is being scanned.</summary>
    public const string DxdiagScanning = "trade_in.dxdiag_scanning";

    /// <summary>A valid dxdiag file from the named system.</summary>
    public const string DxdiagScanned = "trade_in.dxdiag_scanned";

    /// <summary>An HTML file, not a dxdiag file.</summary>
    public const string DxdiagNotDxdiag = "trade_in.dxdiag_not_dxdiag";

    /// <summary>The file could not be read as a report at all.</summary>
    public const string DxdiagUnreadable = "trade_in.dxdiag_unreadable";

    /// <summary>The matched value came from the customer's checkout.</summary>
    public const string BridgeMatchedFromSale = "trade_in.bridge_matched_from_sale";

    /// <summary>The new-product dialog's title.</summary>
    public const string ProductDialogTitle = "trade_in.product_dialog_title";

    /// <summary>The dialog's name label.</summary>
    public const string ProductDialogName = "trade_in.product_dialog_name";

    /// <summary>The trade-in library's brand label.</summary>
    public const string ProductDialogBrand = "trade_in.product_dialog_brand";

    /// <summary>The brand field's optional note.</summary>
    public const string ProductDialogBrandOptional = "trade_in.product_dialog_brand_optional";

    /// <summary>The brand field's placeholder.</summary>
    public const string ProductDialogBrandPlaceholder = "trade_in.product_dialog_brand_placeholder";

    /// <summary>The empty brand list's text.</summary>
    public const string ProductDialogBrandNone = "trade_in.product_dialog_brand_none";

    /// <summary>The variant selector's heading.</summary>
    public const string ProductDialogOption = "trade_in.product_dialog_option";

    /// <summary>The trade-in library's note.</summary>
    public const string ProductDialogNote = "trade_in.product_dialog_note";

    /// <summary>The dialog's submit button.</summary>
    public const string ProductDialogAdd = "trade_in.product_dialog_add";

    /// <summary>The empty-name refusal.</summary>
    public const string ProductDialogNameRequired = "trade_in.product_dialog_name_required";

    /// <summary>The permission refusal.</summary>
    public const string ProductDialogDenied = "trade_in.product_dialog_denied";

    /// <summary>The generic failure message.</summary>
    public const string ProductDialogFailed = "trade_in.product_dialog_failed";

    /// <summary>The library search suggestions label, naming the typed text.</summary>
    public const string DidYouMean = "trade_in.did_you_mean";

    /// <summary>The screener's library start button label.</summary>
    public const string UseProduct = "trade_in.use_product";

    /// <summary><c>{product} · {detail}</c>, a product with its options.</summary>
    public const string VariantName = "trade_in.variant_name";

    /// <summary>The library refusal: <c>{name}</c> is not a device.</summary>
    public const string ProductDialogLibraryNotDevice = "trade_in.product_dialog_library_not_device";

    /// <summary>When the hand entry is ignored, the way back.</summary>
    public const string ProductDialogLibraryNote = "trade_in.product_dialog_library_note";

    /// <summary>The library entry's clear link.</summary>
    public const string ProductDialogLibraryClear = "trade_in.product_dialog_library_clear";

    private const string Prefix = "trade_in";

    /// <summary>Provenance labels keyed by wire value.</summary>
    private static readonly IReadOnlyDictionary<string, string> ProvenanceKeys = new Dictionary<string, string>(StringComparer.Ordinal) {
        ["CopiedFromPriorUnit"] = ProvenanceCopied,
        ["SystemFilled"] = ProvenanceSupplied,
    };

    /// <summary>Kind templates keyed by the kind's wire value.</summary>
    private static readonly IReadOnlyDictionary<string, string> KindKeys = new Dictionary<string, string>(StringComparer.Ordinal) {
        ["Identical"] = $"{Prefix}.kind_identical",
        ["Conflict"] = $"{Prefix}.kind_conflict",
        ["BackingConflict"] = $"{Prefix}.kind_backing_conflict",
        ["Missing"] = $"{Prefix}.kind_missing",
    };

    /// <summary>Detached-base templates keyed by <c>model</c> or <c>serial</c>.</summary>
    private static readonly IReadOnlyDictionary<string, string> BaseKeys = new Dictionary<string, string>(StringComparer.Ordinal) {
        ["model"] = $"{Prefix}.base_model",
        ["serial"] = $"{Prefix}.base_serial",
    };

    /// <summary>The localised name of a provenance, or the raw value when unknown.</summary>
    /// <param name="localiser">The localiser to resolve through; must not be null.</param>
    /// <param name="provenance">The provenance wire value; must not be null.</param>
    /// <returns>The localised name.</returns>
    public static string OfProvenance(ILocaliser localiser, string provenance) {
        // Resolves through the fixed provenance table; a wire value the table does not know is
        // returned unchanged rather than refused, so a newer value still shows as something
        // readable.
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(provenance);
        // The lookup is ordinal, so "systemfilled" in a different case is not matched and comes
        // back as the raw text.
        return ProvenanceKeys.TryGetValue(provenance, out string? key) ? localiser.Text(key) : provenance;
    }

    /// <summary>The localised reason a conflict of the named kind is frozen.</summary>
    /// <param name="localiser">The localiser to resolve through; must not be null.</param>
    /// <param name="kind">The conflict's wire kind value.</param>
    /// <returns>The localised reason.</returns>
    public static string OfKind(ILocaliser localiser, string kind) {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(kind);
        // Any kind outside the four known wire values falls back to the shared unknown-kind key
        // instead of throwing, so a new conflict kind still gets a localised line.
        string key = KindKeys.TryGetValue(kind, out string? found) ? found : $"{Prefix}.kind_unknown";
        return localiser.Text(key);
    }

    /// <summary>The localised names a kind choice includes.</summary>
    /// <param name="localiser">The localiser to resolve through; must not be null.</param>
    /// <param name="names">The local and the customer-side name the choice excludes.</param>
    /// <returns>The names.</returns>
    public static string ChoiceIncludes(ILocaliser localiser, IReadOnlyDictionary<string, string> names) {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(names);
        // The names dictionary is read by "local" and "customerSide"; a missing entry throws
        // KeyNotFoundException here. The template's own placeholder is spelt "customer_side", so
        // the two spellings must not be swapped.
        return Format(localiser, $"{Prefix}.kind_choice_includes", new Dictionary<string, string> {
            ["local"] = names["local"],
            ["customer_side"] = names["customerSide"],
        });
    }

    /// <summary>Names whether the conflict guard is satisfied.</summary>
    /// <param name="localiser">The localiser to resolve through; must not be null.</param>
    /// <param name="satisfied">Whether a kind has been chosen.</param>
    /// <returns>The line.</returns>
    public static string OfGuard(ILocaliser localiser, bool satisfied) {
        ArgumentNullException.ThrowIfNull(localiser);
        // Builds the key from the prefix, so "guard_satisfied" and "guard_unsatisfied" must both
        // exist in the string tables even though only the first has a named constant.
        return localiser.Text($"{Prefix}.{(satisfied ? "guard_satisfied" : "guard_unsatisfied")}");
    }

    /// <summary>The localised line where a conflict lives and what it names.</summary>
    /// <param name="localiser">The localiser to resolve through; must not be null.</param>
    /// <param name="where">The conflict's surface, already localised.</param>
    /// <param name="names">The local and the customer-side name the conflict carries.</param>
    /// <returns>The line.</returns>
    public static string OfConflict(ILocaliser localiser, string where, IReadOnlyDictionary<string, string> names) {
        // Here "where" is not checked for null; it is passed into the template as given, already
        // localised by the caller.
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(names);
        // Same key mapping as ChoiceIncludes: the input uses "customerSide", the template
        // placeholder is "customer_side".
        return Format(localiser, $"{Prefix}.conflict", new Dictionary<string, string> {
            ["where"] = where,
            ["local"] = names["local"],
            ["customer_side"] = names["customerSide"],
        });
    }

    /// <summary>Names which sheet the next offer reads and so which could not be satisfied.</summary>
    /// <param name="localiser">The localiser to resolve through; must not be null.</param>
    /// <param name="satisfied">Whether the next sheet also makes a trade-in.</param>
    /// <returns>The line.</returns>
    public static string OfGuardFollows(ILocaliser localiser, bool satisfied) {
        ArgumentNullException.ThrowIfNull(localiser);
        // With true this is the GuardFollowsTradeIn key and with false the GuardFollowsNoTradeIn
        // key, composed from the prefix rather than taken from the constants.
        return localiser.Text($"{Prefix}.{(satisfied ? "guard_follows_trade_in" : "guard_follows_no_trade_in")}");
    }

    /// <summary>Names what a prior unit's answer matched against.</summary>
    /// <param name="localiser">The localiser to resolve through; must not be null.</param>
    /// <param name="basis">The basis wire value: model or serial.</param>
    /// <param name="value">The value the wizard matched.</param>
    /// <returns>The line.</returns>
    public static string OfMatched(ILocaliser localiser, string basis, string value) {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(basis);
        // The indexer throws KeyNotFoundException for any basis other than exactly "model" or
        // "serial"; unlike OfProvenance and OfKind there is no fallback.
        string key = BaseKeys[basis];
        return Format(localiser, key, new Dictionary<string, string> { ["value"] = value });
    }

    /// <summary>Names whether the matched value came from the customer's checkout.</summary>
    /// <param name="localiser">The localiser to resolve through; must not be null.</param>
    /// <param name="fromSale">Whether the value is the value printed on their sale.</param>
    /// <param name="value">The value the wizard matched, named by the general matched line.</param>
    /// <returns>The line.</returns>
    public static string OfMatchedFrom(ILocaliser localiser, bool fromSale, string value) {
        // When fromSale is false this shows BridgeMatched, the general matched line, rather than a
        // separate "not from sale" line; it names the value through its placeholder.
        ArgumentNullException.ThrowIfNull(localiser);
        return fromSale
            ? localiser.Text(BridgeMatchedFromSale)
            : Format(localiser, BridgeMatched, new Dictionary<string, string> { ["value"] = value });
    }
}
