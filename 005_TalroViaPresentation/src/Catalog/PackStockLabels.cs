using System;
using System.Collections.Generic;
using TalroVia.Application.Catalog;
using TalroVia.Core.Formatting;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Sales;

namespace TalroVia.Presentation.Catalog;

/// <summary>
/// The text for the pack figures of one stored view — the unit names indexed once, and each product's
/// on-hand stock broken into its levels through <see cref="PackBreakdownText"/>.
/// </summary>
public sealed class PackStockLabels
{
   private readonly PackStockView view;
   private readonly IValueFormatter formatter;
   private readonly Dictionary<string, PackUnitNames> names;

   public PackStockLabels(PackStockView view, IValueFormatter formatter)
   {
      ArgumentNullException.ThrowIfNull(view);
      ArgumentNullException.ThrowIfNull(formatter);
      this.view = view;
      this.formatter = formatter;
      names = Index(view.Units);
   }

   /// <summary>The labels for a view without levels — every secondary figure is blank.</summary>
   public static PackStockLabels Plain(IValueFormatter formatter) =>
      new(PackStockView.None, formatter);

   public PackStockView View => view;

   /// <summary>True when the view carries any product with levels.</summary>
   public bool HasLevels => view.Products.Count > 0;

   /// <summary>One stored unit's abbreviation and name, or null when the view does not know the unit.</summary>
   public PackUnitNames? NamesOf(string unitCode) =>
      names.TryGetValue(unitCode ?? string.Empty, out var found) ? found : null;

   /// <summary>The unit names the breakdown composer reads, through the same index as <see cref="NamesOf"/>.</summary>
   public PackUnitNameSource Source => NamesOf;

   /// <summary>The on-hand figure broken into the product's levels; empty when the product has none.</summary>
   public string SecondaryOf(Guid productUid, TalroVia.Core.Quantities.Quantity onHand)
   {
      // Null when the view has no breakdown for the product; the row then shows an empty string.
      var breakdown = view.BreakdownOf(productUid, onHand);
      return breakdown is null ? string.Empty : PackBreakdownText.ShortForm(breakdown, Source, formatter);
   }

   /// <summary>Just the stored unit's abbreviation, or the code itself when the unit is unknown.</summary>
   public string AbbreviationOf(string unitCode) => NamesOf(unitCode)?.Abbreviation ?? unitCode;

   private static Dictionary<string, PackUnitNames> Index(IReadOnlyList<UnitDefinition> units)
   {
      // Codes match exactly and case-sensitively.
      var index = new Dictionary<string, PackUnitNames>(StringComparer.Ordinal);
      foreach (var unit in units)
         index[unit.Code] = new PackUnitNames(
            unit.Abbreviation.Length > 0 ? unit.Abbreviation : unit.Name,
            unit.Name,
            unit.Class == UnitClass.Countable);
      return index;
   }
}
