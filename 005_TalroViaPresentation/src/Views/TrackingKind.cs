namespace TalroVia.Presentation.Views;

/// <remarks>
/// Carried as its own type rather than inferred from which fields are set: a Serial is unique by definition while a Batch's copies can repeat, so
/// legality and duplicate rules differ and must not be guessed from one string field.
/// </remarks>
public enum TrackingKind { None, Expiry, Batch, Serial }
