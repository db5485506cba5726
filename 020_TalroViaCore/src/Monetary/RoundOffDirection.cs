namespace TalroVia.Core.Monetary;

/// <summary>Which way an amount off the round-off step moves onto it.</summary>
public enum RoundOffDirection
{
    /// <summary>To the nearer step; a half is settled by the <see cref="RoundingMode"/> in force.</summary>
    Nearest = 0,

    /// <summary>Toward zero: the step at or below the amount's size.</summary>
    Down,

    /// <summary>Away from zero: the step at or above the amount's size.</summary>
    Up,
}
