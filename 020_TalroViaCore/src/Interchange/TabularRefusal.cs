namespace TalroVia.Core.Interchange;

/// <summary>Why a workbook or CSV file was not read; <see cref="None"/> when it was.</summary>
public enum TabularRefusal
{
    /// <summary>The file was read.</summary>
    None,

    /// <summary>Neither <c>.xlsx</c> nor <c>.csv</c>.</summary>
    Unsupported,

    /// <summary>Empty, or damaged past reading.</summary>
    Unreadable,

    /// <summary>An <c>.xlsx</c> name on something that is not a workbook package.</summary>
    NotWorkbook,

    /// <summary>Over a size limit: the file's bytes, what it expands to, or its cells.</summary>
    TooLarge,

    /// <summary>More rows than <see cref="TabularFile.MaximumRows"/>.</summary>
    TooManyRows,

    /// <summary>A row wider than <see cref="TabularFile.MaximumColumns"/>.</summary>
    TooManyColumns,
}
