namespace TalroVia.Presentation.ViewModels;

/// <summary>Hands the running session over to the person signing in; true when the hand-over went through.</summary>
public delegate Task<bool> SessionHandOver(Guid incomingUserUid, CancellationToken cancellationToken);
