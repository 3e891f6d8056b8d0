/*
 * Wraps a family type record for display. Every property is read from the record on each get, with
 * no change notifications. A count of 0 sets IsZero.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SmartBrowse.Models;

namespace SmartBrowse.UI.ViewModels.Common;
public class TypeRowViewModel : ObservableObject
{
    public TypeRowViewModel(FamilyTypeRecord record)
    {
        Record = record;
    }
    public FamilyTypeRecord Record { get; }
    public string Name => Record.Name;
    public int InstanceCount => Record.InstanceCount;
    public string CountText => $"× {Record.InstanceCount}";
    public bool IsZero => Record.InstanceCount == 0;
}
