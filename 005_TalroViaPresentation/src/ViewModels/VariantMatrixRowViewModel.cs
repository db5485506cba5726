using TalroVia.Core.Editions;
using TalroVia.Core.Input;

namespace TalroVia.Presentation.ViewModels;

/// <summary>One row of a <see cref="VariantMatrixViewModel">matrix</see>, in the order it is shown.</summary>
[EditionFeature(Feature.Variants)]
public readonly record struct VariantMatrixRowViewModel(
    string Header,
    IReadOnlyList<VariantMatrixCellViewModel> Cells);

/// <summary>
/// One size's value for one field of the <see cref="VariantGridViewModel">grid</see>, laid out where its
/// size falls. <see cref="Row"/> is absent where that size cannot exist, and then there is nothing to type.
/// </summary>
[EditionFeature(Feature.Variants)]
public sealed class VariantMatrixCellViewModel : LocalisedViewModel
{
  private readonly Action<VariantMatrixCellViewModel> typed;
  private string text;

  /// <summary>What an unset cell reads.</summary>
  public string Absent { get; init; } = string.Empty;

  /// <summary>
  /// A cell with no row still holds the loaded text, so an absent size can show its placeholder.
  /// IsEdited stays false for it.
  /// </summary>
  public VariantMatrixCellViewModel(
      VariantGridRowViewModel? row,
      string current,
      bool canEdit,
      Action<VariantMatrixCellViewModel> typed)
  {
    ArgumentNullException.ThrowIfNull(current);
    ArgumentNullException.ThrowIfNull(typed);
    Row = row;
    Current = current;
    text = current;
    IsReadOnly = !canEdit;
    this.typed = typed;
  }

  /// <summary>The size this cell reads and writes; absent where it does not exist.</summary>
  public VariantGridRowViewModel? Row { get; }

  /// <summary>
  /// A cell without a row has no size behind it, so IsEdited is always false for it.
  /// </summary>
  public bool HasVariant => Row is not null;

  /// <summary>Whether nothing may be typed here.</summary>
  public bool IsReadOnly { get; }

  /// <summary>What it was loaded at, so a value that did not move is not an edit.</summary>
  public string Current { get; }

  public string Text
  {
    get => text;
    set
    {
      var clean = value ?? string.Empty;
      // Only a real change calls typed. Resetting the value or writing the same text reports
      // nothing to the matrix.
      if (string.Equals(text, clean, StringComparison.Ordinal)) return;
      text = clean;
      Notify(nameof(Text));
      Notify(nameof(IsEdited));
      typed(this);
    }
  }

  /// <summary>Whether the size was typed, for the mark on the cell.</summary>
  public bool IsEdited => HasVariant && !string.Equals(text.Trim(), Current, StringComparison.Ordinal);

  /// <summary>Returns what the size is to have to what it was loaded at.</summary>
  public void Reset()
  {
    // Reset notifies but never calls typed, so the matrix is not told about an edit for a value
    // going back to what it was loaded at.
    if (string.Equals(text, Current, StringComparison.Ordinal)) return;
    text = Current;
    Notify(nameof(Text));
    Notify(nameof(IsEdited));
  }

  protected override void Resolve()
  {
    // Nothing to speak: the matrix raised this cell.
  }
}
