/*
 * Holds the resource keys the settings screens read, as static read-only fields grouped by screen:
 * the business settings table, the location register, the shop page, backup and restore,
 * shortcuts, display formats, pending work and the country pick. The field initialisers run once,
 * when the class is first used, so every screen reads the same key values and builds no strings of
 * its own. Five methods supply the keys that depend on data. Label, Explanation and Consequence
 * build a key from text held by a SettingDefinition. BusinessTypeEffect appends a suffix to a
 * business type's key. Source maps each SettingSource value onto one of the five source fields.
 * Changing any string here changes which language entry is read, so the matching entry in every
 * language file must change with it.
 */
using TalroVia.Application.Settings;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Resource keys this presentation reads for the settings screens, in one place.
/// <para>The English for each key is in the satellite's <c>en.lang</c>.</para>
/// </summary>
public static class SettingsStringKeys
{
    // Buttons, in their two positions.
    public static readonly ResourceKey Save = ResourceKey.For("settings.business.save");
    /// <summary>
    /// Reset keeps the underscored settings.business form that Save uses; the business-type keys
    /// further down use hyphens instead, and each spelling must stay exactly as written.
    /// </summary>
    public static readonly ResourceKey Reset = ResourceKey.For("settings.business.reset");
    /// <summary>
    /// Confirm shares the settings.business prefix with the other buttons and outcomes, so
    /// searching the language files for that prefix finds the whole business settings table
    /// together.
    /// </summary>
    public static readonly ResourceKey Confirm = ResourceKey.For("settings.business.confirm");

    // The five sources, named where the operator can ask where a value came from.
    public static readonly ResourceKey SourceShippedDefault = ResourceKey.For("settings.source.shipped_default");
    /// <summary>
    /// Source(SettingSource) returns the values held in these five fields rather than building new
    /// keys, so a screen gets the same key whether it reads a field or calls the method.
    /// </summary>
    public static readonly ResourceKey SourceBusiness = ResourceKey.For("settings.source.business");
    /// <summary>
    /// Branch, Register and User follow the same settings.source prefix; each needs its own entry
    /// in every language file, or the screen has nothing to show for that source.
    /// </summary>
    public static readonly ResourceKey SourceBranch = ResourceKey.For("settings.source.branch");
    public static readonly ResourceKey SourceRegister = ResourceKey.For("settings.source.register");
    /// <summary>
    /// Adding a SettingSource value needs a new field here and a new arm in Source; until both
    /// exist, Source throws ArgumentOutOfRangeException for that value.
    /// </summary>
    public static readonly ResourceKey SourceUser = ResourceKey.For("settings.source.user");

    // Outcomes, in the words the operator reads.
    public static readonly ResourceKey RestartRequired = ResourceKey.For("settings.business.restart_required");
    /// <summary>
    /// The outcome keys hold one wording each, so a screen shows one sentence per outcome; nothing
    /// in this class decides which outcome applies.
    /// </summary>
    public static readonly ResourceKey Applied = ResourceKey.For("settings.business.applied");
    public static readonly ResourceKey NoChange = ResourceKey.For("settings.business.no_change");
    public static readonly ResourceKey ResetApplied = ResourceKey.For("settings.business.reset_applied");
    /// <summary>
    /// RefusedPermission, ConfirmationRequired, BackupRequired, LockedByHistory, ValueRejected and
    /// WrongKind are kept as separate keys so a refusal can carry its own sentence instead of one
    /// shared message.
    /// </summary>
    public static readonly ResourceKey RefusedPermission = ResourceKey.For("settings.business.refused_permission");
    public static readonly ResourceKey ConfirmationRequired = ResourceKey.For("settings.business.confirmation_required");
    public static readonly ResourceKey BackupRequired = ResourceKey.For("settings.business.backup_required");
    public static readonly ResourceKey LockedByHistory = ResourceKey.For("settings.business.locked_by_history");
    public static readonly ResourceKey ValueRejected = ResourceKey.For("settings.business.value_rejected");
    public static readonly ResourceKey WrongKind = ResourceKey.For("settings.business.wrong_kind");
    /// <summary>
    /// RefusedOther ends the outcome group; a new outcome needs a field here and an entry in every
    /// language file.
    /// </summary>
    public static readonly ResourceKey RefusedOther = ResourceKey.For("settings.business.refused_other");

