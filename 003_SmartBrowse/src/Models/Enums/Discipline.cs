namespace SmartBrowse.Models.Enums;

/// <summary>
/// Discipline a family belongs to (from its category through LibraryDisciplineMap). All is the
/// filter value that matches every discipline; Unknown is a category the map does not know.
/// </summary>
public enum Discipline
{
    All,
    Architecture,
    Structure,
    Mep,
    Generic,
    Annotation,
    Unknown
}
