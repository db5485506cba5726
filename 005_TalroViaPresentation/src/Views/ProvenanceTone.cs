namespace TalroVia.Presentation.Views;

/// <summary>
/// Whether a record's source marks are all present — and nothing else. Holding back part of a historic record is the
/// record's business ("Other"), never this one: the strip speaks for marks and marks only.
/// </summary>
public enum ProvenanceTone { Complete, Incomplete }