    // The why, in sentences the operator can read.
    public static readonly ResourceKey BusinessTypeApplied = ResourceKey.For("settings.business-type.applied");
    /// <summary>
    /// NothingToChange and LeftAlone are separate keys, so two results that change nothing can
    /// still be worded differently.
    /// </summary>
    public static readonly ResourceKey BusinessTypeNothingToChange = ResourceKey.For("settings.business-type.nothing-to-change");
    public static readonly ResourceKey BusinessTypeLeftAlone = ResourceKey.For("settings.business-type.left-alone");
    public static readonly ResourceKey BusinessTypePartlyApplied = ResourceKey.For("settings.business-type.partly-applied");
    /// <summary>
    /// The separator is read from the language files rather than written in code, so each language
    /// joins a list of items with its own punctuation.
    /// </summary>
    public static readonly ResourceKey BusinessTypeListSeparator = ResourceKey.For("settings.business-type.list-separator");

    /// <summary>
    /// The lines in the answer that tell what the business type pick added.
    /// <para>One line for the vocabulary, with a singular and a plural wording, and one
    /// for each catalogue part added.</para>
    /// </summary>
    public static readonly ResourceKey BusinessTypeVocabularyAdded
        = ResourceKey.For("settings.business-type.vocabulary-added");
    /// <summary>
    /// The plural wording of the vocabulary line; nothing in this class looks at a count, so the
    /// caller chooses between this key and BusinessTypeVocabularyAdded.
    /// </summary>
    public static readonly ResourceKey BusinessTypeVocabularyAddedMany
        = ResourceKey.For("settings.business-type.vocabulary-added-many");
    /// <summary>
    /// Catalogue, categories and brands each have their own key, so the answer can hold any mix of
    /// those lines.
    /// </summary>
    public static readonly ResourceKey BusinessTypeCatalogueAdded
        = ResourceKey.For("settings.business-type.catalogue-added");
    public static readonly ResourceKey BusinessTypeCategoriesAdded
        = ResourceKey.For("settings.business-type.categories-added");
    /// <summary>
    /// A new kind of added part needs its own field here, next to the brands key, and a matching
    /// entry in every language file.
    /// </summary>
    public static readonly ResourceKey BusinessTypeBrandsAdded
        = ResourceKey.For("settings.business-type.brands-added");

    /// <summary>The words that say what choosing a business type does.</summary>
    public static ResourceKey BusinessTypeEffect(BusinessType type)
        => ResourceKey.For(BusinessTypes.ResourceKeyOf(type) + ".effect");

    /// <summary>The setting's name as the table shows it.</summary>
    public static ResourceKey Label(SettingDefinition definition)
    {
        // A null definition throws ArgumentNullException naming the argument before LabelKey is
        // read, rather than failing later with a NullReferenceException.
        ArgumentNullException.ThrowIfNull(definition);
        // A new key is built on each call from the definition's own text and nothing is cached, so
        // the label always follows the LabelKey the definition holds.
        return ResourceKey.For(definition.LabelKey);
    }

    /// <summary>The words the table shows under the label, one line.</summary>
    public static ResourceKey Explanation(SettingDefinition definition)
    {
        // Same null check as in Label, made before ExplanationKey is read.
        ArgumentNullException.ThrowIfNull(definition);
        // Because the key text comes from the definition, each setting declares its own
        // explanation entry and this class needs no field per setting.
        return ResourceKey.For(definition.ExplanationKey);
    }

    /// <summary>
    /// The words the operator reads before changing the value — <c>null</c> where
    /// the setting has none.
    /// </summary>
    public static ResourceKey? Consequence(SettingDefinition definition)
    {
        // The check comes first, so a null definition throws instead of being taken for a setting
        // with no consequence.
        ArgumentNullException.ThrowIfNull(definition);
        // ConsequenceKey is read once into a local, so the null test and the key that is built use
        // the same value.
        var key = definition.ConsequenceKey;
        // A null ConsequenceKey returns null without calling ResourceKey.For, so callers must test
        // the result before they show a consequence line.
        return key is null ? null : ResourceKey.For(key);
    }

