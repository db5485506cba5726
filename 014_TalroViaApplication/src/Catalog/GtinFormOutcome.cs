namespace TalroVia.Application.Catalog;

/// <summary>What a typed barcode's other GTIN forms found in the catalogue.</summary>
public enum GtinFormOutcome
{
    /// <summary>No other form of the code is held.</summary>
    NoMatch,

    /// <summary>Exactly one product holds another form of the code.</summary>
    One,

    /// <summary>Several products hold other forms of the code.</summary>
    Several,
}
