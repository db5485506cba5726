namespace TalroVia.Presentation.ViewModels;

using Avalonia.Media;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Localisation;

/// <summary>
/// The chosen logo and its previews, beside the original for the operator to recognise. The words
/// are <see cref="LocalisedViewModel"/>'s: they follow the language.
/// <para>
/// <see cref="Status"/> is <i>not</i> among those: it carries what the last pick reported, and the
/// host sets it from there.
/// </para>
/// </summary>
public sealed class LogoPickerViewModel : LocalisedViewModel
{
  private readonly ResourceKey removeKey;
  private readonly ResourceKey noneKey;

  /// <summary>Creates the view-model; <paramref name="removeKey"/> and <paramref name="noneKey"/> default to its own.</summary>
  public LogoPickerViewModel(
    ILocaliser localiser,
    ResourceKey? removeKey = null,
    ResourceKey? noneKey = null)
  {
    ArgumentNullException.ThrowIfNull(localiser);
    Localiser = localiser;
    // A null key falls back to the picker's own removal and no-logo texts, so callers may pass
    // only the ones they want to override.
    this.removeKey = removeKey ?? SetupPartsStringKeys.LogoRemove;
    this.noneKey = noneKey ?? SetupPartsStringKeys.LogoNone;

    ChooseText = string.Empty;
    RemoveText = string.Empty;
    PictureHeading = string.Empty;
    PrintHeading = string.Empty;
    NoneText = string.Empty;
    DialogTitle = string.Empty;
    ReadFailedText = string.Empty;
    // FileName, FileDetail, PrintCaption, NarrowCaption and Status start as empty strings and
    // every later path sets them to strings, so although typed nullable they are never null.
    FileName = string.Empty;
    FileDetail = string.Empty;
    PrintCaption = string.Empty;
    NarrowCaption = string.Empty;
    Status = string.Empty;
    Resolve();
  }

  /// <summary>The live resolver.</summary>
  public ILocaliser Localiser { get; }

  /// <summary>Whether a picture is stored, for the removal to be offered.</summary>
  public bool HasLogo { get; private set; }

  /// <summary>The name of the chosen logo. Empty with no logo.</summary>
  public string? FileName { get; private set; }

  /// <summary>What the chosen logo carries beside its name. Empty with no logo.</summary>
  public string? FileDetail { get; private set; }

  /// <summary>The logo as chosen — what makes recognising it possible.</summary>
  public IImage? Original { get; private set; }

  /// <summary>The print preview.</summary>
  public IImage? PrintPreview { get; private set; }

  /// <summary>The print caption.</summary>
  public string? PrintCaption { get; private set; }

  /// <summary>The narrow preview.</summary>
  public IImage? NarrowPreview { get; private set; }

  /// <summary>The narrow caption.</summary>
  public string? NarrowCaption { get; private set; }

  /// <summary>Empty when the picture went through; otherwise the words that kept it out.</summary>
  public string? Status { get; private set; }

  /// <summary>The choose text.</summary>
  public string? ChooseText { get; private set; }

  /// <summary>The remove text.</summary>
  public string? RemoveText { get; private set; }

  /// <summary>The chosen-picture heading.</summary>
  public string? PictureHeading { get; private set; }

  /// <summary>The printed-version heading.</summary>
  public string? PrintHeading { get; private set; }

  /// <summary>The no-logo text.</summary>
  public string? NoneText { get; private set; }

  /// <summary>The file-dialog title.</summary>
  public string? DialogTitle { get; private set; }

  /// <summary>The read-failure text.</summary>
  public string? ReadFailedText { get; private set; }

  /// <summary>A logo is chosen: the images and their captions.</summary>
  public void Show(
    IImage? original,
    IImage printPreview,
    string printCaption,
    IImage? narrowPreview = null,
    string narrowCaption = "",
    string fileName = "",
    string fileDetail = "")
  {
    ArgumentNullException.ThrowIfNull(printPreview);
    ArgumentNullException.ThrowIfNull(printCaption);

    // HasLogo is set before Resolve below, because Resolve picks between the "choose" and "choose
    // another" wording from it.
    HasLogo = true;
    Original = original;
    PrintPreview = printPreview;
    PrintCaption = printCaption;
    NarrowPreview = narrowPreview;
    // Null captions and names are turned into empty strings, keeping the never-null rule for the
    // text properties.
    NarrowCaption = narrowCaption ?? string.Empty;
    FileName = fileName ?? string.Empty;
    FileDetail = fileDetail ?? string.Empty;
    // A successful pick wipes any refusal message left from an earlier attempt.
    Status = string.Empty;

    Resolve();
    // Many properties changed at once, so one all-properties notice replaces naming each.
    Notify(string.Empty);
  }

  /// <summary>
  /// A logo is chosen and only the original is shown; the two previews are absent.
  /// </summary>
  public void ShowColour(IImage original, string fileName = "", string fileDetail = "")
  {
    ArgumentNullException.ThrowIfNull(original);

    HasLogo = true;
    Original = original;
    // Both previews and their captions are cleared, so nothing from an earlier pick lingers beside
    // the new original.
    PrintPreview = null;
    NarrowPreview = null;
    PrintCaption = string.Empty;
    NarrowCaption = string.Empty;
    FileName = fileName ?? string.Empty;
    FileDetail = fileDetail ?? string.Empty;
    Status = string.Empty;

    Resolve();
    Notify(string.Empty);
  }

  /// <summary>No logo.</summary>
  public void Clear()
  {
    // HasLogo goes false before Resolve, so the choose text goes back to the first-pick wording.
    HasLogo = false;
    Original = null;
    PrintPreview = null;
    NarrowPreview = null;
    PrintCaption = string.Empty;
    NarrowCaption = string.Empty;
    FileName = string.Empty;
    FileDetail = string.Empty;
    Status = string.Empty;

    Resolve();
    Notify(string.Empty);
  }

  /// <summary>The picture was chosen but was refused — <see cref="Status"/> says why.</summary>
  public void Refuse(string message)
  {
    ArgumentNullException.ThrowIfNull(message);
    // A refusal changes only Status; the logo already shown, if any, stays and the other texts are
    // not resolved again.
    Status = message;
    Notify(nameof(Status));
  }

  /// <summary>Re-reads the words into <see cref="ChooseText"/> through <see cref="ReadFailedText"/>.</summary>
  protected override void Resolve()
  {
    // Status, captions and file details are not touched here: a language switch leaves the last
    // pick's report in the words it was given.
    ChooseText = Localiser.Text(
      HasLogo ? SetupPartsStringKeys.LogoChooseAnother : SetupPartsStringKeys.LogoChoose);
    RemoveText = Localiser.Text(removeKey);
    PictureHeading = Localiser.Text(SetupPartsStringKeys.LogoYourPicture);
    PrintHeading = Localiser.Text(SetupPartsStringKeys.LogoPrintHeading);
    NoneText = Localiser.Text(noneKey);
    DialogTitle = Localiser.Text(SetupPartsStringKeys.LogoDialogTitle);
    ReadFailedText = Localiser.Text(SetupPartsStringKeys.LogoReadFailed);
  }
}
