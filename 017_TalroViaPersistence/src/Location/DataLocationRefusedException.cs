namespace TalroVia.Persistence.Location;

/// <summary>The data folder was refused before anything was created on disk: it is reached across the network or synced by a cloud client.</summary>
public sealed class DataLocationRefusedException : Exception
{
    /// <summary>Names the refused folder and why.</summary>
    public DataLocationRefusedException(string folder, DataLocationRefusal refusal)
        : base(FormattableString.Invariant($"The data folder '{folder}' cannot hold the datastore ({refusal})."))
    {
        Folder = folder;
        Refusal = refusal;
    }

    /// <summary>The folder as resolved.</summary>
    public string Folder { get; }

    /// <summary>Why it was refused.</summary>
    public DataLocationRefusal Refusal { get; }
}
