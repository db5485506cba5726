namespace TalroVia.Application.Network;

/// <summary>A host and the port to reach it on.</summary>
public readonly record struct NetworkEndpoint(string Host, int Port);
