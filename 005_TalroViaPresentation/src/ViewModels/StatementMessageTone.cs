/*
 * Statement message tones, with Warning implicitly taking 2 after Info's explicit 1.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

[EditionFeature(Feature.CustomerStatements)]
public enum StatementMessageTone { Info = 1, Warning }
