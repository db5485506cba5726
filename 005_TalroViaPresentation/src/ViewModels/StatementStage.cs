using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <summary>Where the Customers page is in preparing a statement.</summary>
[EditionFeature(Feature.CustomerStatements)]
public enum StatementStage { Choose = 1, Statement }
