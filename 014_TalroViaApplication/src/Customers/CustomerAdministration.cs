using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Domain.Customers;

namespace TalroVia.Application.Customers;

/// <summary>The authenticated composition behind the customer screens.</summary>
public sealed class CustomerAdministration
{
    /// <summary>Composes the five customer operations and the code-generation pair.</summary>
    /// <param name="customers">The branch's customer row writer-reader.</param>
    /// <param name="groups">The branch's customer-group row writer-reader.</param>
    /// <param name="ids">Mints a new record's identifier.</param>
    /// <param name="audit">Writes the domain activity log.</param>
    /// <param name="branchUid">The branch the customer belongs to.</param>
    /// <param name="registerUid">The device's register, or <see langword="null" /> when not yet registered.</param>
    /// <param name="currency">The branch currency, used to refuse a negative opening account.</param>
    /// <param name="codes">Optional — the branch's transactional code counter; with the scheme service it turns the code-generation pair on.</param>
    /// <param name="settings">Optional — the branch settings service the code scheme reads.</param>
    /// <param name="branchRole">Verifies the stored role at the point of use (the Security lock).</param>
    /// <exception cref="ArgumentNullException">A required collaborator is <see langword="null" />.</exception>
    public CustomerAdministration(
        ICustomerStore customers, ICustomerGroupStore groups, IIdGenerator ids, IAuditWriter audit,
        Guid branchUid, Guid? registerUid, TalroVia.Core.Monetary.Currency currency,
        ICustomerCodeSequenceStore? codes = null, SettingsService? settings = null,
        BranchRoleSource? branchRole = null)
    {
        // Only the four stores and services every operation uses are required; the code counter,
        // settings and role source may be absent and degrade only the features that use them.
        ArgumentNullException.ThrowIfNull(customers);
        ArgumentNullException.ThrowIfNull(groups);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(audit);

        // Create is built without the role source, so it relies on the base guard alone, while
        // Edit, Archive and SaveGroup also check the stored branch role at the point of use.
        Create = new CreateCustomerOperation(customers, groups, ids, audit, branchUid, registerUid, currency);
        Edit = new EditCustomerOperation(customers, groups, ids, audit, branchUid, registerUid, currency, branchRole);
        Archive = new ArchiveCustomerOperation(customers, audit, branchUid, registerUid, branchRole);
        SaveGroup = new SaveCustomerGroupOperation(groups, ids, audit, branchUid, registerUid, branchRole);
        // Reveal takes neither the group store nor the role source; it reads customers and audits
        // the reveal.
        Reveal = new RevealPersonalDataOperation(customers, audit, branchUid, registerUid);

        // Settings is only tested for presence and is not passed to the scheme, so supplying the
        // counter without settings still leaves code generation off.
        CodeScheme = codes is not null && settings is not null ? new CustomerCodeScheme(codes) : null;
        // The scheme exists only when both optional services were given, so GenerateCode is null
        // exactly when CodeScheme is null; IsCodeGenerationComposed reports that.
        GenerateCode = codes is not null && CodeScheme is not null
            ? new GenerateCustomerCodeOperation(customers, codes, CodeScheme, audit, branchUid, registerUid)
            : null;

        // Seeding is always composed, with no audit writer or permission guard, because it runs
        // before anyone has signed in.
        Seeding = new CustomerSeeding(customers, groups, currency);
    }

    /// <summary>Create a customer at Counter.</summary>
    public CreateCustomerOperation Create { get; }

    /// <summary>Edit a customer at Counter — credit limit, credit block and archive are withheld here.</summary>
    public EditCustomerOperation Edit { get; }

    /// <summary>Generate a missing code to carry a draft — null when the scheme service is not composed.</summary>
    public GenerateCustomerCodeOperation? GenerateCode { get; }

    /// <summary>The composed customer-code scheme, absent without it.</summary>
    public CustomerCodeScheme? CodeScheme { get; }

    /// <summary>Whether the code-generation operation was composed.</summary>
    public bool IsCodeGenerationComposed => GenerateCode is not null;

    /// <summary>Reveal a customer's personal data.</summary>
    public RevealPersonalDataOperation Reveal { get; }

    /// <summary>Archive or restore a customer; a permanent walk-in cannot be archived.</summary>
    public ArchiveCustomerOperation Archive { get; }

    /// <summary>Create or replace a customer group.</summary>
    public SaveCustomerGroupOperation SaveGroup { get; }

    /// <summary>First-boot seeding — called before the first SignIn.</summary>
    public CustomerSeeding Seeding { get; }
}