    /// <summary>
    /// A source's name — where a value came from.
    /// </summary>
    public static ResourceKey Source(SettingSource source) => source switch
    {
        SettingSource.ShippedDefault => SourceShippedDefault,
        SettingSource.Business => SourceBusiness,
        SettingSource.Branch => SourceBranch,
        SettingSource.Register => SourceRegister,
        SettingSource.User => SourceUser,
        _ => throw new ArgumentOutOfRangeException(nameof(source), source,
            "Not one of CFG-SET-005's five sources."),
    };

    // The location register: lists the branches' locations, adds one,
    // renames it, archives it and restores it.
    public static readonly ResourceKey LocationsTitle = ResourceKey.For("settings.locations.title");
    /// <summary>
    /// The location keys share the settings.locations prefix and use hyphens after it, unlike the
    /// underscored business keys above.
    /// </summary>
    public static readonly ResourceKey LocationsIntro = ResourceKey.For("settings.locations.intro");
    public static readonly ResourceKey LocationsSingle = ResourceKey.For("settings.locations.single");
    public static readonly ResourceKey LocationsName = ResourceKey.For("settings.locations.name");
    public static readonly ResourceKey LocationsCode = ResourceKey.For("settings.locations.code");
    public static readonly ResourceKey LocationsKind = ResourceKey.For("settings.locations.kind");
    /// <summary>
    /// Sellable has its own key, apart from the sellable badge further down, so the field label and
    /// the row badge can be worded differently.
    /// </summary>
    public static readonly ResourceKey LocationsSellable = ResourceKey.For("settings.locations.sellable");
    public static readonly ResourceKey LocationsAdd = ResourceKey.For("settings.locations.add");
    public static readonly ResourceKey LocationsArchive = ResourceKey.For("settings.locations.archive");
    public static readonly ResourceKey LocationsRestore = ResourceKey.For("settings.locations.restore");
    public static readonly ResourceKey LocationsColumnName = ResourceKey.For("settings.locations.column-name");
    public static readonly ResourceKey LocationsColumnKind = ResourceKey.For("settings.locations.column-kind");
    public static readonly ResourceKey LocationsSellableBadge = ResourceKey.For("settings.locations.sellable-badge");
    public static readonly ResourceKey LocationsArchivedBadge = ResourceKey.For("settings.locations.archived-badge");
    /// <summary>
    /// NameRequired, HoldsStock and LastSellable are separate keys, so each can carry its own
    /// sentence.
    /// </summary>
    public static readonly ResourceKey LocationsNameRequired = ResourceKey.For("settings.locations.name-required");
    public static readonly ResourceKey LocationsHoldsStock = ResourceKey.For("settings.locations.holds-stock");
    public static readonly ResourceKey LocationsLastSellable = ResourceKey.For("settings.locations.last-sellable");

    // Editing and saving a location, the list's further columns and
    // the answers a save can get.
    public static readonly ResourceKey LocationsAddress = ResourceKey.For("settings.locations.address");
    /// <summary>
    /// These keys continue the settings.locations prefix from the group above; they are split off
    /// only by the comment that heads them.
    /// </summary>
    public static readonly ResourceKey LocationsSave = ResourceKey.For("settings.locations.save");
    public static readonly ResourceKey LocationsEdit = ResourceKey.For("settings.locations.edit");
    public static readonly ResourceKey LocationsColumnCode = ResourceKey.For("settings.locations.column-code");
    public static readonly ResourceKey LocationsColumnSells = ResourceKey.For("settings.locations.column-sells");
    public static readonly ResourceKey LocationsColumnHeld = ResourceKey.For("settings.locations.column-held");
    /// <summary>
    /// The key text is one unbroken string; the declaration is split over two lines only because of
    /// its length.
    /// </summary>
    public static readonly ResourceKey LocationsKeptByTransfers =
        ResourceKey.For("settings.locations.kept-by-transfers");
    public static readonly ResourceKey LocationsEmpty = ResourceKey.For("settings.locations.empty");
    public static readonly ResourceKey LocationsProductsHeld = ResourceKey.For("settings.locations.products-held");
    public static readonly ResourceKey LocationsUnknown = ResourceKey.For("settings.locations.unknown");
    public static readonly ResourceKey LocationsInTransit = ResourceKey.For("settings.locations.in-transit");
    /// <summary>
    /// UnknownKind is kept apart from the seven kind keys below and has its own wording.
    /// </summary>
    public static readonly ResourceKey LocationsUnknownKind = ResourceKey.For("settings.locations.unknown-kind");
    public static readonly ResourceKey LocationsNoChange = ResourceKey.For("settings.locations.no-change");
    public static readonly ResourceKey LocationsNotSaved = ResourceKey.For("settings.locations.not-saved");
    /// <summary>
    /// NotSaved and NotAllowed are separate keys from NoChange, so each result of a save can be
    /// told apart on screen.
    /// </summary>
    public static readonly ResourceKey LocationsNotAllowed = ResourceKey.For("settings.locations.not-allowed");

