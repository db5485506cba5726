/*
 * Support content density: inline or emphasised.
 */
namespace TalroVia.Presentation.Views;

public enum SupportDensity
{
    Inline = 0,
    Emphasised = 1,
}
