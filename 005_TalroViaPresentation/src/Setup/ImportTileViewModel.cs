using TalroVia.Application.Interchange;

namespace TalroVia.Presentation.Setup;

/// <summary>One list the Import/Export page offers to import or export: its data class, glyph, name and one-line description.</summary>
public sealed record ImportTileViewModel(DataClass Class, FluentIcons.Common.Symbol Glyph, string Name, string Line);
