using System;
using System.Collections.Generic;
using System.Linq;
using TalroVia.Application.Catalog;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;

namespace TalroVia.Presentation.Catalog;

/// <summary>
/// One choice in the drill-down selector: the base unit or one of the product's levels, worded in the
/// unit's own name.
/// </summary>
public sealed record PackEntryOption(PackLevel? Level, string Label, bool IsOwnUnit = false)
{
   public override string ToString() => Label;
}

/// <summary>
/// Which unit a quantity is typed in this time — the drill-down selector's selection.
/// </summary>
public sealed class PackEntryPicker : System.ComponentModel.INotifyPropertyChanged
{
   private PackEntryOption selected;

   public PackEntryPicker(Unit productUnit, IReadOnlyList<PackEntryOption> options)
   {
      ArgumentNullException.ThrowIfNull(productUnit);
      ArgumentNullException.ThrowIfNull(options);
      // Selected must always hold one of the options, so an empty list is refused.
      if (options.Count == 0)
         throw new ArgumentException("A picker offers at least the base.", nameof(options));
      ProductUnit = productUnit;
      Options = options;
      selected = options[0];
   }

   public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

   /// <summary>
   /// Raised together with <see cref="PropertyChanged"/> when the selection moves — so a consumer that holds
   /// the picker rather than the view model recalculates when the selector turns, not only when the typed
   /// box changes.
   /// </summary>
   public event EventHandler? Changed;

   public Unit ProductUnit { get; }

   /// <summary>The choices offered; the first one is selected at the start.</summary>
   public IReadOnlyList<PackEntryOption> Options { get; }

   public PackEntryOption Selected
   {
      get => selected;
      set
      {
         // Null, the current choice or a value from outside Options is ignored and raises nothing,
         // so the selection never leaves the list.
         if (value is null || ReferenceEquals(value, selected) || !Options.Contains(value))
            return;
         selected = value;
         PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Selected)));
         // IsBase derives from the selection, so it is announced with it.
         PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsBase)));
         Changed?.Invoke(this, EventArgs.Empty);
      }
   }

   public bool IsBase => selected.Level is null;

   public PackLevel? Level => selected.Level;

   /// <summary>
   /// The typed count in the product's own unit: as is for the base, times the level's factor for a pack level.
   /// False when the result does not fit the unit (too many decimal places, or out of range).
   /// </summary>
   public bool TryToBase(decimal typed, out Quantity baseQuantity)
   {
      baseQuantity = Quantity.Zero(ProductUnit);
      decimal amount;
      try
      {
         amount = selected.Level is { } level ? typed * level.Factor : typed;
      }
      catch (OverflowException)
      {
         return false;
      }

      if (decimal.Round(amount, ProductUnit.DecimalPlaces, MidpointRounding.AwayFromZero) != amount)
         return false;
      try
      {
         baseQuantity = Quantity.FromDecimal(amount, ProductUnit);
         return true;
      }
      catch (ArgumentOutOfRangeException)
      {
         return false;
      }
   }

   /// <summary>
   /// The picker for a stored view — the base first, then the levels by rising factor; null when the product
   /// carries no levels at all.
   /// </summary>
   public static PackEntryPicker? For(PackStockView view, Guid productUid, PackUnitWords names)
   {
      ArgumentNullException.ThrowIfNull(view);
      ArgumentNullException.ThrowIfNull(names);
      // An unknown product and one with no levels both give no picker.
      if (!view.Products.TryGetValue(productUid, out var product) || product.Levels.Count == 0)
         return null;
      var options = new List<PackEntryOption>
      {
         new(null, names.NameOf(product.ProductUnit.BaseUnit.Code))
      };
      // Levels are listed smallest factor first, whatever their stored order.
      options.AddRange(product.Levels.OrderBy(level => level.Factor)
         .Select(level => new PackEntryOption(level, names.NameOf(level.UnitCode))));
      return new PackEntryPicker(product.ProductUnit, options);
   }
}
