/*
 * Mutable row for one family type, holding its name, id, instance count and load state.
 */
namespace SmartBrowse.Models;

public sealed class FamilyTypeRecord
{
    public string Name { get; set; } = string.Empty;
    public long TypeId { get; set; }
    public int InstanceCount { get; set; }
    public bool IsLoadedInRevit { get; set; }
}
