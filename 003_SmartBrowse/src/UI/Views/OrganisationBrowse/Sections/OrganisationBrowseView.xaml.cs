/*
 * Turns mouse gestures on family cards and folder-tree nodes into selection changes and
 * drag-and-drop moves, handled by the OrganisationScopeViewModel found in DataContext. A
 * mouse-down on a card or non-root node records the start point and the pending id. A later
 * mouse-move past the system drag threshold starts DoDragDrop, carrying family ids under
 * "orgFamilyIds" or a folder id under "orgFolderId". Drops on a tree node move the payload into
 * that folder, and drops on empty tree space move it to the root, which is represented by an empty
 * folder id. Both drop handlers require scope.CanOrganize before moving anything.
 */
using SmartBrowse.UI.ViewModels.OrganisationBrowse;
using SmartBrowse.UI.ViewModels.DalrebexBrowse;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SmartBrowse.UI.Views.OrganisationBrowse.Sections;

/// <summary>
/// Cloud Organisation page code-behind (drag-drop + theme resources).
/// </summary>
public partial class OrganisationBrowseView : UserControl
{
    /// <summary>
    /// Card drag state: set on mouse-down, and cleared on mouse-up or once a move crosses the drag
    /// threshold.
    /// </summary>
    private Point _cardDragStart;
    private bool _isCardDragPending;
    private string? _pendingCardFamilyId;
    /// <summary>
    /// The pressed card, used at drag start to decide whether the whole selection or only this card
    /// is carried.
    /// </summary>
    private CloudFamilyCardViewModel? _pendingCard;
    /// <summary>
    /// A card whose multi-selection collapses to it on mouse-up, unless a drag starts first and
    /// clears it.
    /// </summary>
    private CloudFamilyCardViewModel? _pendingCollapse;
    /// <summary>
    /// Node drag state, which works the same way as the card fields but for folder nodes.
    /// </summary>
    private Point _nodeDragStart;
    private bool _isNodeDragPending;
    private string? _pendingNodeFolderId;

    public OrganisationBrowseView()
    {
        InitializeComponent();
        // Bundled Inter/JetBrains Mono — same pattern as ManufacturerBrowseView.
        SetResourceReference(System.Windows.Controls.Control.FontFamilyProperty, "FontSans");
    }

