namespace TalroVia.Application.Network;

/// <summary>
/// What this computer does about an order you ask for, named from its
/// instruction: a front PC applies it; a server files it and passes it to the
/// back PC that holds the stock.
/// </summary>
public interface IWriteOwnershipQuery
{
    /// <summary>
    /// Returns the standing itself, whether this computer applies an order or files and forwards
    /// it, rather than a yes or no.
    /// </summary>
    CoordinatorStanding Read();
}
