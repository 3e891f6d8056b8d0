using CommunityToolkit.Mvvm.ComponentModel;
using SmartBrowse.Infrastructure;

namespace SmartBrowse.UI.ViewModels.OrganisationBrowse;

/// <summary>
/// view-model des préférences connectées (panneau réglages bureau). Lit/écrit les
/// préférences existantes via les persisteurs locaux du plugin (`PlacementPreferences`
/// pose Revit-famille — NE PAS refondre ; `OrganisationPreferences`
/// option). Trois préférences.
/// </summary>
public partial class SettingsSectionViewModel : ObservableObject
{
    private readonly OrganisationScopeViewModel? _browse;

    /// <summary>
    /// Parameterless form leaves _browse null, so changing the deprecated option only persists the
    /// value without refreshing a view.
    /// </summary>
    public SettingsSectionViewModel() { }

    public SettingsSectionViewModel(OrganisationScopeViewModel browse)
        => _browse = browse;

    /// <summary>
    /// Toggle « charger dans le projet après Télécharger ». Lié côté XAML à Mode=TwoWay.
    /// Écriture immédiate sur le persisteur local.
    /// </summary>
    public bool PlaceAfterDownload
    {
        get => PlacementPreferences.PlaceAfterDownload;
        set
        {
            // Skips writing and notifying when the value is unchanged, so a TwoWay binding echo
            // does not rewrite the stored preference.
            if (value == PlacementPreferences.PlaceAfterDownload) return;
            PlacementPreferences.PlaceAfterDownload = value;
            // Getter reads the store every time; an outside change to the same preference is not
            // announced here.
            OnPropertyChanged();
        }
    }

    /// <summary>Confirmation avant suppression d'un dossier Organisation.</summary>
    public bool ConfirmBeforeDeleteFolder
    {
        get => OrganisationPreferences.ConfirmBeforeDeleteFolder;
        set
        {
            if (value == OrganisationPreferences.ConfirmBeforeDeleteFolder) return;
            OrganisationPreferences.ConfirmBeforeDeleteFolder = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Masquer les familles marquées obsolète (public.families.deprecated) côté
    /// vue utilisateur. Fittings et isolateurs conservés. Recalcul local immédiat.
    /// </summary>
    public bool HideDeprecatedFamilies
    {
        get => OrganisationPreferences.HideDeprecatedFamilies;
        set
        {
            if (value == OrganisationPreferences.HideDeprecatedFamilies) return;
            OrganisationPreferences.HideDeprecatedFamilies = value;
            OnPropertyChanged();
            // Called after the store is updated so the browse view filters using the new value.
            _browse?.RefreshDeprecatedVisibility();
        }
    }
}