    // The seven kinds in the operator's words.
    public static readonly ResourceKey LocationKindShopFloor = ResourceKey.For("settings.locations.kind.shop-floor");
    /// <summary>
    /// The kind keys share the settings.locations.kind prefix, and this class has no method that
    /// maps a kind value onto them, so the caller picks the field.
    /// </summary>
    public static readonly ResourceKey LocationKindStoreroom = ResourceKey.For("settings.locations.kind.storeroom");
    public static readonly ResourceKey LocationKindWarehouse = ResourceKey.For("settings.locations.kind.warehouse");
    public static readonly ResourceKey LocationKindInTransit = ResourceKey.For("settings.locations.kind.in-transit");
    public static readonly ResourceKey LocationKindDamaged = ResourceKey.For("settings.locations.kind.damaged");
    public static readonly ResourceKey LocationKindQuarantine = ResourceKey.For("settings.locations.kind.quarantine");
    /// <summary>
    /// Virtual is the seventh kind key; a new kind needs a field here and an entry in every
    /// language file.
    /// </summary>
    public static readonly ResourceKey LocationKindVirtual = ResourceKey.For("settings.locations.kind.virtual");

    // The Shop tab's shop page: receipt
    // identity, optional contact details and a logo, and the active branch's name and code.
    public static readonly ResourceKey ShopTitle = ResourceKey.For("settings.shop.title");
    /// <summary>
    /// The shop page's keys all use the settings.shop prefix, including those for the branch
    /// section further down.
    /// </summary>
    public static readonly ResourceKey ShopIntro = ResourceKey.For("settings.shop.intro");
    public static readonly ResourceKey ShopReceiptNote = ResourceKey.For("settings.shop.receipt-note");
    /// <summary>
    /// The trading name and legal name are separate entries, so each field can carry its own label.
    /// </summary>
    public static readonly ResourceKey ShopTradingName = ResourceKey.For("settings.shop.trading-name");
    public static readonly ResourceKey ShopLegalName = ResourceKey.For("settings.shop.legal-name");
    public static readonly ResourceKey ShopPhone = ResourceKey.For("settings.shop.phone");
    public static readonly ResourceKey ShopAddress = ResourceKey.For("settings.shop.address");
    public static readonly ResourceKey ShopCity = ResourceKey.For("settings.shop.city");
    public static readonly ResourceKey ShopProvince = ResourceKey.For("settings.shop.province");
    public static readonly ResourceKey ShopEmail = ResourceKey.For("settings.shop.email");
    public static readonly ResourceKey ShopWebsite = ResourceKey.For("settings.shop.website");
    public static readonly ResourceKey ShopSave = ResourceKey.For("settings.shop.save");
    public static readonly ResourceKey ShopSaved = ResourceKey.For("settings.shop.saved");
    /// <summary>
    /// The logo keys run from the heading to the size line and are kept together so all the logo
    /// wording sits in one place.
    /// </summary>
    public static readonly ResourceKey ShopLogoHeading = ResourceKey.For("settings.shop.logo-heading");
    public static readonly ResourceKey ShopLogoNote = ResourceKey.For("settings.shop.logo-note");
    public static readonly ResourceKey ShopLogoChoose = ResourceKey.For("settings.shop.logo-choose");
    public static readonly ResourceKey ShopLogoRemove = ResourceKey.For("settings.shop.logo-remove");
    public static readonly ResourceKey ShopLogoNone = ResourceKey.For("settings.shop.logo-none");
    /// <summary>
    /// Unreadable and Size are two distinct wordings for a logo that cannot be used, so each can
    /// have its own sentence.
    /// </summary>
    public static readonly ResourceKey ShopLogoUnreadable = ResourceKey.For("settings.shop.logo-unreadable");
    public static readonly ResourceKey ShopLogoSize = ResourceKey.For("settings.shop.logo-size");
    public static readonly ResourceKey ShopNameRequired = ResourceKey.For("settings.shop.name-required");
    public static readonly ResourceKey ShopFieldsWrong = ResourceKey.For("settings.shop.fields-wrong");
    public static readonly ResourceKey ShopNameFromLicence = ResourceKey.For("settings.shop.name-from-licence");
    /// <summary>
    /// The branch keys start here but still use the settings.shop prefix rather than a branch
    /// prefix of their own.
    /// </summary>
    public static readonly ResourceKey ShopBranchHeading = ResourceKey.For("settings.shop.branch-heading");
    public static readonly ResourceKey ShopBranchName = ResourceKey.For("settings.shop.branch-name");
    public static readonly ResourceKey ShopBranchCode = ResourceKey.For("settings.shop.branch-code");
    /// <summary>
    /// The code warning and the restart note are separate entries, so either can appear without the
    /// other.
    /// </summary>
    public static readonly ResourceKey ShopBranchCodeWarning = ResourceKey.For("settings.shop.branch-code-warning");
    public static readonly ResourceKey ShopRestartNote = ResourceKey.For("settings.shop.restart-note");
    public static readonly ResourceKey ShopBranchSave = ResourceKey.For("settings.shop.branch-save");
    public static readonly ResourceKey ShopBranchSaved = ResourceKey.For("settings.shop.branch-saved");
    public static readonly ResourceKey ShopBranchNameRequired = ResourceKey.For("settings.shop.branch-name-required");
    /// <summary>
    /// BranchCodeTaken is the last of the shop page's keys; its wording is separate from the branch
    /// name rule above.
    /// </summary>
    public static readonly ResourceKey ShopBranchCodeTaken = ResourceKey.For("settings.shop.branch-code-taken");

