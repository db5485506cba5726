namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The keys behind the Backup page's "start over" surface: what is deleted, what is kept, the
/// live counts, the refusals that stop a reset, the confirmation step and the restart step.
/// </summary>
public static class SetupStartOverStringKeys
{
    //  ── HOW IT WORKS ─────────────────────────────────────────

    /// <summary>The expander's identity, not its trigger glyph.</summary>
    public static readonly ResourceKey Tab = ResourceKey.For("setup.backup.start_over.tab");

    /// <summary>"What goes" — the left column.</summary>
    public static readonly ResourceKey GoesTitle = ResourceKey.For("setup.backup.start_over.goes_title");

    /// <summary>The badge beside the "What goes" heading.</summary>
    public static readonly ResourceKey GoesBadge = ResourceKey.For("setup.backup.start_over.goes_badge");

    /// <summary>The shop's records.</summary>
    public static readonly ResourceKey GoesRecords = ResourceKey.For("setup.backup.start_over.goes_records");

    /// <summary>The catalogue.</summary>
    public static readonly ResourceKey GoesCatalogue = ResourceKey.For("setup.backup.start_over.goes_catalogue");

    /// <summary>Staff accounts.</summary>
    public static readonly ResourceKey GoesStaff = ResourceKey.For("setup.backup.start_over.goes_staff");

    /// <summary>Settings.</summary>
    public static readonly ResourceKey GoesSettings = ResourceKey.For("setup.backup.start_over.goes_settings");

    /// <summary>Stored files.</summary>
    public static readonly ResourceKey GoesFiles = ResourceKey.For("setup.backup.start_over.goes_files");

    /// <summary>"What stays" — the right column.</summary>
    public static readonly ResourceKey StaysTitle = ResourceKey.For("setup.backup.start_over.stays_title");

    /// <summary>"Your licence and trial".</summary>
    public static readonly ResourceKey StaysLicence = ResourceKey.For("setup.backup.start_over.stays_licence");

    /// <summary>Why the licence and trial are kept.</summary>
    public static readonly ResourceKey StaysLicenceText = ResourceKey.For("setup.backup.start_over.stays_licence_text");

    /// <summary>"How this install identifies itself".</summary>
    public static readonly ResourceKey StaysIdentity = ResourceKey.For("setup.backup.start_over.stays_identity");

    /// <summary>Why this install's identity is kept.</summary>
    public static readonly ResourceKey StaysIdentityText = ResourceKey.For("setup.backup.start_over.stays_identity_text");

    /// <summary>The files row of the right column.</summary>
    public static readonly ResourceKey StaysFiles = ResourceKey.For("setup.backup.start_over.stays_files");

    /// <summary>"Backups are kept (default)".</summary>
    public static readonly ResourceKey StaysBackupsKept = ResourceKey.For("setup.backup.start_over.stays_backups_kept");

    /// <summary>Explains that backups are kept.</summary>
    public static readonly ResourceKey StaysBackupsKeptText = ResourceKey.For("setup.backup.start_over.stays_backups_kept_text");

    /// <summary>"…and deleted, when you say so".</summary>
    public static readonly ResourceKey StaysBackupsGone = ResourceKey.For("setup.backup.start_over.stays_backups_gone");

    /// <summary>Explains what deleting the backups covers.</summary>
    public static readonly ResourceKey StaysBackupsGoneText = ResourceKey.For("setup.backup.start_over.stays_backups_gone_text");

    /// <summary>The caution shown before starting over.</summary>
    public static readonly ResourceKey Caution = ResourceKey.For("setup.backup.start_over.caution");

    //  ── READY (step 1, live counts) ──────────────────────────

    /// <summary>The shop panel's heading.</summary>
    public static readonly ResourceKey ShopTitle = ResourceKey.For("setup.backup.start_over.shop_title");

    /// <summary>"THE SHOP" — the panel's badge.</summary>
    public static readonly ResourceKey ShopBadge = ResourceKey.For("setup.backup.start_over.shop_badge");

