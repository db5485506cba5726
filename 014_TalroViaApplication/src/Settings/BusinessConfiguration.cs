using TalroVia.Application.Security;

namespace TalroVia.Application.Settings;

/// <summary>Why a change to the business's branches, locations or registers did or did not go through</summary>
public enum BusinessConfigVerdict
{
    /// <summary>
    /// Numbered from 1, so a zero value is never read as Applied.
    /// </summary>
    Applied = 1,
    NameRequired = 2,
    CodeTaken = 3,
    UnknownBranch = 4,
    UnknownLocation = 5,
    UidTaken = 6,
    /// <summary>
    /// A location still holding stock cannot be changed in the way asked, so this is returned
    /// instead of a general refusal.
    /// </summary>
    HoldsStock = 7,
    /// <summary>
    /// Returned so the business is never left with no location it can sell from.
    /// </summary>
    LastSellableLocation = 8,
    NoChange = 9,
    ConfirmationRequired = 10,
    /// <summary>
    /// Sits apart from NameNotPermitted: the name is set by the licence, not refused for its
    /// wording.
    /// </summary>
    NameFromLicence = 11,
    InTransitLocation = 12,
    UnknownKind = 13,
    NameNotPermitted = 14
}

/// <summary>The kind of shop the business runs</summary>
public enum BusinessType
{
    /// <summary>
    /// The default value (0), so a profile that never set a type reads as Unspecified, not as one
    /// of the shop kinds.
    /// </summary>
    Unspecified = 0,
    Kiryana = 1,
    Pharmacy = 2,
    Apparel = 3,
    Wholesale = 4,
    Restaurant = 5,
    Electronics = 6,
    Hardware = 7,
    General = 8,
    Supermarket = 9,
    Bakery = 10,
    Shoes = 11,
    Computers = 12,
    Appliances = 13,
    Stationery = 14,
    Cosmetics = 15
}

/// <summary>Stores the business's branches</summary>
public interface IBranchStore
{
    /// <summary>
    /// Takes the branch's uid, the same key Location and Register stores list by.
    /// </summary>
    Branch Find(Guid uid);

    IReadOnlyList<Branch> List();

    void Add(Branch branch);

    void Update(Branch branch);
}

/// <summary>Stores the business's own profile</summary>
public interface IBusinessProfileStore
{
    BusinessProfile? Read();

    void Write(BusinessProfile profile);
}

/// <summary>Applies the vocabulary that goes with a kind of shop</summary>
public interface IBusinessTypeVocabulary
{
    Task<VocabularyOutcome> ApplyAsync(UserActor actor, BusinessType type, CancellationToken cancellationToken = default);
}

/// <summary>Stores the locations of a branch</summary>
public interface ILocationStore
{
    Location Find(Guid uid);

    /// <summary>
    /// Lists only the locations of the given branch.
    /// </summary>
    IReadOnlyList<Location> ListOf(Guid branchUid);

    void Add(Location location);

    void Update(Location location);
}

/// <summary>Stores the registers of a branch</summary>
public interface IRegisterStore
{
    Register Find(Guid uid);

    IReadOnlyList<Register> ListOf(Guid branchUid);

    void Add(Register registerRecord);

    void Update(Register registerRecord);
}