    // The Backup tab: the destination, the protection line and the
    // run-now button with its result, and the record of recent runs with its Restore
    // opening.
    public static readonly ResourceKey BackupTitle = ResourceKey.For("settings.backup.title");
    /// <summary>
    /// The backup keys use the settings.backup prefix; the restore keys below switch to
    /// settings.restore though they sit in the same group.
    /// </summary>
    public static readonly ResourceKey BackupIntro = ResourceKey.For("settings.backup.intro");
    public static readonly ResourceKey BackupNow = ResourceKey.For("settings.backup.now");
    public static readonly ResourceKey BackupFolderLabel = ResourceKey.For("settings.backup.folder");
    public static readonly ResourceKey BackupExposure = ResourceKey.For("settings.backup.exposure");
    public static readonly ResourceKey BackupExposureNone = ResourceKey.For("settings.backup.exposure-none");
    public static readonly ResourceKey BackupRunning = ResourceKey.For("settings.backup.running");
    /// <summary>
    /// Verified, Unverified and Failed are three separate wordings; the caller chooses among them,
    /// and this class only holds the keys.
    /// </summary>
    public static readonly ResourceKey BackupVerified = ResourceKey.For("settings.backup.verified");
    public static readonly ResourceKey BackupUnverified = ResourceKey.For("settings.backup.unverified");
    public static readonly ResourceKey BackupFailed = ResourceKey.For("settings.backup.failed");
    public static readonly ResourceKey BackupNotPermitted = ResourceKey.For("settings.backup.not-permitted");
    public static readonly ResourceKey BackupHistoryHeading = ResourceKey.For("settings.backup.history");
    public static readonly ResourceKey BackupHistoryEmpty = ResourceKey.For("settings.backup.history-empty");
    public static readonly ResourceKey BackupNotEncrypted = ResourceKey.For("settings.backup.not-encrypted");
    public static readonly ResourceKey BackupNoRestore = ResourceKey.For("settings.backup.no-restore");
    /// <summary>
    /// RestoreOpen begins the settings.restore keys, so their entries are found under that prefix
    /// in the language files, not under settings.backup.
    /// </summary>
    public static readonly ResourceKey RestoreOpen = ResourceKey.For("settings.restore.open");
    public static readonly ResourceKey RestoreHeading = ResourceKey.For("settings.restore.heading");
    public static readonly ResourceKey RestorePathLabel = ResourceKey.For("settings.restore.path");
    public static readonly ResourceKey RestoreConfirmLabel = ResourceKey.For("settings.restore.confirm");
    public static readonly ResourceKey RestoreApply = ResourceKey.For("settings.restore.apply");
    public static readonly ResourceKey RestoreStaged = ResourceKey.For("settings.restore.staged");
    /// <summary>
    /// Each restore refusal has its own key, from NotConfirmed through TrainingArtifact, so a
    /// screen can show the exact reason rather than one general failure.
    /// </summary>
    public static readonly ResourceKey RestoreNotConfirmed = ResourceKey.For("settings.restore.not-confirmed");
    public static readonly ResourceKey RestoreNewerVersion = ResourceKey.For("settings.restore.newer-version");
    public static readonly ResourceKey RestoreNotVerified = ResourceKey.For("settings.restore.not-verified");
    public static readonly ResourceKey RestoreNoPreBackup = ResourceKey.For("settings.restore.no-pre-backup");
    public static readonly ResourceKey RestoreFailed = ResourceKey.For("settings.restore.failed");
    public static readonly ResourceKey RestoreTrainingArtifact = ResourceKey.For("settings.restore.training-artifact");

