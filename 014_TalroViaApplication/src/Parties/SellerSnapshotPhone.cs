namespace TalroVia.Application.Parties;

/// <summary>One phone of a seller snapshot.</summary>
public readonly record struct SellerSnapshotPhone(string Typed, string Canonical, bool IsPrimary);
