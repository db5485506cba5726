using System;
using System.Linq;
using TalroVia.Core.Formatting;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Sales;

namespace TalroVia.Presentation.Catalog;

/// <summary>
/// Composes a pack breakdown into text — each level's count and unit, then the remainder, joined by a
/// fixed separator.
/// </summary>
public static class PackBreakdownText
{
   private const string Separator = " · ";

   /// <summary>
   /// One figure's whole breakdown for the list row and the quick-stock row, in unit abbreviations put in
   /// the plural where the count asks for it.
   /// </summary>
   public static string ShortForm(PackBreakdownResult result, PackUnitNameSource names, IValueFormatter formatter) =>
      Compose(result, names, formatter, (unit, quantity) => UnitPlural.For(unit.Abbreviation, quantity));

   /// <summary>One figure's whole breakdown for an explanation panel's addend line, in unit names.</summary>
   public static string LongForm(PackBreakdownResult result, PackUnitNameSource names, IValueFormatter formatter) =>
      Compose(result, names, formatter, (unit, _) => unit.Name);

   /// <summary>
   /// The same breakdown worded through the caller's own unit words, each asked with the unit code and
   /// whether its count is exactly one.
   /// </summary>
   public static string SentenceForm(
      PackBreakdownResult result,
      Func<string, bool, string> words,
      IValueFormatter formatter)
   {
      ArgumentNullException.ThrowIfNull(result);
      ArgumentNullException.ThrowIfNull(words);
      ArgumentNullException.ThrowIfNull(formatter);
      // The caller's words get a flag for a count of exactly one instead of the count, so singular
      // and plural are its choice.
      var parts = result.Levels.Select(share => $"{formatter.Count(share.Count)} {words(share.Level.UnitCode, share.Count == 1)}").ToList();
      // Same rule as Compose: the remainder is dropped when it is zero and levels were written,
      // and kept otherwise.
      if (result.Remainder.IsSpecified)
         if (parts.Count == 0 || !result.Remainder.IsZero)
            parts.Add($"{formatter.QuantityPlain(result.Remainder)} {words(result.Remainder.Unit.Code, result.Remainder.ToDecimal() == System.Decimal.One)}");
      return string.Join(Separator, parts);
   }

   private static string Compose(
      PackBreakdownResult result,
      PackUnitNameSource names,
      IValueFormatter formatter,
      Func<PackUnitNames, decimal, string> choose)
   {
      ArgumentNullException.ThrowIfNull(result);
      ArgumentNullException.ThrowIfNull(names);
      ArgumentNullException.ThrowIfNull(formatter);
      string Named(string code, decimal quantity)
      {
         var found = names(code);
         // A code the source does not know is written as the code itself.
         return found is null ? code : choose(found.Value, quantity);
      }
      // A unit without a stored name shows its code. With no level parts the remainder is still written,
      // even when it is zero.
      var parts = result.Levels
         .Select(share => $"{formatter.Count(share.Count)} {Named(share.Level.UnitCode, share.Count)}")
         .ToList();
      if (result.Remainder.IsSpecified)
         if (parts.Count == 0 || !result.Remainder.IsZero)
            parts.Add($"{formatter.QuantityPlain(result.Remainder)} {Named(result.Remainder.Unit.Code, result.Remainder.ToDecimal())}");
      // Example: 2 boxes, 3 packs and a remainder of 4 pieces give "2 box · 3 pk · 4 pc" in
      // abbreviations; with no levels a zero remainder still shows as "0 pc".
      return string.Join(Separator, parts);
   }
}
