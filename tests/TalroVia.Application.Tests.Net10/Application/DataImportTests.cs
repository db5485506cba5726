/*
 * Runs a supplier import over CSV text with a repeated row, against a sink where nothing exists
 * yet. The test checks that the duplicate is skipped rather than created a second time.
 */
using TalroVia.Application.Interchange;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;

namespace TalroVia.Application.Tests.Application;

public sealed class DataImportTests
{
    /// <summary>
    /// Grants every permission, so only the import logic is under test.
    /// </summary>
    private sealed class Everything : IPermissionSet
    {
        public bool Has(PermissionKey permission) => true;
    }

    private sealed class NoAudit : IAuditWriter
    {
        public void Enqueue(AuditEvent auditEvent) { }

        public Task WriteAsync(AuditEvent auditEvent, CancellationToken cancellationToken = default) => Task.CompletedTask;
    }

    /// <summary>
    /// Reports no existing records and no validation errors, and records the first field of each
    /// created row.
    /// </summary>
    private sealed class EmptyShop : IImportSink
    {
        public List<string> Created { get; } = [];

        public bool Exists(DataClass dataClass, string key) => false;

        public string Validate(DataClass dataClass, IReadOnlyList<string> fields) => string.Empty;

        public Task<string> CreateAsync(UserActor actor, DataClass dataClass, IReadOnlyList<string> fields, CancellationToken cancellationToken = default)
        {
            Created.Add(fields[0]);
            return Task.FromResult(string.Empty);
        }
    }

    [Fact]
    public async Task A_supplier_named_twice_in_one_file_is_created_once()
    {
        var shop = new EmptyShop();
        var import = new ImportDataOperation(DataClass.Suppliers, shop, new NoAudit(), Guid.NewGuid(), null);

        // A header line "name" then the same supplier twice, each line ended with CRLF.
        var outcome = await import.InvokeAsync(new UserActor(Guid.NewGuid(), new Everything()),
            new ImportRequest("name\r\nAcme Traders\r\nAcme Traders\r\n"));

        Assert.Equal(["Acme Traders"], shop.Created);
        Assert.Equal(1, outcome.Result.Created);
        // The repeated row is counted as skipped.
        Assert.Equal(1, outcome.Result.Skipped);
    }
}
