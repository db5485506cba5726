namespace TalroVia.Persistence.Migrations;

public enum MigrationClassification
{
    /// <summary>
    /// Only two classes exist; anything not Light is Heavy.
    /// </summary>
    Light = 1,
    Heavy = 2,
}
