namespace TalroVia.Core.Attributes;

/// <summary>
/// Marks a type as a contract shape: a command a caller sends or the outcome it gets back, whose
/// members are the agreed surface between the layers rather than internal detail.
/// </summary>
[AttributeUsage(
    AttributeTargets.Class | AttributeTargets.Struct,
    AllowMultiple = false,
    Inherited = false)]
public sealed class ContractAttribute : Attribute
{
}
