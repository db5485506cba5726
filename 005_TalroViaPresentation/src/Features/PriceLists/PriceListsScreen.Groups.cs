using System;
using System.Collections.Generic;
using System.ComponentModel;
using TalroVia.Application.Catalog;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Sales;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Features.PriceLists;

/// <summary>
///   One usergroup's line in the list of price-list groups.</summary>
[EditionFeature(Feature.PriceListGroups)]
public sealed record PriceListGroupRow(
   Guid?  GroupUid,
   string Name,
   string Sub,
   string Customers,
   string PricingLead,
   string PricingTail,
   string SetCount,
   bool HasSet,
   string Held,
   bool HasHeld,
   string Changed,
   string ActionText)
{
   /// <summary>The retail line, which stands for the default price list
   /// rather than a usergroup.</summary>
   public bool IsRetail => GroupUid is null;

   /// <summary>Whether there is a pricing lead to show at all.</summary>
   public bool HasPricingLead => PricingLead.Length > 0;
}

/// <summary>
///   One product inside one group, its group price edited through an
///   <see cref="EditableMoneyCell"/>.</summary>
[EditionFeature(Feature.PriceListGroups)]
public sealed class PriceListProductRow : INotifyPropertyChanged
{
   private readonly ILocaliser      localiser;
   private readonly IValueFormatter formatter;
   private readonly long            groupScaledPercentage;
   private readonly string          groupName;