    // The Shortcuts tab: every command with its current key, disabling,
    // restoring one command's key at a time and saving the
    // set in one step.
    public static readonly ResourceKey ShortcutsTitle = ResourceKey.For("settings.shortcuts.title");
    /// <summary>
    /// The Shortcuts keys use the settings.shortcuts prefix; some later keys for the same tab sit
    /// in the last group of the class.
    /// </summary>
    public static readonly ResourceKey ShortcutsIntro = ResourceKey.For("settings.shortcuts.intro");
    /// <summary>
    /// The column keys use a dotted column segment here, where the locations keys write column-name
    /// with a hyphen; each form must stay as written.
    /// </summary>
    public static readonly ResourceKey ShortcutsColumnCommand = ResourceKey.For("settings.shortcuts.column.command");
    public static readonly ResourceKey ShortcutsColumnKey = ResourceKey.For("settings.shortcuts.column.key");
    public static readonly ResourceKey ShortcutsDisable = ResourceKey.For("settings.shortcuts.disable");
    public static readonly ResourceKey ShortcutsRestore = ResourceKey.For("settings.shortcuts.restore");
    public static readonly ResourceKey ShortcutsSave = ResourceKey.For("settings.shortcuts.save");
    public static readonly ResourceKey ShortcutsSaved = ResourceKey.For("settings.shortcuts.saved");
    /// <summary>
    /// Conflict and NotPermitted are this group's two refusal wordings, and Saved is its single
    /// success wording.
    /// </summary>
    public static readonly ResourceKey ShortcutsConflict = ResourceKey.For("settings.shortcuts.conflict");
    public static readonly ResourceKey ShortcutsNotPermitted = ResourceKey.For("settings.shortcuts.not-permitted");
    /// <summary>
    /// Disabled is a separate key from the Disable button above, so the button and this wording can
    /// differ.
    /// </summary>
    public static readonly ResourceKey ShortcutsDisabled = ResourceKey.For("settings.shortcuts.disabled");

