using System.Text;

using TalroVia.Core.Search;

namespace TalroVia.Domain.Procurement;

/// <summary>
/// How a supplier's fiscal identifiers are compared and searched, and how its searchable
/// text is built.
/// </summary>
/// <remarks>
/// <para>
/// The two Pakistani tax numbers are compared after stripping everything but the digits, so
/// that a number typed with dashes still matches; but the number itself is stored exactly
/// as the owner typed it, which is what lets it be checked against the supplier's own FBR
/// portal or records.
/// </para>
/// <para>
/// A supplier's searchable text is its names, code, NTN and phone numbers, each normalised
/// and joined, so one query finds the supplier whether it is typed in Latin or Urdu script,
/// as a name or as any of its phone numbers.
/// </para>
/// </remarks>
public static class SupplierIdentifiers
{
   /// <summary>A mobile number, canonicalised to the one written form in which it is matched.</summary>
   public static string NormalisePhone(string typed) => PakistaniPhone.Normalise(typed);

   /// <summary>A NTN/STRN reduced to its digits only, for equality matching.</summary>
   public static string NormaliseTaxNumber(string typed)
   {
      // A blank or whitespace-only number yields the empty string, so two unfilled tax numbers
      // compare equal to each other.
      if (string.IsNullOrWhiteSpace(typed))
      {
         return string.Empty;
      }

      var digits = new StringBuilder(typed.Length);
      foreach (var character in typed)
      {
         // Only ASCII 0-9 is kept; dashes, spaces and any other digit scripts are dropped, so
         // "12-34" and "1234" match.
         if (char.IsAsciiDigit(character))
         {
            digits.Append(character);
         }
      }

      return digits.ToString();
   }

   /// <summary>All of a supplier's names and numbers, normalised, joined for search.</summary>
   public static string SearchTermsFor(Supplier supplier)
   {
      ArgumentNullException.ThrowIfNull(supplier);

      // Name is added even though blank values are skipped below, so a phone-only supplier still
      // gets search text.
      List<string> raw = new(capacity: 6)
      {
         supplier.Name,
         supplier.NameUrdu,
         supplier.CompanyName,
         supplier.Code ?? string.Empty,
         supplier.Ntn,
      };
      // every one of the supplier's numbers is found, inactive ones included, so an old
      // number still finds the supplier.
      raw.AddRange(supplier.Phones.Select(phone => phone.Canonical));

      StringBuilder builder = new();
      foreach (var value in raw)
      {
         if (string.IsNullOrWhiteSpace(value))
         {
            continue;
         }

         var normalised = SearchNormaliser.Normalise(value);
         // A value can normalise to nothing, and skipping it keeps the joined text free of doubled
         // spaces.
         if (normalised.Length == 0)
         {
            continue;
         }

         // One space goes between terms only, never leading or trailing.
         if (builder.Length > 0)
         {
            builder.Append(' ');
         }

         builder.Append(normalised);
      }

      return builder.ToString();
   }
}
