/*
 * Three display layouts; Grid is value zero, the default.
 */
namespace SmartBrowse.Models.Enums;

public enum ViewMode
{
    Grid,
    List,
    Tree
}