    // The Display & formats tab: writing system, decimals, grouping,
    // digit script, negative form, dates, clock and the week start.
    public static readonly ResourceKey FormatsTitle = ResourceKey.For("settings.formats.title");
    public static readonly ResourceKey FormatsIntro = ResourceKey.For("settings.formats.intro");
    /// <summary>
    /// One key per format choice named in the group comment, each under settings.formats.
    /// </summary>
    public static readonly ResourceKey FormatsPresentation = ResourceKey.For("settings.formats.presentation");
    public static readonly ResourceKey FormatsDecimals = ResourceKey.For("settings.formats.decimals");
    public static readonly ResourceKey FormatsGrouping = ResourceKey.For("settings.formats.grouping");
    public static readonly ResourceKey FormatsDigits = ResourceKey.For("settings.formats.digits");
    public static readonly ResourceKey FormatsNegative = ResourceKey.For("settings.formats.negative");
    public static readonly ResourceKey FormatsDate = ResourceKey.For("settings.formats.date");
    public static readonly ResourceKey FormatsClock = ResourceKey.For("settings.formats.clock");
    public static readonly ResourceKey FormatsIdentifierNote = ResourceKey.For("settings.formats.identifier-note");
    /// <summary>
    /// The keys from PresentationName to NegativeFormName keep the settings.formats prefix, though
    /// their field names drop the Formats prefix the other fields in this group carry.
    /// </summary>
    public static readonly ResourceKey PresentationName = ResourceKey.For("settings.formats.presentation-name");
    public static readonly ResourceKey GroupingName = ResourceKey.For("settings.formats.grouping-name");
    public static readonly ResourceKey DigitScriptName = ResourceKey.For("settings.formats.digit-script-name");
    public static readonly ResourceKey NegativeFormName = ResourceKey.For("settings.formats.negative-form-name");
    /// <summary>
    /// The week heading uses a dotted week.heading segment while the week start uses week-start;
    /// both spellings are kept as written.
    /// </summary>
    public static readonly ResourceKey FormatsWeekHeading = ResourceKey.For("settings.formats.week.heading");
    public static readonly ResourceKey FormatsWeekStart = ResourceKey.For("settings.formats.week-start");

    // Documents: how a shop's formal documents are written — the amount
    // in words choice and the document language.
    public static readonly ResourceKey FormatsDocumentsHeading = ResourceKey.For("settings.formats.documents.heading");
    /// <summary>
    /// The note key adds a dotted segment to amount-in-words, so the choice and its explanatory
    /// line sit side by side in the language files.
    /// </summary>
    public static readonly ResourceKey FormatsAmountInWords = ResourceKey.For("settings.formats.amount-in-words");
    public static readonly ResourceKey FormatsAmountInWordsNote = ResourceKey.For("settings.formats.amount-in-words.note");
    public static readonly ResourceKey FormatsDocumentLanguage = ResourceKey.For("settings.formats.document-language");

    // The document language's two names: one language, and the bilingual document.
    public static readonly ResourceKey FormatsDocumentLanguageOnly = ResourceKey.For("settings.formats.document-language.one");
    /// <summary>
    /// Together with FormatsDocumentLanguageOnly this gives the two document-language names; the
    /// bilingual keys after it hold the wording for a bilingual document.
    /// </summary>
    public static readonly ResourceKey FormatsDocumentLanguageBilingual = ResourceKey.For("settings.formats.document-language.bilingual");
    public static readonly ResourceKey FormatsBilingual = ResourceKey.For("settings.formats.bilingual");
    /// <summary>
    /// Stacked and EnglishPrimary hang under the bilingual key as dotted segments.
    /// </summary>
    public static readonly ResourceKey FormatsBilingualStacked = ResourceKey.For("settings.formats.bilingual.stacked");
    public static readonly ResourceKey FormatsBilingualEnglishPrimary = ResourceKey.For("settings.formats.bilingual.english-primary");

    /// <summary>
    /// The business type choice on the Settings tab; what a type does
    /// is read through <see cref="BusinessTypeEffect"/>.
    /// </summary>
    public static readonly ResourceKey BusinessTypeLabel = ResourceKey.For("settings.shop.business-type");
    /// <summary>
    /// The effect wording is built by BusinessTypeEffect, not held in a field: it appends ".effect"
    /// to the key BusinessTypes.ResourceKeyOf gives for the type. A type whose key is "a.b"
    /// therefore reads "a.b.effect", and every business type needs that entry in the language
    /// files.
    /// </summary>
    public static readonly ResourceKey BusinessTypeHint = ResourceKey.For("settings.shop.business-type-hint");

