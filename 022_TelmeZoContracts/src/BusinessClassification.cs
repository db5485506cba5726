/*
 * Two-value business classification: Lead is value 0, and so the default, and Client is value 1.
 */
namespace TelmeZo.Contracts;

public enum BusinessClassification
{
    Lead,
    Client,
}