    /// <summary>Fact: sales recorded.</summary>
    public static readonly ResourceKey FactSales = ResourceKey.For("setup.backup.start_over.fact_sales");

    /// <summary>Fact: products in the catalogue.</summary>
    public static readonly ResourceKey FactProducts = ResourceKey.For("setup.backup.start_over.fact_products");

    /// <summary>Fact: retained customer records.</summary>
    public static readonly ResourceKey FactCustomers = ResourceKey.For("setup.backup.start_over.fact_customers");

    /// <summary>Fact: user accounts.</summary>
    public static readonly ResourceKey FactStaff = ResourceKey.For("setup.backup.start_over.fact_staff");

    /// <summary>Fact: tills.</summary>
    public static readonly ResourceKey FactTills = ResourceKey.For("setup.backup.start_over.fact_tills");

    /// <summary>Fact: sales with unsent work.</summary>
    public static readonly ResourceKey FactUnsent = ResourceKey.For("setup.backup.start_over.fact_unsent");

    /// <summary>The caption under the unsent fact.</summary>
    public static readonly ResourceKey FactUnsentCaption = ResourceKey.For("setup.backup.start_over.fact_unsent_caption");

    /// <summary>"Counting what is here…".</summary>
    public static readonly ResourceKey Loading = ResourceKey.For("setup.backup.start_over.loading");

    //  ── ACTION (step 1, Start-over columns) ──────────────────

    /// <summary>"Start over on this computer".</summary>
    public static readonly ResourceKey ActionTitle = ResourceKey.For("setup.backup.start_over.action_title");

    /// <summary>"THIS COMPUTER".</summary>
    public static readonly ResourceKey ActionBadge = ResourceKey.For("setup.backup.start_over.action_badge");

    /// <summary>Explains the start-over action.</summary>
    public static readonly ResourceKey ActionText = ResourceKey.For("setup.backup.start_over.action_text");

    /// <summary>Explains the start-over action in the lite edition.</summary>
    public static readonly ResourceKey ActionTextLite = ResourceKey.For("setup.backup.start_over.action_text_lite");

    /// <summary>Above the tick: "I understand that everything above will be deleted".</summary>
    public static readonly ResourceKey TickLabel = ResourceKey.For("setup.backup.start_over.tick_label");

    /// <summary>"Tick this box to continue."</summary>
    public static readonly ResourceKey TickHint = ResourceKey.For("setup.backup.start_over.tick_hint");

    /// <summary>The start-over button.</summary>
    public static readonly ResourceKey StartButton = ResourceKey.For("setup.backup.start_over.start_button");

    /// <summary>Idle caption.</summary>
    public static readonly ResourceKey CaptionIdle = ResourceKey.For("setup.backup.start_over.caption_idle");

    /// <summary>Refused caption.</summary>
    public static readonly ResourceKey CaptionRefused = ResourceKey.For("setup.backup.start_over.caption_refused");

    /// <summary>Runs the checks again.</summary>
    public static readonly ResourceKey CheckAgain = ResourceKey.For("setup.backup.start_over.check_again");

    /// <summary>Windows refusal lead.</summary>
    public static readonly ResourceKey WindowsLead = ResourceKey.For("setup.backup.start_over.windows_lead");

    /// <summary>Windows refusal text.</summary>
    public static readonly ResourceKey WindowsText = ResourceKey.For("setup.backup.start_over.windows_text");

    /// <summary>Offline lead.</summary>
    public static readonly ResourceKey OfflineLead = ResourceKey.For("setup.backup.start_over.offline_lead");

    /// <summary>Offline imperative.</summary>
    public static readonly ResourceKey OfflineText = ResourceKey.For("setup.backup.start_over.offline_text");

    /// <summary>Client-computer refusal lead.</summary>
    public static readonly ResourceKey ClientLead = ResourceKey.For("setup.backup.start_over.client_lead");

    /// <summary>Client-computer imperative.</summary>
    public static readonly ResourceKey ClientText = ResourceKey.For("setup.backup.start_over.client_text");

