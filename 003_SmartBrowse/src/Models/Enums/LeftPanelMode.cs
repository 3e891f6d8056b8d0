/*
 * Two left-panel layouts: folder tree or grouping by discipline.
 */
namespace SmartBrowse.Models.Enums;

public enum LeftPanelMode
{
    Folders,
    Discipline
}
