/*
 * Exposes per-user options as typed properties over UiSettingsStore, where each getter and setter
 * reads or writes one string key on every access, with no caching in this class. Boolean options
 * and the density go through ProductionPreferenceRules in both directions. The four last-used
 * selections are stored as raw strings. The card height is derived from the current density each
 * time it is read.
 */
using Lordador.UI.Helpers;
using Production.Services.Data;

namespace Production.Services
{
    /// <summary>
    /// Per-user preferences, stored as plain strings in the shared UI settings store.
    /// </summary>
    public sealed class ProductionPreferences
    {
        /// <summary>
        /// These key strings are the only link to stored values, so renaming one leaves anything
        /// saved under the old key unread.
        /// </summary>
        public const string KeySyncOnLoad = "production.bcf.syncOnLoad";
        public const string KeyConfirmDelete = "production.bcf.confirmDelete";
        public const string KeySnapCamera = "production.bcf.snapCamera";
        public const string KeyDensity = "production.bcf.density";
        public const string KeyLastOrg = "production.pointage.lastOrg";
        public const string KeyLastEspace = "production.pointage.lastEspace";
        public const string KeyLastProject = "production.pointage.lastProject";
        public const string KeyLastKind = "production.pointage.lastKind";

        public bool SyncOnLoad
        {
            // The stored string and true go to ReadBool. The setter stores WriteBool's string
            // form, so reads and writes stay in one format.
            get => ProductionPreferenceRules.ReadBool(UiSettingsStore.Get(KeySyncOnLoad), true);
            set => UiSettingsStore.Set(KeySyncOnLoad, ProductionPreferenceRules.WriteBool(value));
        }

        public bool ConfirmDelete
        {
            get => ProductionPreferenceRules.ReadBool(UiSettingsStore.Get(KeyConfirmDelete), true);
            set => UiSettingsStore.Set(KeyConfirmDelete, ProductionPreferenceRules.WriteBool(value));
        }

        public bool SnapCamera
        {
            get => ProductionPreferenceRules.ReadBool(UiSettingsStore.Get(KeySnapCamera), true);
            set => UiSettingsStore.Set(KeySnapCamera, ProductionPreferenceRules.WriteBool(value));
        }

        public string Density
        {
            // Density is normalized on read as well as on write, so a value put in the store by
            // other code still comes back in normalized form.
            get => ProductionPreferenceRules.NormalizeDensity(UiSettingsStore.Get(KeyDensity));
            set => UiSettingsStore.Set(KeyDensity, ProductionPreferenceRules.NormalizeDensity(value));
        }

        public string LastOrg
        {
            // A missing key and a null assignment both surface as an empty string, so callers
            // never receive null here.
            get => UiSettingsStore.Get(KeyLastOrg) ?? string.Empty;
            set => UiSettingsStore.Set(KeyLastOrg, value ?? string.Empty);
        }

        public string LastEspace
        {
            get => UiSettingsStore.Get(KeyLastEspace) ?? string.Empty;
            set => UiSettingsStore.Set(KeyLastEspace, value ?? string.Empty);
        }

        public string LastProject
        {
            get => UiSettingsStore.Get(KeyLastProject) ?? string.Empty;
            set => UiSettingsStore.Set(KeyLastProject, value ?? string.Empty);
        }

        public string LastKind
        {
            get => UiSettingsStore.Get(KeyLastKind) ?? string.Empty;
            set => UiSettingsStore.Set(KeyLastKind, value ?? string.Empty);
        }

        /// <summary>Min-height of a subject card for the current density.</summary>
        public double TopicCardMinHeight
            => ProductionPreferenceRules.CardMinHeightFor(Density);
    }
}
