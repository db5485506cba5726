namespace TalroVia.Persistence.Backup;

/// <summary>
/// The outcome of decoding an artifact before it is accepted.
/// </summary>
/// <param name="Verified">Whether the bundle decoded and passed verification.</param>
/// <param name="Detail">The sanitized failure category, or an empty string when verified.</param>
/// <param name="ControlTotals">The versioned control-total serialization read from the manifest; empty when unverified.</param>
/// <param name="SchemaVersion">The schema version the bundle decodes as.</param>
public readonly record struct VerificationResult(bool Verified, string Detail, string ControlTotals, long SchemaVersion);