    private void OnTreeSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // Only folder-node items update the scope's selection; any other selected item type is
        // ignored.
        if (DataContext is OrganisationScopeViewModel scope && e.NewValue is OrgFolderNodeViewModel node)
        {
            scope.SelectedNode = node;
        }
    }

    private void OnCardMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed) return;
        // Requires a card view model with a non-null Model.Id; without one, the press changes no
        // selection and arms no drag.
        if (FindCardViewModel(sender as UIElement) is not { Model.Id: { } familyId } card) return;
        var scope = DataContext as OrganisationScopeViewModel;

        // Reset on every press so a collapse left over from an earlier press never fires.
        _pendingCollapse = null;
        if (scope is not null)
        {
            var mods = Keyboard.Modifiers;
            // Control is checked first, so Ctrl+Shift+click toggles rather than range-selects.
            if ((mods & ModifierKeys.Control) != 0)
            {
                scope.ToggleSelect(card);
            }
            else if ((mods & ModifierKeys.Shift) != 0)
            {
                scope.RangeSelect(card);
            }
            else if (card.IsSelected && scope.SelectionCount > 1)
            {
                // Plain click on an already-selected item in a multi-selection:
                // collapse on release (not on press) so a group-drag can start first.
                _pendingCollapse = card;
            }
            else
            {
                scope.SingleSelect(card);
            }
        }

        // The drag is armed even after Ctrl or Shift clicks and when no scope is present.
        _pendingCard = card;
        // GetPosition(null) measures relative to the window root, the same frame the move handler
        // compares against.
        _cardDragStart = e.GetPosition(null);
        _isCardDragPending = true;
        _pendingCardFamilyId = card.Model.Id;
    }

    private void OnCardMouseUp(object sender, MouseButtonEventArgs e)
    {
        // A plain click on a selected item (no drag) collapses the multi-selection.
        if (_pendingCollapse is not null)
        {
            (DataContext as OrganisationScopeViewModel)?.SingleSelect(_pendingCollapse);
            _pendingCollapse = null;
        }
        // Releasing the button without crossing the threshold disarms the drag, so a later move
        // cannot start one.
        _isCardDragPending = false;
    }

    private void OnCardMouseMove(object sender, MouseEventArgs e)
    {
        if (!_isCardDragPending || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        // Either axis reaching its threshold starts the drag; for example, with 4-pixel thresholds
        // a move of (3, 2) keeps waiting, while (0, 5) starts it.
        Vector diff = e.GetPosition(null) - _cardDragStart;
        if (Math.Abs(diff.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(diff.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        // Disarmed before DoDragDrop, which blocks until the drop ends, so this drag cannot be
        // restarted; clearing the pending collapse keeps the multi-selection intact after a group
        // drag.
        _isCardDragPending = false;
        _pendingCollapse = null;
        if (string.IsNullOrEmpty(_pendingCardFamilyId)) return;

        // Dragging a card that is part of a multi-selection carries the whole
        // selection; otherwise just that card.
        string[] ids;
        // The whole selection is carried only when the pressed card is still selected and more
        // than one card is selected; for example, a card just Ctrl-toggled off carries only its
        // own id.
        if (DataContext is OrganisationScopeViewModel scope
            && _pendingCard is
            {
                IsSelected: true
            } && scope.SelectionCount > 1)
        {
            ids = scope.CurrentSelectionIds().ToArray();
        }
        else
        {
            ids = [_pendingCardFamilyId];
        }

        // The pressed element is the drag source when it is a UIElement; otherwise the view itself
        // is.
        System.Windows.UIElement? dragRoot = sender as UIElement ?? this;
        var dataObject = new DataObject("orgFamilyIds", ids);
        DragDrop.DoDragDrop(dragRoot, dataObject, DragDropEffects.Move);
    }

    private void OnTrashRowMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Select the row on click (for restore / permanent delete).
        if (sender is FrameworkElement fe && fe.DataContext is TrashItem item &&
            DataContext is OrganisationScopeViewModel scope)
        {
            scope.Trash.Select(item);
        }
    }

    private void OnNodeMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed) return;
        if (sender is not FrameworkElement fe || fe.DataContext is not OrgFolderNodeViewModel node) return;
        // Root nodes cannot be dragged.
        if (node.IsRoot) return;
        _nodeDragStart = e.GetPosition(null);
        _isNodeDragPending = true;
        _pendingNodeFolderId = node.Id;
    }

    private void OnNodeMouseMove(object sender, MouseEventArgs e)
    {
        if (!_isNodeDragPending || e.LeftButton != MouseButtonState.Pressed) return;

        Vector diff = e.GetPosition(null) - _nodeDragStart;
        if (Math.Abs(diff.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(diff.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        _isNodeDragPending = false;
        string? id = _pendingNodeFolderId;
        if (string.IsNullOrEmpty(id)) return;

        System.Windows.UIElement? dragRoot = sender as UIElement ?? this;
        var dataObject = new DataObject("orgFolderId", id);
        DragDrop.DoDragDrop(dragRoot, dataObject, DragDropEffects.Move);
    }

    /// <summary>Drags are accepted only when the user may organize here.</summary>
    private bool CanOrganizeHere =>
        DataContext is OrganisationScopeViewModel scope && scope.CanOrganize;

    private void OnNodeDragOver(object sender, DragEventArgs e)
    {
        // Handled is set so handlers further along the route do not run for this event.
        e.Effects = CanOrganizeHere && (e.Data.GetDataPresent("orgFamilyIds") ||
                                        e.Data.GetDataPresent("orgFolderId"))
            ? DragDropEffects.Move
            : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnNodeDrop(object sender, DragEventArgs e)
    {
        // Handled is set before any check, so even rejected drops stop routing here.
        e.Handled = true;
        if (sender is not FrameworkElement fe || fe.DataContext is not OrgFolderNodeViewModel node) return;
        if (DataContext is not OrganisationScopeViewModel scope || !scope.CanOrganize) return;

        // Dropping on the root node targets the empty folder id, the same as dropping on empty
        // tree space.
        string targetFolderId = node.IsRoot ? string.Empty : node.Id;

        // Family ids take precedence when a payload carries both formats.
        if (e.Data.GetDataPresent("orgFamilyIds"))
        {
            if (e.Data.GetData("orgFamilyIds") is string[] familyIds && familyIds.Length > 0)
            {
                // The move is started without awaiting, so its result and any exception are not
                // observed here.
                _ = scope.MoveFamiliesToFolderAsync(familyIds, targetFolderId);
            }
        }
        else if (e.Data.GetDataPresent("orgFolderId") && e.Data.GetData("orgFolderId") is string folderId && !string.IsNullOrEmpty(folderId))
        {
            _ = scope.MoveFolderToFolderAsync(folderId, targetFolderId);
        }
    }

    private void OnTreeDragOver(object sender, DragEventArgs e)
    {
        // Drops onto an item belong to that item (so moving to root works only on empty space).
        HitTestResult? hit = VisualTreeHelper.HitTest(FolderTree, e.GetPosition(FolderTree));
        // A hit inside a TreeViewItem leaves the event unhandled with effect None, so only empty
        // tree space offers a move to root.
        DependencyObject? over = hit?.VisualHit;
        if (over is not null && FindAncestorOrSelf<TreeViewItem>(over) is not null)
        {
            e.Effects = DragDropEffects.None;
            e.Handled = false;
            return;
        }

        e.Effects = CanOrganizeHere && (e.Data.GetDataPresent("orgFamilyIds") ||
                                        e.Data.GetDataPresent("orgFolderId"))
            ? DragDropEffects.Move
            : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnTreeDrop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        // Reached for drops on empty tree space, which move the payload to the root.
        if (DataContext is not OrganisationScopeViewModel scope || !scope.CanOrganize) return;

        if (e.Data.GetDataPresent("orgFamilyIds"))
        {
            if (e.Data.GetData("orgFamilyIds") is string[] familyIds && familyIds.Length > 0)
            {
                _ = scope.MoveFamiliesToFolderAsync(familyIds, string.Empty);
            }
        }
        else if (e.Data.GetDataPresent("orgFolderId") && e.Data.GetData("orgFolderId") is string folderId && !string.IsNullOrEmpty(folderId))
        {
            _ = scope.MoveFolderToFolderAsync(folderId, string.Empty);
        }
    }

    /// <summary>
    /// Walks up the visual parents from the element; it stops with null at the top or at the first
    /// parent that is not a FrameworkElement.
    /// </summary>
    private static CloudFamilyCardViewModel? FindCardViewModel(UIElement? element)
    {
        for (FrameworkElement? cur = element as FrameworkElement; cur is not null;
             cur = VisualTreeHelper.GetParent(cur) as FrameworkElement)
        {
            if (cur.DataContext is CloudFamilyCardViewModel vm) return vm;
        }
        return null;
    }

    /// <summary>
    /// Checks the object itself before its visual parents, and returns null when no match is found.
    /// </summary>
    private static T? FindAncestorOrSelf<T>(DependencyObject? obj) where T : DependencyObject
    {
        while (obj is not null)
        {
            if (obj is T t)
            {
                return t;
            }
            obj = VisualTreeHelper.GetParent(obj);
        }
        return null;
    }
}
