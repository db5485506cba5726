using Avalonia.Media;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The facts the newer-data refusal shows: what is running, what the data was last updated to, where
/// to install, and the update's own backup when exactly one exists.
/// </summary>
/// <remarks>
/// <paramref name="UpdatedToVersion" />, <paramref name="UpdatedOnUtc" />, and
/// <paramref name="UpdateBackup" /> travel together or not at all: there is a note, or there is not.
/// </remarks>
/// <param name="RunningVersion">The version that is running, as the title line words it.</param>
/// <param name="UpdatedToVersion">The version the data was last updated to, when there is a note.</param>
/// <param name="UpdatedOnUtc">When that update ran, when there is a note.</param>
/// <param name="UpdateBackup">The update's own backup, or <c>null</c> when there is no note.</param>
/// <param name="DownloadPage">Where the new build is.</param>
/// <param name="SupportNumber">
/// One telephone number, resolved once at startup. <c>null</c> when there is none.
/// </param>
public sealed record NewerDataFacts(
    string RunningVersion,
    string UpdatedToVersion,
    DateTimeOffset? UpdatedOnUtc,
    NewerDataBackup UpdateBackup,
    Uri DownloadPage,
    string SupportNumber
)
{
    /// <summary>Whether this launch knows about the update, at all.</summary>
    public bool HasNote
    {
        // The backup does not take part: a note with no backup is possible, and so is a backup
        // without a note, whatever the record's remarks say.
        get => UpdatedToVersion is not null && UpdatedOnUtc is not null;
    }
}

/// <summary>
/// The screen shown before the database is opened, and only then, when the data belongs to a version
/// <em>after</em> this one.
/// </summary>
/// <remarks>
/// <para>
/// What is already known is printed before anything is asked: the running version and, when there is
/// a note, the version the data was last updated to and the date of that update.
/// </para>
/// <para>
/// There are three things to do: install the newer build, restore the update's own backup when a
/// checked one exists, or choose another backup file. A chosen file that is not checked, or that
/// belongs to a newer version, is refused in words rather than silently.
/// </para>
/// </remarks>
public sealed class NewerDataRefusalViewModel : LocalisedViewModel
{
    private const string KilobyteSymbol = " KB";

    private const string MegabyteSymbol = " MB";

    private const long KibiByte = 1024;

    private const long MebiByte = 1048576;

    private readonly IValueFormatter formatter;
    private readonly NewerDataFacts facts;
    private readonly Func<string, NewerDataBackup> describe;
    private readonly Func<string, NewerDataRestoreOutcome> stage;
    private readonly Func<Uri, Task<bool>> openLink;
    private readonly Action restart;
    private NewerDataBackup confirming;
    private ResourceKey messageKey;
    private bool busy;

    /// <param name="localiser">Owns direction and text.</param>
    /// <param name="formatter">Dates, and the size of a backup in human units.</param>
    /// <param name="facts">What the screen is about.</param>
    /// <param name="describe">Reads one chosen file, on a background thread.</param>
    /// <param name="stage">Stages one backup, once the cashier confirms.</param>
    /// <param name="openLink">Opens one address in the browser, and says whether it would have.</param>
    /// <param name="restart">Puts the window away and relaunches, so the next launch migrates.</param>
    public NewerDataRefusalViewModel(
        ILocaliser localiser,
        IValueFormatter formatter,
        NewerDataFacts facts,
        Func<string, NewerDataBackup> describe,
        Func<string, NewerDataRestoreOutcome> stage,
        Func<Uri, Task<bool>> openLink,
        Action restart
    )
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(facts);
        ArgumentNullException.ThrowIfNull(describe);
        ArgumentNullException.ThrowIfNull(stage);
        ArgumentNullException.ThrowIfNull(openLink);
        ArgumentNullException.ThrowIfNull(restart);

        Localiser = localiser;
        this.formatter = formatter;
        this.facts = facts;
        this.describe = describe;
        this.stage = stage;
        this.openLink = openLink;
        this.restart = restart;

