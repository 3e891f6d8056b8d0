/*
 * Four governance states; declaration order fixes their numeric values.
 */
namespace SmartBrowse.Models.Enums;

public enum GovernanceStatus
{
    Unreviewed,
    Approved,
    Beta,
    Deprecated
}
