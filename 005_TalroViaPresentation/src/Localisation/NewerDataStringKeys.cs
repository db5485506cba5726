namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The keys of the screen that stops this release before it touches data a newer
/// release wrote.
///
/// <para>
/// This screen is seen precisely when every other route to its own words is closed,
/// so its text sits in the bundled baseline, which ships with the installed release
/// - a language-pack key missing here would leave the whole screen
/// blank.
/// </para>
/// </summary>
public static class NewerDataStringKeys
{
    // --- The explanation ---
    public static readonly ResourceKey Title = ResourceKey.For("launch.newer.title");
    /// <summary>
    /// Both body and help have with-note forms, and help also has a without-note form, so the
    /// screen words itself by whether a note is present.
    /// </summary>
    public static readonly ResourceKey BodyWithNote = ResourceKey.For("launch.newer.body-with-note");
    public static readonly ResourceKey Safe = ResourceKey.For("launch.newer.safe");
    public static readonly ResourceKey Ways = ResourceKey.For("launch.newer.ways");

    // --- Installing again ---
    public static readonly ResourceKey InstallAgainTitle = ResourceKey.For("launch.newer.install.again-title");
    /// <summary>
    /// The Again and Newer pairs each have a title and a detail, for the two ways of installing
    /// that the screen offers.
    /// </summary>
    public static readonly ResourceKey InstallAgainDetail = ResourceKey.For("launch.newer.install.again-detail");
    public static readonly ResourceKey InstallNewerTitle = ResourceKey.For("launch.newer.install.newer-title");
    public static readonly ResourceKey InstallNewerDetail = ResourceKey.For("launch.newer.install.newer-detail");
    public static readonly ResourceKey InstallButton = ResourceKey.For("launch.newer.install.button");
    public static readonly ResourceKey InstallFailed = ResourceKey.For("launch.newer.install.failed");

    // --- Restoring ---
    public static readonly ResourceKey RestoreUpdateTitle = ResourceKey.For("launch.newer.restore.update-title");
    public static readonly ResourceKey RestoreUpdateDetail = ResourceKey.For("launch.newer.restore.update-detail");
    public static readonly ResourceKey RestoreBackupTitle = ResourceKey.For("launch.newer.restore.backup-title");
    public static readonly ResourceKey RestoreBackupDetail = ResourceKey.For("launch.newer.restore.backup-detail");

    // --- What makes restoring this exact file appropriate ---
    public static readonly ResourceKey BackupHeading = ResourceKey.For("launch.newer.backup.heading");
    public static readonly ResourceKey BackupDetail = ResourceKey.For("launch.newer.backup.detail");
    /// <summary>
    /// RestoreThis, RestoreAnother and RestoreChoose let the user restore the file shown, pick
    /// another, or open the chooser.
    /// </summary>
    public static readonly ResourceKey RestoreThis = ResourceKey.For("launch.newer.restore.this");
    public static readonly ResourceKey RestoreAnother = ResourceKey.For("launch.newer.restore.another");
    public static readonly ResourceKey RestoreChoose = ResourceKey.For("launch.newer.restore.choose");

    // --- Help ---
    public static readonly ResourceKey HelpWithNote = ResourceKey.For("launch.newer.help-with-note");
    public static readonly ResourceKey HelpWithoutNote = ResourceKey.For("launch.newer.help-without-note");

    public static readonly ResourceKey Close = ResourceKey.For("launch.newer.close");

    // --- Proceeding without the selected repair ---
    public static readonly ResourceKey ConfirmTitle = ResourceKey.For("launch.newer.confirm.title");
    /// <summary>
    /// The confirm keys cover carrying on without the chosen repair, so that step needs its own yes
    /// and cancel.
    /// </summary>
    public static readonly ResourceKey ConfirmDetail = ResourceKey.For("launch.newer.confirm.detail");
    public static readonly ResourceKey ConfirmYes = ResourceKey.For("launch.newer.confirm.yes");
    public static readonly ResourceKey ConfirmCancel = ResourceKey.For("launch.newer.confirm.cancel");

    // --- Outcomes that are told rather than offered ---
    public static readonly ResourceKey NotChecked = ResourceKey.For("launch.newer.restore.not-checked");
    /// <summary>
    /// BackupIsNewer covers a chosen backup that is itself newer than this release, which is told
    /// to the user and not offered as a choice.
    /// </summary>
    public static readonly ResourceKey BackupIsNewer = ResourceKey.For("launch.newer.restore.backup-newer");
    public static readonly ResourceKey StagingFailed = ResourceKey.For("launch.newer.restore.staging-failed");

    // --- Fallback picker ---
    public static readonly ResourceKey PickerTitle = ResourceKey.For("launch.newer.picker.title");
    /// <summary>
    /// PickerTitle and PickerType name the fallback file picker.
    /// </summary>
    public static readonly ResourceKey PickerType = ResourceKey.For("launch.newer.picker.type");
}
