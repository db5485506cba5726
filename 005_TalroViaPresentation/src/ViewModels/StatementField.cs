/*
 * Statement field marker visible only inside this assembly; None is zero, the enum's default
 * value.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

[EditionFeature(Feature.CustomerStatements)]
internal enum StatementField { None = 0, Customer = 1 }
