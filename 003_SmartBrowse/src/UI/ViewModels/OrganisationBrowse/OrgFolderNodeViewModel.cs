/*
 * Represents one node of the organisation folder tree, with a fixed Id and ParentId, an observable
 * name, count, selection and expansion state, and a child collection.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Lordador.UI.Helpers;

namespace SmartBrowse.UI.ViewModels.OrganisationBrowse;

/// <summary>A folder node in the organisation library tree, with its family count.</summary>
public partial class OrgFolderNodeViewModel : ObservableObject
{
    [ObservableProperty] private string _name;
    [ObservableProperty] private int _count;
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private bool _isExpanded = true;

    public OrgFolderNodeViewModel(string id, string name, string parentId)
    {
        Id = id;
        Name = name;
        ParentId = parentId;
    }

    public ObservableCollection<OrgFolderNodeViewModel> Children { get; } = new();

    public string Id { get; }
    public string ParentId { get; }

    public string CountText => string.Format(LocalizationService.GetString("Org_NFamilies"), Count);

    /// <summary>
    /// A null or empty Id marks the root node.
    /// </summary>
    public bool IsRoot => string.IsNullOrEmpty(Id);

    /// <summary>
    /// CountText is computed from Count, so it must be re-raised whenever Count changes.
    /// </summary>
    partial void OnCountChanged(int value) => OnPropertyChanged(nameof(CountText));
}