    /// <summary>Master banner's lead.</summary>
    public static readonly ResourceKey MasterLead = ResourceKey.For("setup.backup.start_over.master_lead");

    /// <summary>Master banner's text.</summary>
    public static readonly ResourceKey MasterText = ResourceKey.For("setup.backup.start_over.master_text");

    /// <summary>In-use lead.</summary>
    public static readonly ResourceKey InUseLead = ResourceKey.For("setup.backup.start_over.in_use_lead");

    /// <summary>In-use imperative.</summary>
    public static readonly ResourceKey InUseText = ResourceKey.For("setup.backup.start_over.in_use_text");

    /// <summary>Folder-refused lead.</summary>
    public static readonly ResourceKey FilesLead = ResourceKey.For("setup.backup.start_over.files_lead");

    /// <summary>Folder-refused imperative.</summary>
    public static readonly ResourceKey FilesText = ResourceKey.For("setup.backup.start_over.files_text");

    /// <summary>Not-allowed lead.</summary>
    public static readonly ResourceKey NotAllowedLead = ResourceKey.For("setup.backup.start_over.not_allowed_lead");

    /// <summary>Not-allowed imperative.</summary>
    public static readonly ResourceKey NotAllowedText = ResourceKey.For("setup.backup.start_over.not_allowed_text");

    /// <summary>Busy lead.</summary>
    public static readonly ResourceKey LockedLead = ResourceKey.For("setup.backup.start_over.locked_lead");

    /// <summary>Lead when counting what is here failed.</summary>
    public static readonly ResourceKey SurveyFailedLead = ResourceKey.For("setup.backup.start_over.survey_failed_lead");

    /// <summary>Survey failure trailer.</summary>
    public static readonly ResourceKey SurveyFailedText = ResourceKey.For("setup.backup.start_over.survey_failed_text");

    /// <summary>Lead when starting over failed.</summary>
    public static readonly ResourceKey FailedLead = ResourceKey.For("setup.backup.start_over.failed_lead");

    /// <summary>Failure trailer.</summary>
    public static readonly ResourceKey FailedText = ResourceKey.For("setup.backup.start_over.failed_text");

    //  ── CONFIRM (step 2) ─────────────────────────────────────

    /// <summary>"Start over — are you sure?"</summary>
    public static readonly ResourceKey ConfirmTitle = ResourceKey.For("setup.backup.start_over.confirm_title");

    /// <summary>The confirmation note.</summary>
    public static readonly ResourceKey ConfirmNote = ResourceKey.For("setup.backup.start_over.confirm_note");

    /// <summary>The confirmation note when backups are kept.</summary>
    public static readonly ResourceKey ConfirmNoteKept = ResourceKey.For("setup.backup.start_over.confirm_note_kept");

    /// <summary>"{0} sale".</summary>
    public static readonly ResourceKey CountSales = ResourceKey.For("setup.backup.start_over.count_sales");

    /// <summary>"{0} product".</summary>
    public static readonly ResourceKey CountProducts = ResourceKey.For("setup.backup.start_over.count_products");

    /// <summary>"{0} customer".</summary>
    public static readonly ResourceKey CountCustomers = ResourceKey.For("setup.backup.start_over.count_customers");

    //  ── LICENCE AND TRIAL ────────────────────────────────────

    /// <summary>Licence trailer.</summary>
    public static readonly ResourceKey LicenceText = ResourceKey.For("setup.backup.start_over.licence_text");

    /// <summary>Trial lead.</summary>
    public static readonly ResourceKey TrialLead = ResourceKey.For("setup.backup.start_over.trial_lead");

    /// <summary>Trial trailer.</summary>
    public static readonly ResourceKey TrialText = ResourceKey.For("setup.backup.start_over.trial_text");

    /// <summary>"The trial has ended".</summary>
    public static readonly ResourceKey TrialEndedLead = ResourceKey.For("setup.backup.start_over.trial_ended_lead");

    /// <summary>Trial-ended trailer.</summary>
    public static readonly ResourceKey TrialEndedText = ResourceKey.For("setup.backup.start_over.trial_ended_text");

