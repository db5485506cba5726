using TalroVia.Core.Auditing;
using TalroVia.Application.Security;
using TalroVia.Application.Sync;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Security;

namespace TalroVia.Application.Customers;

/// <summary>
/// Draws the next customer code out of this machine's per-prefix sequence and returns it.
/// Never writes a customer — the number comes back out for the screen to show.
/// </summary>
public sealed class GenerateCustomerCodeOperation : GuardedOperation<Guid, CustomerCodeOutcome>
{
    private const int MaximumAttempts = 25;
    private readonly ICustomerStore customers;
    private readonly ICustomerCodeSequenceStore sequences;
    private readonly CustomerCodeScheme scheme;

    // Internal constructor: machine services are reached only through the machine's
    // composition root.
    internal GenerateCustomerCodeOperation(ICustomerStore customers, ICustomerCodeSequenceStore sequences,
        CustomerCodeScheme scheme, Core.Auditing.IAuditWriter audit, Guid branchUid, Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        this.customers = customers;
        this.sequences = sequences;
        this.scheme = scheme;
    }

    /// <summary>Creating a customer record is what being issued a number is preparation for.</summary>
    protected override PermissionKey RequiredPermission => Permissions.CustomerCreate;

    /// <summary>A number is a number: nothing from outside originates this operation.</summary>
    protected override OriginationClass Originates => OriginationClass.None;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Customer;

    protected override async Task<CustomerCodeOutcome> ExecuteAsync(UserActor actor, Guid request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        var prefix = scheme.Prefix;
        if (prefix.Length == 0)
        {
            return CustomerCodeOutcome.Refused(CustomerCodeVerdict.NoSchemeConfigured);
        }

        // The retries are capped at MaximumAttempts, so a run of taken numbers ends in a refusal
        // instead of looping indefinitely.
        for (var attempt = 0; attempt < MaximumAttempts; attempt++)
        {
            // Every allocation advances the counter, including the ones later skipped as taken, so
            // a skipped number is consumed and not offered again.
            var issue = sequences.AllocateNext(prefix);
            if (issue.Verdict != SequenceIssueVerdict.Issued)
            {
                // Exhausted carries through as its own verdict, and every other non-issued verdict
                // is reported as NotGranted.
                return CustomerCodeOutcome.Refused(issue.Verdict == SequenceIssueVerdict.Exhausted
                    ? CustomerCodeVerdict.Exhausted
                    : CustomerCodeVerdict.NotGranted);
            }

            var candidate = CustomerCodeFormat.Render(prefix, issue.Value, scheme.Width);
            if (IsTaken(candidate))
            {
                continue;
            }

            // An empty request Guid means no customer exists yet, so the audit entry is written
            // with no entity.
            Guid? entityUid = request == Guid.Empty ? null : request;
            // Only a code that is actually returned gets an audit entry, and the entry is written
            // before the code goes back to the screen.
            await AuditAsync(actor, AuditAction.CustomerCodeIssued, AuditEntityType.Customer, entityUid,
                AuditValue.Absent, AuditValue.FromText(candidate), cancellationToken).ConfigureAwait(false);

            return new CustomerCodeOutcome(CustomerCodeVerdict.Issued, candidate);
        }

        // Every allocated value landed on a code already held. The counter has advanced
        // for every refusal, so the next press does not repeat.
        return CustomerCodeOutcome.Refused(CustomerCodeVerdict.Exhausted);
    }

    /// <summary>
    /// An existing customer, archived ones included, uses the number already.
    /// </summary>
    private bool IsTaken(string code)
    {
        // The search includes archived customers and is capped at 50 results. Matching ignores
        // case, so a code differing only in letter case counts as taken.
        return customers.List(code, true, 50).Any(other =>
            string.Equals(other.Code, code, StringComparison.OrdinalIgnoreCase));
    }
}
