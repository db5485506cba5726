using System.Collections.Generic;
using System.Linq;
using TalroVia.Domain.Payments;
using TalroVia.Domain.Security;

namespace TalroVia.Application.Security;

/// <summary>
/// Keeps only the fields the <see cref="IPermissionSet"/> permits, in declaration order. The permitted
/// fields are decided once per permission set, and each row is projected from there.
/// </summary>
public sealed class PermittedProjection<TSource>
{
    private readonly DataField<TSource>[] permitted;
    private readonly string[] names;

    public PermittedProjection(IEnumerable<DataField<TSource>> fields, IPermissionSet permissions)
    {
        ArgumentNullException.ThrowIfNull(fields);
        ArgumentNullException.ThrowIfNull(permissions);

        // A field with no required permission is always kept; otherwise it survives only if the
        // set holds that permission, checked once here rather than per row.
        permitted = fields.Where(candidate =>
                candidate.RequiredPermission is null || permissions.Has(candidate.RequiredPermission.Value))
            .ToArray();
        // Names are cached alongside the fields so Fields and each projected row share the same
        // order.
        names = permitted.Select(candidate => candidate.Name).ToArray();
    }

    /// <summary>The permitted field names, in declaration order.</summary>
    public IReadOnlyList<string> Fields => names;

    public PermittedRow Project(TSource row)
    {
        var values = new List<KeyValuePair<string, object?>>();
        // Each row yields one pair per permitted field, even when the value read is null, so every
        // row has the same shape as Fields.
        values.AddRange(permitted.Select(candidate => new KeyValuePair<string, object?>(candidate.Name, candidate.Read(row))));
        return new PermittedRow(values);
    }
}