    /// <summary>Closes lead.</summary>
    public static readonly ResourceKey ClosesLead = ResourceKey.For("setup.backup.start_over.closes_lead");

    /// <summary>Closes trailer.</summary>
    public static readonly ResourceKey ClosesText = ResourceKey.For("setup.backup.start_over.closes_text");

    //  ── PASSWORD ─────────────────────────────────────────────

    /// <summary>"Type your licence password to start over."</summary>
    public static readonly ResourceKey LicenceLead = ResourceKey.For("setup.backup.start_over.licence_lead");

    /// <summary>The password input's label.</summary>
    public static readonly ResourceKey PasswordLabel = ResourceKey.For("setup.backup.start_over.password_label");

    /// <summary>The password input's hint.</summary>
    public static readonly ResourceKey PasswordHint = ResourceKey.For("setup.backup.start_over.password_hint");

    /// <summary>"(required)".</summary>
    public static readonly ResourceKey Required = ResourceKey.For("setup.backup.start_over.required");

    /// <summary>Shown when the password field is empty.</summary>
    public static readonly ResourceKey NeedsPassword = ResourceKey.For("setup.backup.start_over.needs_password");

    /// <summary>"OK".</summary>
    public static readonly ResourceKey ConfirmButton = ResourceKey.For("setup.backup.start_over.confirm_button");

    /// <summary>The confirm step's footer.</summary>
    public static readonly ResourceKey ConfirmFooter = ResourceKey.For("setup.backup.start_over.confirm_footer");

    /// <summary>Key glyph.</summary>
    public static readonly ResourceKey KeyEscape = ResourceKey.For("setup.backup.start_over.key_escape");

    /// <summary>Key glyph.</summary>
    public static readonly ResourceKey KeyEnter = ResourceKey.For("setup.backup.start_over.key_enter");

    //  ── REFUSALS ─────────────────────────────────────────────

    /// <summary>Wrong password.</summary>
    public static readonly ResourceKey RefusedPassword = ResourceKey.For("setup.backup.start_over.refused_password");

    /// <summary>Wrong confirmation word.</summary>
    public static readonly ResourceKey RefusedWord = ResourceKey.For("setup.backup.start_over.refused_word");

    //  ── RestartRequired ──────────────────────────────────────

    /// <summary>The restart step's heading.</summary>
    public static readonly ResourceKey RestartTitle = ResourceKey.For("setup.backup.start_over.restart_title");

    /// <summary>"a password will need to be set up".</summary>
    public static readonly ResourceKey StepPassword = ResourceKey.For("setup.backup.start_over.step_password");

    /// <summary>Server step lead.</summary>
    public static readonly ResourceKey StepServer = ResourceKey.For("setup.backup.start_over.step_server");

    /// <summary>Server step trailer.</summary>
    public static readonly ResourceKey StepServerText = ResourceKey.For("setup.backup.start_over.step_server_text");

    /// <summary>Saved step lead.</summary>
    public static readonly ResourceKey StepSaved = ResourceKey.For("setup.backup.start_over.step_saved");

    /// <summary>Saved step trailer.</summary>
    public static readonly ResourceKey StepSavedText = ResourceKey.For("setup.backup.start_over.step_saved_text");

    /// <summary>Clears step lead.</summary>
    public static readonly ResourceKey StepClears = ResourceKey.For("setup.backup.start_over.step_clears");

    /// <summary>Clears step trailer.</summary>
    public static readonly ResourceKey StepClearsText = ResourceKey.For("setup.backup.start_over.step_clears_text");

    /// <summary>Power lead.</summary>
    public static readonly ResourceKey PowerLead = ResourceKey.For("setup.backup.start_over.power_lead");

    /// <summary>Power trailer.</summary>
    public static readonly ResourceKey PowerText = ResourceKey.For("setup.backup.start_over.power_text");

    /// <summary>The restart step's footer.</summary>
    public static readonly ResourceKey RestartFooter = ResourceKey.For("setup.backup.start_over.restart_footer");
}
