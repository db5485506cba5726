namespace TalroVia.Core.Idempotency;

/// <summary>Why <see cref="FinalisationAdmission.Decide"/> refused a finalisation.</summary>
public enum FinalisationRefusal
{
    /// <summary>No operation was ever opened under the key, or its commit rolled back.</summary>
    KeyNeverOpened,

    /// <summary>The operation under the key was abandoned.</summary>
    KeyAbandoned,
}
