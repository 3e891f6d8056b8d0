/*
 * Five sort orders; NameAZ is value zero, the default.
 */
namespace SmartBrowse.Models.Enums;

public enum SortMode
{
    NameAZ,
    InstanceCount,
    Category,
    TypeCount,
    RecentlyAdded
}
