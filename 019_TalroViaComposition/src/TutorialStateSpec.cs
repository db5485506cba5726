/*
 * Loads a tutorial state from a file on disk or from a JSON resource embedded in the assembly and
 * deserializes it with strict options. It stamps the result with a SHA-256 hash of the raw bytes
 * and the place it came from, then validates it. Load picks the source and hands the bytes to
 * Parse, which deserializes, stamps and calls Validate. Validate walks each list in a fixed order
 * and throws TutorialStateException at the first entry that breaks a rule, naming that entry by
 * its JSON path. The stamped name and hash later form the marker text built by MarkerPrefix and
 * MarkerFor.
 */
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalroVia.Composition;

/// <summary>
/// One tutorial state as a file: the end-of-book store a reader lands in after a chapter,
/// described rather than numbered.
/// </summary>
public sealed record TutorialStateSpec
{
    /// <summary>The only version this build reads.</summary>
    public const int SupportedVersion = 1;

    /// <summary>The states shipped with this build.</summary>
    public static IReadOnlyList<string> ShippedNames { get; } = ["grocery-17", "grocery-minimal"];

    /// <summary>
    /// CamelCase naming maps JSON keys such as "moneyAccounts" onto these properties. Comments and
    /// trailing commas are accepted, but Disallow makes any unknown key a JsonException, so a
    /// misspelt key fails the load instead of being dropped.
    /// </summary>
    private static readonly JsonSerializerOptions ReadOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };

    public int Version { get; init; }

    public string Name { get; init; } = string.Empty;

    public string Description { get; init; } = string.Empty;

    public List<TutorialAccount> MoneyAccounts { get; init; } = [];

    public List<TutorialCustomer> Customers { get; init; } = [];

    public List<TutorialSupplier> Suppliers { get; init; } = [];

    public List<TutorialSale> Sales { get; init; } = [];

    public List<TutorialReturn> Returns { get; init; } = [];

    public List<TutorialCustomerPayment> CustomerPayments { get; init; } = [];

    public List<TutorialPurchase> Purchases { get; init; } = [];

    public List<TutorialSupplierPayment> SupplierPayments { get; init; } = [];

    public List<TutorialExpense> Expenses { get; init; } = [];

    /// <summary>SHA-256 of the file's bytes; the marker carries it.</summary>
    [JsonIgnore]
    public string Hash { get; init; } = string.Empty;

    /// <summary>Where it was read from, for the error a reader sees when a file doesn't fit.</summary>
    [JsonIgnore]
    public string Source { get; init; } = string.Empty;

    /// <summary>
    /// Loads a state from a file on disk, or a built-in state by the name a reader would give it.
    /// </summary>
    /// <param name="pathOrName">A file on disk, or a built-in state name.</param>
    public static TutorialStateSpec Load(string pathOrName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pathOrName);
        // Trimming lets " grocery-17 " find both a file and a resource by the same text.
        var value = pathOrName.Trim();

        // An existing file takes precedence over a built-in name of the same text. Its full path
        // becomes Source, so errors name the absolute file.
        if (File.Exists(value))
            return Parse(File.ReadAllBytes(value), Path.GetFullPath(value));

        // A rooted value or one with either slash is treated only as a path. If no such file
        // exists, no resource lookup is tried and the error below is thrown.
        var looksLikePath = Path.IsPathRooted(value) || value.Contains('\\', StringComparison.Ordinal)
            || value.Contains('/', StringComparison.Ordinal);

        if (!looksLikePath)
        {
            // Strips a ".json" suffix in any case, so "grocery-17.JSON" becomes "grocery-17" and
            // maps to the resource "TalroVia.Composition.TutorialStates.grocery-17.json".
            var name = value.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? value[..^5] : value;
            var resource = ResourceName(name);
            var embedded = typeof(TutorialStateSpec).Assembly.GetManifestResourceStream(resource);
            if (embedded is not null)
            {
                // Copies the resource into memory because Parse needs the whole byte array, both
                // for deserializing and for hashing.
                using (embedded)
                using (var buffer = new MemoryStream())
                {
                    embedded.CopyTo(buffer);
                    return Parse(buffer.ToArray(), $"built-in state '{name}'");
                }
            }
        }

        // Reached when the value is a missing path or an unknown name. The message lists
        // ShippedNames.
        throw new TutorialStateException(string.Create(CultureInfo.InvariantCulture,
            $"'{value}' is neither an existing file nor a built-in tutorial state; the built-in names are {string.Join(", ", ShippedNames)}."));
    }

    public static TutorialStateSpec Parse(byte[] json, string source)
    {
        ArgumentNullException.ThrowIfNull(json);
        TutorialStateSpec? value;
        try
        {
            // A JSON document whose root is the literal null deserializes to null rather than
            // throwing. That case is handled below.
            value = JsonSerializer.Deserialize<TutorialStateSpec>(json, ReadOptions);
        }
        catch (JsonException exception)
        {
            // Only the message is kept, prefixed with the source. The JsonException itself is not
            // attached as the inner exception.
            throw new TutorialStateException(string.Create(CultureInfo.InvariantCulture, $"{source}: {exception.Message}"));
        }
        if (value is null)
            throw new TutorialStateException(string.Create(CultureInfo.InvariantCulture, $"{source}: the file is empty."));

        // Hashes the exact bytes read, so even a change to whitespace or comments alters Hash. The
        // with-copy carries Source, which lets the Fail messages in Validate name the file.
        var stamped = value with { Hash = Convert.ToHexString(SHA256.HashData(json)), Source = source };
        stamped.Validate();
        return stamped;
    }

    private static string ResourceName(string name)
        => $"TalroVia.Composition.TutorialStates.{name}.json";

    /// <summary>States shipped inside the binary, by name.</summary>
    public static IReadOnlyList<string> EmbeddedNames()
        => [.. typeof(TutorialStateSpec).Assembly.GetManifestResourceNames()
            .Where(name => name.StartsWith("TalroVia.Composition.TutorialStates.", StringComparison.Ordinal)
                && name.EndsWith(".json", StringComparison.Ordinal))
            .Select(name => name[("TalroVia.Composition.TutorialStates.".Length)..^".json".Length])
            .Order(StringComparer.Ordinal)];

    /// <summary>
    /// Stops at the first problem, so a file with several faults reports one per load. Sections run
    /// in order: version and name, accounts, customers, suppliers, sales, returns, customer
    /// payments, purchases, supplier payments, expenses.
    /// </summary>
    private void Validate()
    {
        if (Version != SupportedVersion)
            throw Fail("version", string.Create(CultureInfo.InvariantCulture, $"must be {SupportedVersion}, found {Version}"));
        // Name is written into the space-separated marker, and this set keeps spaces and '=' out
        // of it.
        if (string.IsNullOrWhiteSpace(Name) || Name.Any(character =>
            !char.IsAsciiLetterOrDigit(character) && character is not ('-' or '_' or '.')))
            throw Fail("name", "must be letters, digits, '-', '_' or '.' only");

        // position supplies the JSON index in messages, for example "moneyAccounts[2].kind".
        var position = 0;
        foreach (var account in MoneyAccounts)
        {
            RequireText($"moneyAccounts[{position}].name", account.Name);
            RequireKind($"moneyAccounts[{position}].kind", account.Kind);
            RequireNotNegative($"moneyAccounts[{position}].opening", account.Opening);
            position++;
        }

        position = 0;
        foreach (var customer in Customers)
        {
            RequireText($"customers[{position}].name", customer.Name);
            RequireNotNegative($"customers[{position}].creditLimit", customer.CreditLimit);
            position++;
        }
        // Runs after each name passed RequireText, so no name reaching RequireUnique is null or
        // blank.
        RequireUnique("customers", Customers.Select(each => each.Name));

        position = 0;
        foreach (var supplier in Suppliers)
        {
            RequireText($"suppliers[{position}].name", supplier.Name);
            position++;
        }
        RequireUnique("suppliers", Suppliers.Select(each => each.Name));

        position = 0;
        foreach (var sale in Sales)
        {
            var where = $"sales[{position}]";
            RequireText($"{where}.ref", sale.Ref);
            // Unlike the state name, a sale ref may not contain '.'.
            if (sale.Ref.Any(character => !char.IsAsciiLetterOrDigit(character) && character is not ('-' or '_')))
                throw Fail($"{where}.ref", "must be letters, digits, '-' or '_' only");
            RequireLines($"{where}.lines", sale.Lines.Select(line => (line.Product, line.Qty)).ToList());
            if (sale.Pay.Count == 0)
                throw Fail($"{where}.pay", "needs at least one tender");
            for (var tender = 0; tender < sale.Pay.Count; tender++)
            {
                RequireText($"{where}.pay[{tender}].method", sale.Pay[tender].Method);
                // Only the last tender may omit Amount. For example, [{cash, 5}, {card}] passes,
                // but [{card}, {cash, 5}] fails at pay[0].amount.
                if (sale.Pay[tender].Amount is null && tender != sale.Pay.Count - 1)
                    throw Fail($"{where}.pay[{tender}].amount",
                        "may be left out only on the last tender (it takes what is left)");
                // A given amount must be above zero; zero and negatives are rejected.
                if (sale.Pay[tender].Amount is { } tendered)
                    if (tendered <= 0)
                        throw Fail($"{where}.pay[{tender}].amount", "must be above zero");
            }
            position++;
        }
        // Refs are compared ignoring case and surrounding spaces, so "S-1" and "s-1" clash.
        RequireUnique("sales[].ref", Sales.Select(each => each.Ref));

        position = 0;
        foreach (var giveBack in Returns)
        {
            var where = $"returns[{position}]";
            RequireText($"{where}.sale", giveBack.Sale);
            // Matches refs ignoring case against all sales in this file. Sales are fully validated
            // before this loop runs.
            if (!Sales.Any(sale => string.Equals(sale.Ref, giveBack.Sale, StringComparison.OrdinalIgnoreCase)))
                throw Fail($"{where}.sale",
                    $"'{giveBack.Sale}' is not the ref of a sale in this file");
            RequireLines($"{where}.lines", giveBack.Lines.Select(line => (line.Product, line.Qty)).ToList());
            position++;
        }

        position = 0;
        foreach (var payment in CustomerPayments)
        {
            var where = $"customerPayments[{position}]";
            RequireText($"{where}.customer", payment.Customer);
            RequirePositive($"{where}.amount", payment.Amount);
            RequireText($"{where}.into", payment.Into);
            position++;
        }

        position = 0;
        foreach (var purchase in Purchases)
        {
            var where = $"purchases[{position}]";
            RequireText($"{where}.supplier", purchase.Supplier);
            RequireLines($"{where}.lines", purchase.Lines.Select(line => (line.Product, line.Qty)).ToList());
            RequireNotNegative($"{where}.paid", purchase.Paid);
            for (var line = 0; line < purchase.Lines.Count; line++)
                RequirePositive($"{where}.lines[{line}].cost", purchase.Lines[line].Cost);
            // PaidFrom is required only when something was paid, so Paid of 0 may leave it blank.
            if (purchase.Paid > 0)
                RequireText($"{where}.paidFrom", purchase.PaidFrom);
            position++;
        }

        position = 0;
        foreach (var payment in SupplierPayments)
        {
            var where = $"supplierPayments[{position}]";
            RequireText($"{where}.supplier", payment.Supplier);
            RequirePositive($"{where}.amount", payment.Amount);
            RequireText($"{where}.from", payment.From);
            position++;
        }

        position = 0;
        foreach (var expense in Expenses)
        {
            var where = $"expenses[{position}]";
            RequireText($"{where}.category", expense.Category);
            RequirePositive($"{where}.amount", expense.Amount);
            RequireText($"{where}.from", expense.From);
            position++;
        }
    }

    /// <summary>
    /// Builds messages such as "built-in state 'grocery-17': sales[0].pay needs at least one
    /// tender." The caller throws the result.
    /// </summary>
    private TutorialStateException Fail(string entry, string problem)
        => new(string.Create(CultureInfo.InvariantCulture, $"{Source}: {entry} {problem}."));

    private void RequireText(string entry, string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw Fail(entry, "is required");
    }

    private void RequirePositive(string entry, decimal value)
    {
        if (value <= 0)
            throw Fail(entry, "must be above zero");
    }

    private void RequireNotNegative(string entry, decimal value)
    {
        if (value < 0)
            throw Fail(entry, "must not be negative");
    }

    private void RequireKind(string entry, string value)
    {
        if (!TutorialAccount.Kinds.Contains(value, StringComparer.OrdinalIgnoreCase))
            throw Fail(entry, $"'{value}' is not one of {string.Join(", ", TutorialAccount.Kinds)}");
    }

    /// <summary>
    /// Groups trimmed names ignoring case, so "Corner Shop" and "corner shop " count as the same.
    /// The first group with two or more members is reported using its key.
    /// </summary>
    private void RequireUnique(string entry, IEnumerable<string> names)
    {
        var duplicate = names.GroupBy(name => name.Trim(), StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => group.Count() > 1)?.Key;
        if (duplicate is not null)
            throw Fail(entry, $"names '{duplicate}' twice");
    }

    /// <summary>
    /// Takes (Product, Qty) pairs so that sales, returns and purchases share one check. This yields
    /// paths like "purchases[1].lines[0].qty".
    /// </summary>
    private void RequireLines(string entry, List<(string Product, decimal Qty)> lines)
    {
        if (lines.Count == 0)
            throw Fail(entry, "needs at least one line");
        for (var position = 0; position < lines.Count; position++)
        {
            RequireText($"{entry}[{position}].product", lines[position].Product);
            RequirePositive($"{entry}[{position}].qty", lines[position].Qty);
        }
    }

    /// <summary>
    /// Yields text like "tutorial-state name=grocery-17 hash=" followed by 64 uppercase hex digits
    /// from Convert.ToHexString.
    /// </summary>
    internal string MarkerPrefix
        => string.Create(CultureInfo.InvariantCulture, $"tutorial-state name={Name} hash={Hash}");

    /// <summary>
    /// Appends progress to the prefix, for example "... step=3 of=5".
    /// </summary>
    internal string MarkerFor(int step, int total)
        => string.Create(CultureInfo.InvariantCulture, $"{MarkerPrefix} step={step} of={total}");
}

/// <summary>A state file that can't be read or applied.</summary>
public sealed class TutorialStateException : Exception
{
    public TutorialStateException()
    {
    }

    public TutorialStateException(string message)
        : base(message)
    {
    }

    public TutorialStateException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

/// <summary>
/// A money account in a state file. Validate requires its name, a kind from Kinds compared ignoring
/// case, and an opening balance of zero or more.
/// </summary>
public sealed record TutorialAccount
{
    /// <summary>The kinds a money account can be.</summary>
    public static readonly string[] Kinds = ["bank", "wallet", "other"];

    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// An account whose JSON omits kind becomes a bank account.
    /// </summary>
    public string Kind { get; init; } = "bank";

    public decimal Opening { get; init; }
}
