/*
 * Supplies new Guid identifiers through one injectable method, NewId.
 */
namespace TalroVia.Core.Capabilities;
public interface IIdGenerator
{
    Guid NewId();
}
