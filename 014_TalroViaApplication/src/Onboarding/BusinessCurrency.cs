using System;
using System.Linq;

using TalroVia.Core.Monetary;

namespace TalroVia.Application.Onboarding;

/// <summary>
/// The account currency resolved from the two foundation settings.
///
/// <para>The currency is an ISO code plus a minor-unit count, and only the code
/// <i>plus</i> the count resolves to a <see cref="Currency"/>.</para>
/// </summary>
public static class BusinessCurrency
{
    /// <summary>Whether the configured values resolve to a valid currency.</summary>
    public static bool CanConstruct(string isoCode, long minorUnits)
        => Currency.IsIsoCode(isoCode?.Trim()) && Currency.IsTradeableMinorUnits(minorUnits);

    /// <summary>The resolved currency, or <see langword="null"/> when the values do not
    /// form a valid one.</summary>
    public static Currency? Resolve(string isoCode, long minorUnits)
        => CanConstruct(isoCode, minorUnits)
            ? Currency.Create(isoCode.Trim(), (int)minorUnits)
            : null;
}
