using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Settings;

/// <remarks>Edit a branch's name/code — not its uid.</remarks>
public sealed record EditBranch
{
    /// <summary>The branch being edited.</summary>
    public required Guid Uid { get; init; }

    /// <summary>Its new name.</summary>
    public required string Name { get; init; }

    /// <summary>Its new code, if any.</summary>
    public string Code { get; init; } = string.Empty;
}

/// <remarks>A new location — where stock lives — under one branch.</remarks>
public sealed record NewLocation
{
    /// <summary>The branch it belongs to — not the authenticated request's own.</summary>
    public required Guid BranchUid { get; init; }

    /// <summary>What it is called.</summary>
    public required string Name { get; init; }

    /// <summary>The code, if any — unique within its branch.</summary>
    public string Code { get; init; } = string.Empty;

    /// <summary><see cref="LocationKind"/>, as an int.</summary>
    public int Kind { get; init; } = (int)LocationKind.ShopFloor;

    /// <summary>Whether a sale can draw from it directly.</summary>
    public bool IsSellableFrom { get; init; } = true;

    /// <summary>Where it is.</summary>
    public string Address { get; init; } = string.Empty;
}

/// <remarks>Edit a location's name/code/kind/sellable/address — not its
/// uid or its branch, which a location is born in and keeps.</remarks>
public sealed record EditLocation
{
    /// <summary>The location being edited.</summary>
    public required Guid Uid { get; init; }

    /// <summary>Its new name.</summary>
    public required string Name { get; init; }

    /// <summary>Its new code, if any.</summary>
    public string Code { get; init; } = string.Empty;

    /// <summary><see cref="LocationKind"/>, as an int.</summary>
    public int Kind { get; init; } = (int)LocationKind.ShopFloor;

    /// <summary>Whether a sale can draw from it directly.</summary>
    public bool IsSellableFrom { get; init; } = true;

    /// <summary>Where it is.</summary>
    public string Address { get; init; } = string.Empty;
}

/// <remarks>A register under one branch, with which location its sales draw from.</remarks>
public sealed record NewRegister
{
    /// <summary>The branch it belongs to — not the authenticated request's own.</summary>
    public required Guid BranchUid { get; init; }

    /// <summary>What it is called.</summary>
    public required string Name { get; init; }

    /// <summary>The code, if any — unique within its branch.</summary>
    public string Code { get; init; } = string.Empty;

    /// <summary>Which location a sale takes from by default.</summary>
    public Guid? DefaultSellFromUid { get; init; }
}

/// <summary>The settings operations available to one authenticated request.</summary>
public sealed class BusinessConfiguration
{
    /// <summary>Composes each operation from its own dependencies.</summary>
    public BusinessConfiguration(
        IBusinessProfileStore profiles,
        IBranchStore branches,
        ILocationStore locations,
        IRegisterStore registers,
        Inventory.IStockPositionQuery positions,
        IIdGenerator ids,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        BranchRoleSource? branchRole = null)
    {
        // Only these stores are null-checked here, since the operations below keep them without
        // checking; a null one fails at construction, not at first use.
        ArgumentNullException.ThrowIfNull(profiles);
        ArgumentNullException.ThrowIfNull(branches);
        ArgumentNullException.ThrowIfNull(locations);
        ArgumentNullException.ThrowIfNull(positions);
        ArgumentNullException.ThrowIfNull(registers);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(audit);

        // Every operation gets the same request context: branch uid, register uid and optional
        // role source. The uids name the caller's own branch and register, not the branch a
        // command targets.
        SaveProfile = new SaveBusinessProfileOperation(profiles, audit, branchUid, registerUid, branchRole);
        // Each operation is built once per request and exposed as a get-only property, so callers
        // share one instance per kind of change.
        CreateBranch = new CreateBranchOperation(branches, ids, audit, branchUid, registerUid, branchRole);
        UpdateBranch = new UpdateBranchOperation(branches, audit, branchUid, registerUid, branchRole);
        // Location creation takes the branch store as well, so it can look up the branch a new
        // location is placed under.
        CreateLocation = new CreateLocationOperation(branches, locations, ids, audit, branchUid, registerUid, branchRole);
        // Archiving reads stock positions, the only operation here that needs them.
        ArchiveLocation = new ArchiveLocationOperation(locations, positions, audit, branchUid, registerUid, branchRole);
        UpdateLocation = new UpdateLocationOperation(locations, audit, branchUid, registerUid, branchRole);
        // Register creation needs branches, locations and registers together, since a register
        // names both a branch and a default location.
        CreateRegister = new CreateRegisterOperation(branches, locations, registers, ids, audit, branchUid, registerUid, branchRole);
    }

    /// <summary>Sets the shop's profile, and its business type.</summary>
    public SaveBusinessProfileOperation SaveProfile { get; }

    /// <summary>Records a new branch.</summary>
    public CreateBranchOperation CreateBranch { get; }

    /// <summary>Edits a branch's name/code.</summary>
    public UpdateBranchOperation UpdateBranch { get; }

    /// <summary>Adds a location — where stock lives — under a branch.</summary>
    public CreateLocationOperation CreateLocation { get; }

    /// <summary>Archives a location.</summary>
    public ArchiveLocationOperation ArchiveLocation { get; }

    /// <summary>Edits a location's name/code/kind/sellable/address.</summary>
    public UpdateLocationOperation UpdateLocation { get; }

    /// <summary>Adds a register under a branch.</summary>
    public CreateRegisterOperation CreateRegister { get; }
}
