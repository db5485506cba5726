using TalroVia.Application.Catalog;
using TalroVia.Application.Printing;
using TalroVia.Presentation.Receipts;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost
{
    /// <summary>The label-template definition store the quick toolbar action opens.</summary>
    public ILabelTemplateStore LabelTemplates { get; private set; } = default!;

    /// <summary>The label-template assignment store the quick toolbar action opens.</summary>
    public ILabelTemplateAssignmentStore LabelTemplateAssignments { get; private set; } = default!;

    /// <summary>The label-template change operation the label-template picker invokes.</summary>
    public ChangeLabelTemplateOperation ChangeLabelTemplate { get; private set; } = default!;
}
