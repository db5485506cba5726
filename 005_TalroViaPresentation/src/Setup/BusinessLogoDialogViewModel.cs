/*
 * Runs the dialog that chooses or removes a shop logo, editing the logo on ShopSettingsViewModel
 * directly and showing it through a LogoPickerViewModel. The constructor captures the logo as it
 * was when the dialog opened. Cancel restores that logo before calling finished, while Use only
 * calls finished, keeping whatever the shop holds by then.
 */
using System.Windows.Input;

using Avalonia.Media.Imaging;

using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Setup;

/// <summary>The choose/remove page for a shop logo.</summary>
public sealed class BusinessLogoDialogViewModel : LocalisedViewModel
{
    private readonly ShopSettingsViewModel shop;
    /// <summary>
    /// Snapshot taken once at construction, so Cancel undoes every choice and removal made in this
    /// dialog.
    /// </summary>
    private readonly (byte[]? Bytes, string? Type, string? File) before;
    private readonly Action finished;

    private readonly SetupPartCommand chosenCommand;
    private readonly SetupPartCommand removeCommand;
    private readonly SetupPartCommand useCommand;
    private readonly SetupPartCommand cancelCommand;
    public string CancelKey { get; set; } = string.Empty;

    public BusinessLogoDialogViewModel(ILocaliser localiser, ShopSettingsViewModel shop, Action finished)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(shop);
        ArgumentNullException.ThrowIfNull(finished);
        Localiser = localiser;
        this.shop = shop;
        this.finished = finished;
        before = shop.CaptureLogo();
        Picker = new LogoPickerViewModel(localiser);

        // Parameters that are not a LogoFile are ignored.
        chosenCommand = new SetupPartCommand(parameter =>
        {
            if (parameter is LogoFile file) Choose(file);
        });
        removeCommand = new SetupPartCommand(() => Remove());
        useCommand = new SetupPartCommand(() => finished());
        cancelCommand = new SetupPartCommand(() => Cancel());

        // Placeholders so the properties are set before Resolve fills them.
        Title = string.Empty;
        NoteText = string.Empty;
        UseText = string.Empty;
        CancelText = string.Empty;
        Resolve();
        ShowCurrent();
    }

    public ILocaliser Localiser { get; }
    public LogoPickerViewModel Picker { get; }
    public string Title { get; private set; }
    public string NoteText { get; private set; }
    public string UseText { get; private set; }
    public string CancelText { get; private set; }
    public ICommand ChosenCommand => chosenCommand;
    public ICommand RemoveCommand => removeCommand;
    public ICommand UseCommand => useCommand;
    public ICommand CancelCommand => cancelCommand;

    public void Choose(LogoFile file)
    {
        ArgumentNullException.ThrowIfNull(file);
        // When the shop refuses the file, its Status text is shown as the picker's refusal.
        if (shop.ChooseLogo(file.Bytes, file.MediaType, file.FileName)) ShowCurrent();
        else Picker.Refuse(shop.Status);
    }

    /// <summary>
    /// Shows the picker's own read-failure text, without involving the shop.
    /// </summary>
    public void ReadFailed() => Picker.Refuse(Picker.ReadFailedText);

    public void Remove()
    {
        shop.RemoveLogo();
        Picker.Clear();
    }

    public void Cancel()
    {
        // The logo is restored before finished runs, so whoever closes the dialog sees the
        // original logo.
        shop.RestoreLogo(before);
        finished();
    }

    private void ShowCurrent()
    {
        // With no preview image the picker is cleared; otherwise it shows the original, the wide
        // and narrow print previews, their captions and the file details.
        if (shop.LogoPreview is { } image)
            Picker.Show(
                original: shop.LogoOriginal,
                printPreview: image,
                printCaption: shop.LogoCaptionWide,
                narrowPreview: shop.LogoPreviewNarrow,
                narrowCaption: shop.LogoCaptionNarrow,
                fileName: shop.LogoFileName,
                fileDetail: shop.LogoFileDetail);
        else Picker.Clear();
    }
    protected override void Resolve()
    {
        // The title comes from the picker rather than the localiser.
        Title = Picker.DialogTitle;
        NoteText = Localiser.Text(SetupBusinessStringKeys.LogoDialogNote);
        UseText = Localiser.Text(SetupBusinessStringKeys.LogoUse);
        CancelText = Localiser.Text(SetupPartsStringKeys.ConsequenceCancel);
    }
}
