/*
 * Kinds of statement text run, Plain through Date, implicitly numbered 1 to 4.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

[EditionFeature(Feature.CustomerStatements)]
public enum StatementRunKind { Plain = 1, Name, Amount, Date }
