/*
 * Holds the view-facing data for reviewing a bulk edit: a filter choice whose title can change and
 * notify bound views, fixed review lines with their old and new values, settle items pairing a
 * message with two labelled actions, and title/value adjustment rows. Only Title raises change
 * events; everything else is set at construction.
 */
using System.ComponentModel;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

[EditionFeature(Feature.BulkEditing)]
public sealed class BulkEditReviewFilterChoice : INotifyPropertyChanged
{
  private string title = string.Empty;

  internal BulkEditReviewFilterChoice(BulkEditReviewFilter value) => Value = value;

  public BulkEditReviewFilter Value { get; }

  public string Title
  {
    get => title;
    internal set
    {
      // Returning early on an equal title means no PropertyChanged event fires for an unchanged
      // value.
      if (title == value) return;
      title = value;
      PropertyChanged?.Invoke(
        this, new PropertyChangedEventArgs(nameof(Title)));
    }
  }

  public event PropertyChangedEventHandler? PropertyChanged;
}

[EditionFeature(Feature.BulkEditing)]
public sealed record BulkEditReviewLine(BulkEditReviewFilter Filter,
  string Product, bool ShowsProduct, string What, string Was,
  string Now, string Note, bool IsRefused)
{
  /// <summary>
  /// Note must be non-null here; an empty string means no note.
  /// </summary>
  public bool HasNote => Note.Length > 0;
  public bool IsAllowed => !IsRefused;
}

[EditionFeature(Feature.BulkEditing)]
public sealed class BulkEditSettleItem
{
  private readonly Action first;
  private readonly Action second;

  internal BulkEditSettleItem(BulkEditSettleKind kind, string text,
    string firstLabel, string secondLabel, Action first, Action second)
  {
    Kind = kind;
    Text = text;
    FirstLabel = firstLabel;
    SecondLabel = secondLabel;
    this.first = first;
    this.second = second;
  }

  public BulkEditSettleKind Kind { get; }
  public string Text { get; }
  public string FirstLabel { get; }
  public string SecondLabel { get; }

  public bool IsRefused => Kind == BulkEditSettleKind.Refused;
  /// <summary>
  /// IsQuestion and FirstIsPrimary both invert IsRefused, so every non-Refused kind is a question
  /// whose first choice is primary.
  /// </summary>
  public bool IsQuestion => Kind != BulkEditSettleKind.Refused;
  public bool FirstIsPrimary => Kind != BulkEditSettleKind.Refused;

  /// <summary>
  /// Each call runs the action given to the constructor again, with no guard against repeated
  /// choices.
  /// </summary>
  public void Choose1() => first();
  public void Choose2() => second();
}

[EditionFeature(Feature.BulkEditing)]
public sealed record BulkEditAdjustmentRow(string Title, string Value);
