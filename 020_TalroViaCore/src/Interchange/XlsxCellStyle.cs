namespace TalroVia.Core.Interchange;

/// <summary>How a written workbook cell looks; <see cref="Xlsx"/> maps each to one cell format.</summary>
public enum XlsxCellStyle
{
    /// <summary>No styling: the sheet's general format.</summary>
    Plain,

    /// <summary>The general format, named where a list sheet asks for nothing special.</summary>
    Default = Plain,

    /// <summary>A column heading: bold on a shaded fill.</summary>
    Header,

    /// <summary>The heading of a column that must be filled: bold on a stronger fill.</summary>
    RequiredHeader,

    /// <summary>The heading of a reporting column: bold italic on a pale fill.</summary>
    NoteHeader,

    /// <summary>A reporting value: italic, wrapped.</summary>
    Note,

    /// <summary>A sentence of instructions: wrapped.</summary>
    BodyText,

    /// <summary>The name of a required field in the rules: bold.</summary>
    FieldName,

    /// <summary>A description cell in the rules table: wrapped, aligned to the top.</summary>
    Description,

    /// <summary>A sample value standing where the shop's units were left out: grey italic.</summary>
    UnitsSample,

    /// <summary>A money figure: grouped, with the sheet's money decimals.</summary>
    Money,

    /// <summary>A whole count: grouped, no decimals.</summary>
    Number,
}
