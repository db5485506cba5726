using FluentIcons.Common;

namespace TalroVia.Presentation.Setup;

/// <summary>
/// One informational hint on the client half of the setup choice: a glyph, a short
/// heading and a line of plain text.
/// </summary>
/// <param name="Glyph">The Fluent glyph rendered beside the hint.</param>
/// <param name="Heading">The bold heading line.</param>
/// <param name="Text">The descriptive text shown under the heading.</param>
public sealed record SetupClientNotice(Symbol Glyph, string Heading, string Text);
