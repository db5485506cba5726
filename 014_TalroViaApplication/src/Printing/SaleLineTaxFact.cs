using TalroVia.Core.Monetary;

namespace TalroVia.Application.Printing;

/// <summary>
/// The tax on a sale line, as stored: its name, rate, taxable base and tax.
/// </summary>
/// <param name="Name">The tax's name, as it was when the line was taxed.</param>
/// <param name="Rate">The rate the line was taxed at.</param>
/// <param name="Base">The line's taxable base.</param>
/// <param name="Tax">The tax this line pays on that base.</param>
public readonly record struct SaleLineTaxFact(string Name, TaxRate Rate, Money Base, Money Tax);
