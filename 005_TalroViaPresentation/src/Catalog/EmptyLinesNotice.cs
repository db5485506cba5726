using System;
using System.Collections.Generic;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Catalog;

/// <summary>
/// The warning above the fan-out table: how many expansion lines are empty, and the label of the action
/// that removes them.
/// </summary>
/// <remarks>
/// <para>Language comes from the localiser (<see cref="VariantFanOutStringKeys"/>); both texts are
/// translated, so no literal ships in either.</para>
/// </remarks>
public sealed class EmptyLinesNotice : LocalisedViewModel
{
   private readonly ILocaliser localiser;
   private readonly IValueFormatter formatter;

   private int emptyCount;
   private int removableCount;

   public string Text { get; private set; } = string.Empty;
   public string RemoveLabel { get; private set; } = string.Empty;

   public EmptyLinesNotice(ILocaliser localiser, IValueFormatter formatter)
   {
      ArgumentNullException.ThrowIfNull(localiser);
      ArgumentNullException.ThrowIfNull(formatter);
      this.localiser = localiser;
      this.formatter = formatter;
      Resolve();
   }

   /// <summary>True while any expansion line is empty.</summary>
   public bool IsVisible => emptyCount > 0;

   /// <summary>True while any of the empty lines can be removed.</summary>
   public bool CanRemove => removableCount > 0;

   /// <summary>Shows the count of empty lines and of those among them that can be removed.</summary>
   public void Show(int empty, int removable)
   {
      // Negative counts read as zero, so a stray negative hides the notice rather than showing a
      // negative figure.
      emptyCount = Math.Max(0, empty);
      // Clamped to 0..empty: removable lines are a subset of the empty ones, so Show(3, 5) stores
      // 3 removable.
      removableCount = Math.Max(0, Math.Min(removable, emptyCount));
      Refresh();
   }

   public void Hide()
   {
      // Already hidden: skips the refresh, so repeated hides raise no needless change.
      if (emptyCount == 0 && removableCount == 0)
         return;
      emptyCount = 0;
      removableCount = 0;
      Refresh();
   }

   protected override void Resolve()
   {
      // The label is resolved even while hidden, so it is ready when the notice appears.
      RemoveLabel = localiser.Text(VariantFanOutStringKeys.RemoveEmpty);
      // The count goes through the localiser's plural form and the formatter, so both word and
      // number follow the current language.
      Text = emptyCount == 0
         ? string.Empty
         : localiser.Plural(
            VariantFanOutStringKeys.NoQuantity,
            emptyCount,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
               ["count"] = formatter.Count(emptyCount)
            });
   }
}