        // Text is resolved once here so every label is filled before the view first binds.
        Resolve();
    }

    /// <summary>Owns direction and text.</summary>
    public ILocaliser Localiser { get; }

    /// <summary>The one flow-direction source both halves of the banner share.</summary>
    public FlowDirection FlowDirection { get => Localiser.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight; }

    /// <summary>Whether the update's own backup is there to restore.</summary>
    public bool HasUpdateBackup { get => facts.UpdateBackup?.IsChecked is true; }

    /// <summary>The title line: what is running, and that it is not what this data is on.</summary>
    public string Title { get; private set; } = string.Empty;

    /// <summary>The body: what the data was last updated to, and when, when there is a note.</summary>
    public string Body { get; private set; } = string.Empty;

    /// <summary>One line saying the data is safe.</summary>
    public string Safe { get; private set; } = string.Empty;

    /// <summary>Names the ways there are to make this right.</summary>
    public string Ways { get; private set; } = string.Empty;

    /// <summary>Section 1 heading.</summary>
    public string InstallTitle { get; private set; } = string.Empty;

    /// <summary>Section 1 detail.</summary>
    public string InstallDetail { get; private set; } = string.Empty;

    /// <summary>The button that opens the downloads page.</summary>
    public string InstallButton { get; private set; } = string.Empty;

    /// <summary>Section 2 heading.</summary>
    public string RestoreTitle { get; private set; } = string.Empty;

    /// <summary>Section 2 detail.</summary>
    public string RestoreDetail { get; private set; } = string.Empty;

    /// <summary>The update's own backup's heading; empty when there is none to show.</summary>
    public string BackupHeading { get; private set; } = string.Empty;

    /// <summary>The update backup's own line, its size; empty when there is none to show.</summary>
    public string BackupDetail { get; private set; } = string.Empty;

    /// <summary>The button that restores the update's own backup.</summary>
    public string RestoreThisLabel { get; private set; } = string.Empty;

    /// <summary>The button that opens the picker for another backup.</summary>
    public string ChooseLabel { get; private set; } = string.Empty;

    /// <summary>The closing help line, with the support number.</summary>
    public string HelpLine { get; private set; } = string.Empty;

    /// <summary>Close.</summary>
    public string CloseLabel { get; private set; } = string.Empty;

    /// <summary>Escape to close.</summary>
    public string CloseKey { get; private set; } = string.Empty;

    /// <summary>Confirmation section title.</summary>
    public string ConfirmTitle { get; private set; } = string.Empty;

    /// <summary>Confirmation section detail, with the chosen file's name and size.</summary>
    public string ConfirmDetail { get; private set; } = string.Empty;

    /// <summary>Affirm button.</summary>
    public string ConfirmYes { get; private set; } = string.Empty;

    /// <summary>Cancel button.</summary>
    public string ConfirmCancel { get; private set; } = string.Empty;

    /// <summary>The picker's title, when the dialog is opened from this screen.</summary>
    public string PickerTitle { get; private set; } = string.Empty;

    /// <summary>Which files the picker shows.</summary>
    public string PickerType { get; private set; } = string.Empty;

    /// <summary>The message itself, resolved from <see cref="messageKey" />.</summary>
    public string Message { get; private set; } = string.Empty;

    /// <summary>Whether a message is showing.</summary>
    public bool HasMessage { get => Message.Length > 0; }

    /// <summary>Whether the screen is asking the cashier to confirm one specific backup.</summary>
    public bool IsConfirming { get => confirming is not null; }

    /// <summary>Whether anything is decoding, staging, or relaunching right now.</summary>
    public bool IsBusy { get => busy; }

    /// <summary>Whether an action is allowed: not busy, and not mid-confirmation.</summary>
    public bool CanAct { get => !busy && confirming is null; }

    /// <summary>Closing is offered whenever nothing is running.</summary>
    public bool CanClose { get => !busy; }

    /// <summary>Opens the download page and says, in words, when the browser would not open.</summary>
    public async Task OpenDownloadAsync()
    {
        if (!CanAct)
        {
            return;
        }

        bool opened = await openLink(facts.DownloadPage).ConfigureAwait(true);
        // A successful open passes the default key, which clears any earlier message rather than
        // leaving it showing.
        SetMessage(opened ? default : NewerDataStringKeys.InstallFailed);
    }

    /// <summary>
    /// Raises the confirmation for the update's own backup, so what it does is confirmed first.
    /// </summary>
    public void BeginRestoreUpdateBackup()
    {
        // Only a checked update backup can be confirmed. This mirrors HasUpdateBackup, so the
        // button and the action agree.
        if (!CanAct || facts.UpdateBackup is not { IsChecked: true } backup)
        {
            return;
        }

        Confirm(backup);
    }

    /// <summary>
    /// Decodes the chosen file on a background thread and, when it is a checked backup, asks the
    /// cashier to confirm. Says so, in words, when it is not one.
    /// </summary>
    /// <param name="path">The file the picker chose.</param>
    public async Task ChooseFileAsync(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        if (!CanAct)
        {
            return;
        }

        SetBusy(true);
        NewerDataBackup backup;
        try
        {
            // describe runs on the thread pool; ConfigureAwait(true) brings the rest back to the
            // UI context, where the properties and notifications are set.
            backup = await Task.Run(() => describe(path)).ConfigureAwait(true);
        }
        finally
        {
            // Busy is cleared in finally so a throwing describe does not leave the screen locked;
            // the exception still propagates past this point.
            SetBusy(false);
        }

        // A file that cannot be read and one that is not checked are one wording here, because the
        // screen is the same for both.
        if (backup is null || (!backup.IsChecked && !backup.IsNewer))
        {
            SetMessage(NewerDataStringKeys.NotChecked);
            return;
        }

        // A backup from a newer version would meet the same refusal: say so, and do not offer it.
        if (backup.IsNewer)
        {
            SetMessage(NewerDataStringKeys.BackupIsNewer);
            return;
        }

        Confirm(backup);
    }

    /// <summary>
    /// Stages the confirmed backup, and relaunches only when the staging is reported done.
    /// </summary>
    public async Task ConfirmRestoreAsync()
    {
        // The confirmed backup is read into a local before any await, so the staging below always
        // works on the file the cashier saw named, even if the confirmation changes meanwhile.
        NewerDataBackup chosen = confirming;
        if (chosen is null || busy)
        {
            return;
        }

        SetBusy(true);
        NewerDataRestoreOutcome outcome;
        try
        {
            outcome = await Task.Run(() => stage(chosen.Path)).ConfigureAwait(true);
        }
        catch (IOException)
        {
            outcome = NewerDataRestoreOutcome.Failed;
        }
        catch (UnauthorizedAccessException)
        {
            outcome = NewerDataRestoreOutcome.Failed;
        }
        catch
        {
            confirming = null;
            SetBusy(false);
            Notify(nameof(IsConfirming));
            throw;
        }

        // Only Staged relaunches. Busy is left set on this path so nothing else can start while
        // the window goes away.
        if (outcome == NewerDataRestoreOutcome.Staged)
        {
            // Put the window away and relaunch, so the next launch picks up the restored file.
            restart();
            return;
        }

        // Fields are set directly rather than through SetBusy so the message is resolved before
        // the change notices below go out.
        confirming = null;
        busy = false;
        SetMessage(outcome switch
        {
            NewerDataRestoreOutcome.NotChecked => NewerDataStringKeys.NotChecked,
            NewerDataRestoreOutcome.NewerVersion => NewerDataStringKeys.BackupIsNewer,
            _ => NewerDataStringKeys.StagingFailed,
        });
        Notify(nameof(IsBusy));
        Notify(nameof(CanAct));
        Notify(nameof(CanClose));
        Notify(nameof(IsConfirming));
    }

    /// <summary>
    /// Backs out of the confirmation when one is showing, because a modal question takes Escape and
    /// does not close the window behind it. Returns <c>true</c> when it did, so the window knows.
    /// </summary>
    public bool TryCancelConfirmation()
    {
        // While staging runs, Escape is refused so the confirmation cannot vanish under an
        // in-flight restore. Returning false lets the window handle Escape itself.
        if (confirming is null || busy)
        {
            return false;
        }

        confirming = null;
        Notify(nameof(IsConfirming));
        Notify(nameof(CanAct));
        return true;
    }

    protected override void Resolve()
    {
        bool note = facts.HasNote;
        string running = facts.RunningVersion;
        Title = Localiser.Text(NewerDataStringKeys.Title);
        Safe = Localiser.Text(NewerDataStringKeys.Safe);
        Ways = Localiser.Text(NewerDataStringKeys.Ways);
        InstallButton = Localiser.Text(NewerDataStringKeys.InstallButton);
        RestoreThisLabel = Localiser.Text(NewerDataStringKeys.RestoreThis);
        CloseLabel = Localiser.Text(NewerDataStringKeys.Close);
        CloseKey = Localiser.Text(StringKeys.SalesKeyEscape);
        ConfirmTitle = Localiser.Text(NewerDataStringKeys.ConfirmTitle);
        ConfirmYes = Localiser.Text(NewerDataStringKeys.ConfirmYes);
        ConfirmCancel = Localiser.Text(NewerDataStringKeys.ConfirmCancel);
        PickerTitle = Localiser.Text(NewerDataStringKeys.PickerTitle);
        PickerType = Localiser.Text(NewerDataStringKeys.PickerType);

        string support = facts.SupportNumber;
        if (note)
        {
            string updatedTo = facts.UpdatedToVersion;
            Body = Localiser.Text(NewerDataStringKeys.BodyWithNote, Args(
                ("running", running),
                ("to", updatedTo),
                ("date", formatter.DateOf(facts.UpdatedOnUtc!.Value))
            ));
            InstallTitle = Localiser.Text(NewerDataStringKeys.InstallAgainTitle, Args(("to", updatedTo)));
            InstallDetail = Localiser.Text(NewerDataStringKeys.InstallAgainDetail);
            HelpLine = Localiser.Text(NewerDataStringKeys.HelpWithNote, Args(("to", updatedTo), ("phone", support)));
        }
        else
        {
            Body = Localiser.Text(StringKeys.LaunchRefusalNewerVersion);
            InstallTitle = Localiser.Text(NewerDataStringKeys.InstallNewerTitle);
            InstallDetail = Localiser.Text(NewerDataStringKeys.InstallNewerDetail);
            HelpLine = Localiser.Text(NewerDataStringKeys.HelpWithoutNote, Args(("phone", support)));
        }

        NewerDataBackup offered = facts.UpdateBackup;
        if (offered is not null && offered.IsChecked)
        {
            RestoreTitle = Localiser.Text(NewerDataStringKeys.RestoreUpdateTitle);
            RestoreDetail = Localiser.Text(NewerDataStringKeys.RestoreUpdateDetail);
            BackupHeading = Heading(offered);
            BackupDetail = Localiser.Text(NewerDataStringKeys.BackupDetail, Args(("size", Size(offered.SizeBytes))));
            ChooseLabel = Localiser.Text(NewerDataStringKeys.RestoreAnother);
        }
        else
        {
            RestoreTitle = Localiser.Text(NewerDataStringKeys.RestoreBackupTitle);
            RestoreDetail = Localiser.Text(NewerDataStringKeys.RestoreBackupDetail);
            BackupHeading = string.Empty;
            BackupDetail = string.Empty;
            ChooseLabel = Localiser.Text(NewerDataStringKeys.RestoreChoose);
        }

        // ConfirmDetail is refreshed only while a confirmation is pending. Once cleared, it keeps
        // its last text, which is hidden because IsConfirming is false.
        NewerDataBackup pending = confirming;
        if (pending is not null)
        {
            ConfirmDetail = Localiser.Text(NewerDataStringKeys.ConfirmDetail, Args(
                ("name", Heading(pending)),
                ("size", Size(pending.SizeBytes))
            ));
        }

        // The message is kept as a key rather than text, so a language change re-resolves it in
        // the new language.
        Message = messageKey.IsPresent ? Localiser.Text(messageKey) : string.Empty;
    }

    /// <summary>
    /// What a backup is called on screen. The update's own backup is named by the version the data was
    /// updated to and by when it was taken, or failing that when the update ran. Every other backup,
    /// and the update's own when no date is known, is named by its file name.
    /// </summary>
    private string Heading(NewerDataBackup backup)
    {
        // Paths compare case-insensitively, so a picked file that differs from the update's backup
        // only in letter case still gets the update's heading.
        if (
            facts.UpdateBackup is not null
            && string.Equals(facts.UpdateBackup.Path, backup.Path, StringComparison.OrdinalIgnoreCase)
            && facts.UpdatedToVersion is { } updatedTo
        )
        {
            // The backup's own timestamp wins; the update's run time stands in only when the
            // backup has none. With neither, this falls through to the file name even for the
            // update's own backup.
            if ((backup.TakenUtc ?? facts.UpdatedOnUtc) is { } when)
            {
                return Localiser.Text(
                    NewerDataStringKeys.BackupHeading,
                    Args(("to", updatedTo), ("when", formatter.DateAndTime(when)))
                );
            }
        }

        return backup.FileName;
    }

    /// <summary>
    /// KB below one mebibyte, never less than one, and MB with one decimal from there.
    /// </summary>
    private string Size(long bytes)
    {
        // Sizes below one mebibyte show as whole KB, floored at 1 so a tiny file never reads "0
        // KB": 512 bytes shows 1 KB, 300,000 bytes shows 293 KB. From 1,048,576 bytes on it
        // switches to MB with one decimal: 1,572,864 bytes shows 1.5 MB.
        return bytes < MebiByte
            ? formatter.Number(Math.Max(1m, bytes / (decimal)KibiByte), 0) + KilobyteSymbol
            : formatter.Number(bytes / (decimal)MebiByte, 1) + MegabyteSymbol;
    }

    private void Confirm(NewerDataBackup backup)
    {
        confirming = backup;
        // Opening a confirmation clears any earlier refusal message so the two are never shown
        // together.
        messageKey = default;
        Resolve();
        // An empty property name tells listeners that every property may have changed, because
        // Resolve rewrote all the text.
        Notify(string.Empty);
    }

    private void SetBusy(bool value)
    {
        busy = value;
        Notify(nameof(IsBusy));
        Notify(nameof(CanAct));
        Notify(nameof(CanClose));
    }

    private void SetMessage(ResourceKey key)
    {
        messageKey = key;
        Message = key.IsPresent ? Localiser.Text(key) : string.Empty;
        Notify(nameof(Message));
        Notify(nameof(HasMessage));
    }

    private static Dictionary<string, string> Args(params (string Name, string Value)[] pairs)
    {
        // Ordinal comparison keeps placeholder names exact. A repeated name keeps its last value.
        Dictionary<string, string> bag = new(StringComparer.Ordinal);
        foreach ((string name, string value) in pairs)
        {
            bag[name] = value;
        }

        return bag;
    }
}