   public PriceListProductRow(
      GroupPriceRow         source,
      long                  groupScaledPercentage,
      string                groupName,
      ILocaliser            localiser,
      IValueFormatter       formatter)
   {
      ArgumentNullException.ThrowIfNull(source);
      ArgumentNullException.ThrowIfNull(groupName);
      ArgumentNullException.ThrowIfNull(localiser);
      ArgumentNullException.ThrowIfNull(formatter);

      Source                  = source;
      this.groupScaledPercentage = groupScaledPercentage;
      this.localiser          = localiser;
      this.formatter          = formatter;
      Cell                    = new EditableMoneyCell(
         formatter,
         localiser,
         belowFloor: floor => localiser.Text(
            PriceListsStringKeys.MinimumRefusal,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
               ["amount"] = formatter.AmountPlain(floor),
            }),
         aboveCeiling: AboveMrp);
      // The cell starts at the standing price, with the product's minimum as its floor. Its edited
      // state is measured against this point.
      Cell.Reset(source.Price, source.Minimum);
      // Any change in the cell raises a change for every property. This works because nearly every
      // property here is derived from the cell's state.
      Cell.PropertyChanged    += (_, _) => NotifyAll();
      this.groupName           = groupName;
   }

   public GroupPriceRow Source                    { get; }
   public EditableMoneyCell Cell                  { get; }

   public Guid ProductUid                         => Source.ProductUid;

   public string Name                             => Source.Name;
   public string Sku                              => Source.Sku;
   public string PriceName                        => localiser.Text(
      PriceListsStringKeys.PriceName,
      new Dictionary<string, string>(StringComparer.Ordinal)
      {
         ["group"]   = groupName,
         ["product"] = Source.Name,
      });
   public string RetailText                       => Source.Retail is { } retail
      ? formatter.AmountPlain(retail) : localiser.Text(PriceListsStringKeys.Nothing);
   public string MinimumText                      => Source.Minimum is { } minimum
      ? formatter.AmountPlain(minimum) : localiser.Text(PriceListsStringKeys.Nothing);
   public string HeldText                         => localiser.Text(PriceListsStringKeys.WhereHeld);
   public string UsePercentageName                => localiser.Text(PriceListsStringKeys.UsePercentage);

   public PriceChange Pending {
      get {
         if (!Cell.IsEdited) return PriceChange.None;
         // Emptying the field counts as a clear only when the group has a price of its own.
         // Otherwise there is nothing to take off, so an empty edit changes nothing.
         return Cell.IsEmpty
            ? (Source.SetPrice.HasValue ? PriceChange.Clear : PriceChange.None)
            : PriceChange.Set;
      }
   }

   public bool IsPending                          => Pending != PriceChange.None;

   /// <summary>The price this row would set at its present reading, if it
   /// sets one and the field reads.</summary>
   public bool TryGetPrice(out Money price)
   {
      price = default;
      // The out value is read only for a pending set. In every other case it stays default and the
      // method returns false.
      return Pending == PriceChange.Set && Cell.TryRead(out price);
   }

   /// <summary>Whether this row will refuse instead of save: a set that is
   /// refused, cannot be read, or lies below the floor.</summary>
   public bool Blocks                             => IsPending
      && Pending == PriceChange.Set
      && (Cell.IsRefused || !Cell.TryRead(out _) || Cell.IsBelowFloor);

   public bool IsRefused                          => Cell.IsRefused;
   public string RefusalText                      => Cell.Refusal;
   public bool ShowsRefusal                       => IsRefused;
   public bool ShowsWhere                         => !IsRefused;

   /// <summary>Whether this row has a group price of its own to take off,
   /// with nothing pending.</summary>
   public bool CanClear                           => Source.SetPrice.HasValue && !IsPending;
   /// <summary>
   /// The held note is shown only while the row stands as saved, with no refusal and nothing
   /// pending.
   /// </summary>
   public bool ShowsHeld                          => !IsRefused && !IsPending && Source.HeldAtMinimum;

   /// <summary>Where this price comes from once saved: this group's own,
   /// this group's percentage, or retail. Reads the pending change rather
   /// than the standing one.</summary>
   public string WhereText
   {
      get
      {
         // A pending clear removes only this group's own price. What shows afterwards is the group
         // percentage, or retail when there is no percentage.
         var effective = Pending switch
         {
            PriceChange.Set   => GroupPriceSource.SetForGroup,
            PriceChange.Clear => PercentageSource,
            _                 => Source.Source,
         };
         return effective switch
         {
            GroupPriceSource.SetForGroup        => localiser.Text(PriceListsStringKeys.WhereSet),
            GroupPriceSource.GroupPercentage => localiser.Text(
               PriceListsStringKeys.WherePercentage,
               new Dictionary<string, string>(StringComparer.Ordinal)
               {
                  ["percent"] = formatter.Percent(groupScaledPercentage / 1_000_000m),
               }),
            _ => localiser.Text(PriceListsStringKeys.WhereRetail),
         };
      }
   }

   /// <summary>How this group price compares to the product's retail: the
   /// typed price while it reads, the standing one while it does not. Nothing
   /// while neither reads, or the product has no retail to compare against.</summary>
   public string VsRetailText
   {
      get
      {
         // An empty field falls back to the standing price rather than showing nothing. So does a
         // field that does not read.
         var price = Cell.IsEmpty ? Source.Price
            : (Cell.TryRead(out var typed) ? typed : Source.Price);
         // A zero retail would divide by zero, so it shows nothing, just as a missing price or
         // retail does.
         if (price is not { } priceReading || Source.Retail is not { } retail
            || retail.ScaledUnits == 0)
         {
            return localiser.Text(PriceListsStringKeys.Nothing);
         }
         // Both amounts are in scaled units, so the scale cancels and the ratio is plain. For
         // example, a price of 90.00 against a retail of 100.00 gives -0.1, and one of 112.50
         // gives 0.125. It is rounded to three places, away from zero, before formatting.
         var ratio = (decimal)(priceReading.ScaledUnits - retail.ScaledUnits)
            / retail.ScaledUnits;
         return formatter.Percent(decimal.Round(ratio, 3, MidpointRounding.AwayFromZero));
      }
   }

   /// <summary>
   /// The percentage is used only when it is non-zero and the standing source is not already
   /// retail. Otherwise clearing falls back to retail.
   /// </summary>
   private GroupPriceSource PercentageSource =>
      groupScaledPercentage != 0 && Source.Source != GroupPriceSource.Retail
         ? GroupPriceSource.GroupPercentage : GroupPriceSource.Retail;

   /// <summary>The refusal for a typed price above the product's MRP at save,
   /// or nothing while it stays within it or the product has none.</summary>
   private string AboveMrp(Money typed)
   {
      var ceiling = Source.Mrp;
      // Rows with no MRP are never refused for being too high. The check runs on the amount as it
      // would be saved, with tax inclusion and the tax rates applied, so a typed figure below the
      // MRP can still be refused. Missing tax rates count as none.
      if (ceiling is null || !MrpCeiling.ExceedsAtSave(
         typed,
         Source.PriceIsTaxInclusive,
         Source.TaxRates ?? [],
         ceiling.Value,
         default(RoundingMode)))
      {
         // Null here means no refusal; a null return is how the cell is told that the price is
         // allowed.
         return null;
      }
      return localiser.Text(
         PriceListsStringKeys.MrpRefusal,
         new Dictionary<string, string>(StringComparer.Ordinal)
         {
            ["amount"] = formatter.AmountPlain(ceiling.Value),
         });
   }

   /// <summary>
   /// Only a pending set needs judging. A clear, or no change at all, always passes.
   /// </summary>
   public bool Judge()                            => !IsPending || Pending != PriceChange.Set || Cell.Judge();
   public void Discard()                          => Cell.Revert();

   /// <summary>Puts back the text the field held before.</summary>
   public void Restore(string text)               => Cell.Field.Text = text;

   public void Refuse(GroupPriceRefusal refusal)
   {
      ArgumentNullException.ThrowIfNull(refusal);
      // The minimum carried by the refusal becomes the cell's floor only for a below-minimum
      // refusal. The floor is set before the refusal text, so the cell already holds the new floor
      // when it shows that text.
      if (refusal.Reason == GroupPriceRefusalReason.BelowMinimum && refusal.Minimum is { } minimum)
      {
         Cell.UseFloor(minimum);
      }
      Cell.Refuse(RefusalWords(refusal));
   }

   /// <summary>Empties the field, which asks to clear this group's own
   /// price.</summary>
   public void ClearPrice()                       => Cell.Field.Text = string.Empty;

   private string RefusalWords(GroupPriceRefusal refusal) => refusal.Reason switch
   {
      GroupPriceRefusalReason.BelowMinimum       => localiser.Text(
         PriceListsStringKeys.MinimumRefusal,
         new Dictionary<string, string>(StringComparer.Ordinal)
         {
            ["amount"] = refusal.Minimum is { } minimum
               ? formatter.AmountPlain(minimum) : localiser.Text(PriceListsStringKeys.Nothing),
         }),
      GroupPriceRefusalReason.AboveMrp       => localiser.Text(
         PriceListsStringKeys.MrpRefusal,
         new Dictionary<string, string>(StringComparer.Ordinal)
         {
            ["amount"] = refusal.Ceiling is { } ceiling
               ? formatter.AmountPlain(ceiling) : localiser.Text(PriceListsStringKeys.Nothing),
         }),
      GroupPriceRefusalReason.VariantParent   => localiser.Text(PriceListsStringKeys.RefusalParent),
      _                                  => localiser.Text(PriceListsStringKeys.RefusalInvalid),
   };

   /// <summary>
   /// An empty property name tells bindings that every property on the row may have changed.
   /// </summary>
   private void NotifyAll() => PropertyChanged?.Invoke(this, new(string.Empty));

   public event PropertyChangedEventHandler PropertyChanged;
}

[EditionFeature(Feature.PriceListGroups)]
public sealed record PriceListCategory(Guid Uid, Guid? ParentUid, string Name);

[EditionFeature(Feature.PriceListGroups)]
public sealed record PriceListBrand(Guid Uid, string Name);
