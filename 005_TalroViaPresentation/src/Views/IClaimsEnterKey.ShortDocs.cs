/*
 * Lets an element report whether it claims the Enter key.
 */
namespace TalroVia.Presentation.Views;

public interface IClaimsEnterKey
{
    bool ClaimsEnter { get; }
}