    // The pending-work list and the reasons an item is still waiting:
    // the events an unreachable peer kept.
    public static readonly ResourceKey PendingTitle = ResourceKey.For("settings.pending.title");
    public static readonly ResourceKey PendingIntro = ResourceKey.For("settings.pending.intro");
    /// <summary>
    /// None covers a list with no items, and Detail is a separate entry for an item's own line.
    /// </summary>
    public static readonly ResourceKey PendingNone = ResourceKey.For("settings.pending.none");
    public static readonly ResourceKey PendingDetail = ResourceKey.For("settings.pending.detail");
    /// <summary>
    /// The reason keys share the settings.pending.reason prefix; a new reason needs a field here
    /// and an entry in every language file.
    /// </summary>
    public static readonly ResourceKey PendingReasonWaitingPeer = ResourceKey.For("settings.pending.reason.waiting-peer");

    // An item that has not been attempted yet.
    public static readonly ResourceKey PendingReasonNotAttempted = ResourceKey.For("settings.pending.reason.not-attempted");

    // An outbox retry that is due and about to run on its own.
    public static readonly ResourceKey PendingReasonRetrying = ResourceKey.For("settings.pending.reason.retrying");

    // An item set aside by hand.
    public static readonly ResourceKey PendingReasonSetAside = ResourceKey.For("settings.pending.reason.set-aside");

    // The country pick: its formats, whether the currency changes or is
    // kept, and the answers the change can get.
    public static readonly ResourceKey CountryChange = ResourceKey.For("settings.country.change");
    public static readonly ResourceKey CountryConfirm = ResourceKey.For("settings.country.confirm");
    public static readonly ResourceKey CountryCancel = ResourceKey.For("settings.country.cancel");
    public static readonly ResourceKey CountryFormats = ResourceKey.For("settings.country.formats");
    /// <summary>
    /// CurrencyChanges and CurrencyKept are separate wordings, and the caller decides which one
    /// applies to the chosen country.
    /// </summary>
    public static readonly ResourceKey CountryCurrencyChanges = ResourceKey.For("settings.country.currency-changes");
    public static readonly ResourceKey CountryCurrencyKept = ResourceKey.For("settings.country.currency-kept");
    public static readonly ResourceKey CountryApplied = ResourceKey.For("settings.country.applied");
    /// <summary>
    /// Applied and AppliedWithCurrency are distinct, so the result line can say whether the
    /// currency changed as well.
    /// </summary>
    public static readonly ResourceKey CountryAppliedWithCurrency = ResourceKey.For("settings.country.applied-currency");
    public static readonly ResourceKey CountryNotListed = ResourceKey.For("settings.country.not-listed");
    public static readonly ResourceKey CountryPlanChanged = ResourceKey.For("settings.country.plan-changed");
    /// <summary>
    /// NotListed, PlanChanged, CannotRescale and Incomplete are separate wordings, and nothing in
    /// this class decides which of them a change gets.
    /// </summary>
    public static readonly ResourceKey CountryCannotRescale = ResourceKey.For("settings.country.cannot-rescale");
    public static readonly ResourceKey CountryIncomplete = ResourceKey.For("settings.country.incomplete");

    // Keys the screens ask for that this class had not declared.
    public static readonly ResourceKey ShortcutsCancelScanPlace = ResourceKey.For("settings.shortcuts.cancel_scan_place");
    /// <summary>
    /// These keys use underscores after settings.shortcuts, unlike the hyphenated and dotted keys
    /// in the Shortcuts group above; each must match its language entry exactly.
    /// </summary>
    public static readonly ResourceKey ShortcutsGroupLine = ResourceKey.For("settings.shortcuts.group_line");
    public static readonly ResourceKey ShortcutsGroupMove = ResourceKey.For("settings.shortcuts.group_move");
    /// <summary>
    /// Each group_ key has its own field, so a new group needs a field here and an entry in every
    /// language file.
    /// </summary>
    public static readonly ResourceKey ShortcutsGroupNumbers = ResourceKey.For("settings.shortcuts.group_numbers");
    public static readonly ResourceKey ShortcutsGroupPage = ResourceKey.For("settings.shortcuts.group_page");
    /// <summary>
    /// Tender is the last group key and the last field of the class.
    /// </summary>
    public static readonly ResourceKey ShortcutsGroupTender = ResourceKey.For("settings.shortcuts.group_tender");
}
