/*
 * Three product editions with implicit values: Basic 0, Professional 1, Lite 2.
 */
namespace TelmeZo.Contracts;

public enum ProductEdition
{
    Basic,
    Professional,
    Lite,
}
