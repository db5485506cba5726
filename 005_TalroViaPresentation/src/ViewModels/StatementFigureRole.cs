/*
 * The four statement figures, Opening through Closing, implicitly numbered 1 to 4 in order.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

[EditionFeature(Feature.CustomerStatements)]
public enum StatementFigureRole { Opening = 1, Gave, Got, Closing }
