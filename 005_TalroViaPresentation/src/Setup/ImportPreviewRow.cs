using System.Collections.Generic;

namespace TalroVia.Presentation.Setup;

/// <summary>One row of a file preview: its cells, and whether it is the heading row.</summary>
public sealed record ImportPreviewRow(IReadOnlyList<string> Cells, bool IsHeader);
