using System.Collections.Generic;
using System.Linq;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Printing;

/// <summary>
/// A traded-in device as printed: one identifying code with its kind, the agreed value, and
/// optional unit facts copied at finalisation.
/// </summary>
public readonly record struct FinalisedTradeIn(
    string ProductName,
    DeviceCodeKind CodeKind,
    string Code,
    DeviceCondition? Condition,
    Money Value,
    UnitFactsCopy? Facts = null)
{
    public static UnitFactsCopy? FactsForPaper(UnitFactsCopy copy)
    {
        ArgumentNullException.ThrowIfNull(copy);
        // An empty facts copy becomes null so the paper prints no facts block.
        return copy.IsEmpty ? null : copy;
    }

    /// <summary>
    /// The owner of any one code identifies the reversed item — every lineage
    /// invariant makes a code owned by exactly one.
    /// Device precedence when several are present — operators much more often
    /// recognise the IMEI — else the first code.
    /// </summary>
    public static (DeviceCodeKind Kind, string Code) OneCodeOf(
        IEnumerable<DeviceCode> codes)
    {
        ArgumentNullException.ThrowIfNull(codes);
        var list = codes.ToList();
        // IMEI is looked for before serial, whatever order the codes arrive in.
        foreach (var kind in new[] { DeviceCodeKind.Imei, DeviceCodeKind.SerialNumber })
        {
            foreach (var code in list)
            {
                if (code.Kind == kind)
                {
                    return (kind, code.Code);
                }
            }
        }
        // With no codes at all this yields Serial with an empty code, never an exception.
        return list.Count > 0
            ? (list[0].Kind, list[0].Code)
            : (DeviceCodeKind.SerialNumber, string.Empty);
    }
}
