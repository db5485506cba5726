using System;
using System.Collections.Generic;
using System.Linq;

namespace TalroVia.Domain.Payments;

/// <summary>
/// The cash-in and cash-out reason lists a shell offers its cashiers for a cash movement, and the
/// one place they are parsed — stored the way the branch's other option lists are, <c>|</c>-separated.
/// </summary>
/// <remarks>
/// An entry may carry an ERD posting account — <c>"Opening float top-up=1900"</c> — after the
/// name. Parsing still reads only the name, so every shell that compares a reason for text goes on
/// comparing the whole of the reason that was offered; the compound sale's split-phase account
/// resolution reads the figure and nothing else
/// reads it. <c>"="</c> as the separator rather than <c>":"</c>: account codes are digits today,
/// but not by rule; an <c>=</c> cannot occur in one.
///
/// The defaults are the usual cash-drawer reasons, with account codes alongside. A branch's own
/// list, where it stores one, supersedes them; the account figures are the seed a branch's list
/// defaults to where it leaves the code empty, and are themselves overridable by sysAdmin config.
/// </remarks>
public static class CashReasons
{
    /// <summary>The reasons cash can come into the register by.</summary>
    public const string ShippedIn =
        "Opening float top-up=1900|Owner investment=3000|Transfer from another register=1900|"
        + "Transfer from safe or bank=1900|Customer payment outside a sale=1200|Other=1900";

    /// <summary>The reasons cash can leave the register by.</summary>
    public const string ShippedOut =
        "Petty cash or expense=5000|Supplier payment=2000|Bank deposit=1100|"
        + "Transfer to another register=1900|Transfer to safe=1900|Owner drawing=3100|"
        + "Refund outside a sale=4100|Other=1900";

    /// <summary>
    /// The reason list a configured string names; an empty one names none — a branch that disables
    /// a direction of cash movement leaves the key empty. A trailing <c>=account</c> is dropped.
    /// </summary>
    public static IReadOnlyList<string> Parse(string? configured)
    {
        // Null, empty or blank all mean the direction is disabled, so callers get an empty list
        // rather than a single blank reason.
        if (string.IsNullOrWhiteSpace(configured))
            return Array.Empty<string>();

        List<string> reasons = new();
        // TrimEntries runs before RemoveEmptyEntries is judged, so "A|| |B" gives two reasons, not
        // four; entries are trimmed before NameOf sees them.
        reasons.AddRange(configured.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(NameOf));
        // Wrapped read-only so a caller cannot add to or remove from the parsed list.
        return reasons.AsReadOnly();
    }

    /// <summary>
    /// The reason a configured entry names, the trailing <c>=account</c> dropped. The single place
    /// that reading of an entry is written — <see cref="Parse"/> goes through it, so a list's code
    /// is available from a <see cref="IReadOnlyList{String}"/> of entries without a second parse
    /// drifting out of step with the first.
    /// </summary>
    public static string NameOf(string entry)
    {
        // The last '=' is the split, so a name containing '=' keeps all but the final account
        // part; an entry with no '=' is returned whole, and "Other=" yields "Other".
        int separator = entry.LastIndexOf('=');
        // TrimEnd drops the space before '=', so "Owner drawing =3100" and "Owner drawing=3100"
        // give the same name, which shells compare as text.
        return separator < 0 ? entry : entry[..separator].TrimEnd();
    }
}
