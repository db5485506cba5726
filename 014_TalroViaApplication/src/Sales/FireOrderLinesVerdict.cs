namespace TalroVia.Application.Sales;

/// <summary>Whether <see cref="FireOrderLines.Execute"/> had anything to do.</summary>
public enum FireOrderLinesVerdict
{
    /// <summary>A kitchen had something to make.</summary>
    Fired = 1,

    /// <summary>No line was waiting to be sent. Not an error.</summary>
    NothingToFire = 2
}
