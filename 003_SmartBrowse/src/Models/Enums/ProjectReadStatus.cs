/*
 * Read states of a project; Pending is value zero, the default.
 */
namespace SmartBrowse.Models.Enums;

public enum ProjectReadStatus
{
    Pending,
    Reading,
    Loaded,
    Error
}
