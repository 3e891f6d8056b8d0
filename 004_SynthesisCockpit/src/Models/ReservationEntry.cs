/*
 * Holds one reserved opening as a WPF-bindable object that Newtonsoft.Json reads from and writes
 * to .sync.json. Members marked JsonProperty are persisted, and JsonIgnore members (server copies,
 * freshness, colours, initials, avatars, loan state) live only in memory. Most setters skip equal
 * values, then raise PropertyChanged for themselves and for the read-only properties computed from
 * them. Changing host type, shape or a dimension reruns RecalculateAiSol, which derives AiSolM
 * from ElevationFromLevel. After reading, MigrateFromLegacy fills CoordStatus from the old syn_*
 * flags, and callers that replace or edit Status must call RaiseStatusChanged for the status
 * labels to refresh.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Lordador.UI.Helpers;
using SynthesisCockpit.Services.Cloud;
using SynthesisCockpit.Services.Cloud.Logic;
using SynthesisCockpit.Services.Freshness;

namespace SynthesisCockpit.Models;

/// <summary>
/// Un élément réservé (trou / fourreau). Sérialisé tel quel dans les fichiers .sync.json.
/// </summary>
public class ReservationEntry : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName supplies the calling property's own name; setters pass explicit names with
    /// nameof for derived properties that have no setter of their own.
    /// </summary>
    private void Notify([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    [JsonProperty("uid")]
    public string Uid { get; set; } = null!;

    private string _number = null!;   // ex "385"
    [JsonProperty("number")]
    public string Number
    {
        get => _number;
        // DisplayId is built from Lot and Number, so changing either one also raises DisplayId;
        // the Lot setter below does the same.
        set { if (_number == value) return; _number = value; Notify(); Notify(nameof(DisplayId)); }
    }

    private string _lot = null!;      // ex "01"
    [JsonProperty("lot")]
    public string Lot
    {
        get => _lot;
        set { if (_lot == value) return; _lot = value; Notify(); Notify(nameof(DisplayId)); }
    }

    [JsonProperty("level")]
    public string Level { get; set; } = null!;

    private string? _gridRef;
    [JsonProperty("grid_ref")]
    public string? GridRef
    {
        get => _gridRef;
        set { if (_gridRef == value) return; _gridRef = value; Notify(); }
    }

    [JsonProperty("level_elevation_m")]
    public double? LevelElevation { get; set; }

    private string? _hostType;
    [JsonProperty("host_type")]
    public string? HostType
    {
        get => _hostType;
        // Host type feeds RecalculateAiSol, where "Dalle" turns off the half-dimension
        // subtraction, so a host change must trigger a recompute.
        set { if (_hostType == value) return; _hostType = value; Notify(); RecalculateAiSol(); }
    }

    // Revit host designation — display only. NOT persisted to .sync.json.
    private string? _hostName;
    [JsonIgnore]
    public string? HostName
    {
        get => _hostName;
        set { if (_hostName == value) return; _hostName = value; Notify(); }
    }

    // Raw shape: "cylinder" (Ø) | "rectangle" (W × H) | null.
    private string? _shape = "rectangle";
    /// <summary>
    /// An instance created in code starts as "rectangle". Any value other than "cylinder",
    /// including null, takes the width/height branch in DisplayDimension and the height branch in
    /// RecalculateAiSol.
    /// </summary>
    [JsonProperty("shape")]
    public string? Shape
    {
        get => _shape;
        set { if (_shape == value) return; _shape = value; Notify(); Notify(nameof(DisplayDimension)); RecalculateAiSol(); }
    }

    private double? _widthCm;
    [JsonProperty("width_cm")]
    public double? WidthCm
    {
        get => _widthCm;
        // Width and height are in centimetres, and the diameter below is in millimetres.
        // RecalculateAiSol converts each to metres, so keep these units when filling the fields.
        set { if (_widthCm == value) return; _widthCm = value; Notify(); Notify(nameof(DisplayDimension)); RecalculateAiSol(); }
    }

    private double? _heightCm;
    [JsonProperty("height_cm")]
    public double? HeightCm
    {
        get => _heightCm;
        set { if (_heightCm == value) return; _heightCm = value; Notify(); Notify(nameof(DisplayDimension)); RecalculateAiSol(); }
    }

    private double? _diameterMm;
    [JsonProperty("diameter_mm")]
    public double? DiameterMm
    {
        get => _diameterMm;
        set { if (_diameterMm == value) return; _diameterMm = value; Notify(); Notify(nameof(DisplayDimension)); RecalculateAiSol(); }
    }

    // Σ AI±va (m). Recalculé depuis ElevationFromLevel moins la demi-dimension de la réservation
    // (sauf Dalle, où la côte est reprise telle quelle).
    private double? _aiSolM;
    /// <summary>
    /// RecalculateAiSol writes through this setter, so a recompute reaches the UI. A value set
    /// directly is replaced the next time a geometry setter runs while ElevationFromLevel is set.
    /// ElevationFromLevel is a plain auto-property, so changing it alone does not update AiSolM.
    /// </summary>
    [JsonProperty("ai_sol_m")]
    public double? AiSolM
    {
        get => _aiSolM;
        set { if (_aiSolM == value) return; _aiSolM = value; Notify(); }
    }

    // Côte de coupe (m) depuis le niveau ; pilote Σ AI±va.
    [JsonProperty("elevation_from_level")]
    public double? ElevationFromLevel { get; set; }

    // NGF absolu calculé.
    [JsonProperty("ai_ngf")]
    public double? AiNgf { get; set; }

    [JsonProperty("origin_xyz")]
    public double[]? OriginXyz { get; set; }

    // Previous position, distinct from OriginXyz.
    [JsonProperty("previous_origin_xyz")]
    public double[]? PreviousOriginXyz { get; set; }

    // Host normal — persisted into .sync.json.
    [JsonProperty("normal_xyz")]
    public double[]? NormalXyz { get; set; }

    /// <summary>
    /// Non-nullable: a file without revit_element_id leaves 0 here, and the same holds for
    /// HostElementId below.
    /// </summary>
    [JsonProperty("revit_element_id")]
    public long RevitElementId { get; set; }

    [JsonProperty("revit_unique_id")]
    public string? RevitUniqueId { get; set; }

    [JsonProperty("host_element_id")]
    public long HostElementId { get; set; }

    // Document the host belongs to in a multi-document project; omitted from JSON when null.
    [JsonProperty("author_doc_id", NullValueHandling = NullValueHandling.Ignore)]
    public string? AuthorDocId { get; set; }

    // ── Valeurs serveur (non sérialisées) ──
    [JsonIgnore]
    public double[]? ServerOriginXyz;

    /// <summary>
    /// Like ServerOriginXyz, these Server* members are plain public fields. Assigning them raises
    /// no PropertyChanged, and JsonIgnore keeps them out of .sync.json.
    /// </summary>
    [JsonIgnore]
    public double? ServerWidthCm;

    [JsonIgnore]
    public double? ServerHeightCm;

    [JsonIgnore]
    public double? ServerDiameterMm;

    [JsonIgnore]
    public string? ServerNumber;

    [JsonIgnore]
    public string? ServerLevel;

    [JsonIgnore]
    public string? ServerHostType;

    [JsonIgnore]
    public string? ServerShape;

    [JsonIgnore]
    public string? ServerGridRef;

    [JsonIgnore]
    public double? ServerBottomMm;

    [JsonIgnore]
    public string? ServerHostName;

    [JsonIgnore]
    public string? ServerAuthorDocTitle;

    // ── Indicateur de cohérence .sync.json ↔ Revit (IFreshnessService) ──
    // Transitoire, jamais sérialisé.
    private FreshnessState _freshness;
    [JsonIgnore]
    public FreshnessState Freshness
    {
        get => _freshness;
        set
        {
            if (_freshness == value) return;
            _freshness = value;
            // HasFreshnessWarning and IsFreshnessUnverifiable are computed from _freshness, so
            // they are raised here; they have no setters that could do it.
            Notify(nameof(Freshness));
            Notify(nameof(HasFreshnessWarning));
            Notify(nameof(IsFreshnessUnverifiable));
        }
    }

    // Alerte pour les états Divergent / Missing ; info neutre pour Unverifiable.
    [JsonIgnore]
    public bool HasFreshnessWarning => _freshness == FreshnessState.Divergent || _freshness == FreshnessState.Missing;

    /// <summary>
    /// Unverifiable is kept apart from the warning states: it gets its own flag, and
    /// HasFreshnessWarning is false for it.
    /// </summary>
    [JsonIgnore]
    public bool IsFreshnessUnverifiable => _freshness == FreshnessState.Unverifiable;

    private string? _freshnessTooltip;
    [JsonIgnore]
    public string? FreshnessTooltip
    {
        get => _freshnessTooltip;
        set { if (_freshnessTooltip == value) return; _freshnessTooltip = value; Notify(nameof(FreshnessTooltip)); }
    }

    /// <summary>
    /// Replacing Status or editing its fields raises nothing. Call RaiseStatusChanged afterwards.
    /// Readers below use Status?. so that a null from "tri_status": null does not throw.
    /// </summary>
    [JsonProperty("tri_status")]
    public TriStatus Status { get; set; } = new();

    [JsonProperty("ownership")]
    public OwnershipInfo Ownership { get; set; } = new();

    [JsonIgnore]
    private bool _legacyIsLocked;

    // Verrou : lit le statut TRI ; repli sur l'ancien flag is_locked.
    [JsonProperty("is_locked")]
    public bool IsLocked
    {
        // Reads the lock from Status and falls back to the legacy flag only when Status?.IsLocked
        // yields null, for example when Status is null. The setter writes only the legacy flag, so
        // is_locked: true in a file that also has tri_status does not change the getter's result.
        get => Status?.IsLocked ?? _legacyIsLocked;
        set => _legacyIsLocked = value;
    }

    // Badge d'état composite, dérivé du statut TRI. Jamais sérialisé.
    [JsonIgnore]
    public string CloudStatut
    {
        get
        {
            // A null Status is replaced by a fresh TriStatus, so Derive receives default BE/SYN
            // values instead of a null reference.
            var t = Status ?? new TriStatus();
            // Outside cloud projects the entry always counts as contributed; in a cloud project it
            // depends on the Version counter. A Version change therefore affects this badge, but
            // bindings see it only after RaiseStatusChanged.
            var contributed = !CloudSession.IsCloudProject || CloudStatusRules.IsServerBacked(Version);
            return CloudStatusRules.Derive(t.Be, t.Syn, contributed);
        }
    }

    /// <summary>
    /// Maps the derived code to a resource key; any code not listed falls back to Statut_Active.
    /// </summary>
    [JsonIgnore]
    public string CloudStatutFr => LocalizationService.GetString(CloudStatut switch
    {
        "deleted" => "Statut_Deleted",
        "validated" => "Statut_Validated",
        "refused" => "Statut_Refused",
        "new" => "Statut_New",
        "modified" => "Statut_Modified",
        "unsent" => "Statut_Unsent",
        _ => "Statut_Active",
    });

    [JsonIgnore]
    public bool IsUnsent => CloudStatut == "unsent";

    /// <summary>
    /// A null Status counts as Pending. The enum name is lowercased, for example StrStatus.Approved
    /// gives "approved".
    /// </summary>
    [JsonIgnore]
    public string StrStatusCode => (Status?.Str ?? StrStatus.Pending).ToString().ToLowerInvariant();

    /// <summary>
    /// Pending and any enum value not listed both show the Str_Pending label.
    /// </summary>
    [JsonIgnore]
    public string StrStatusFr => LocalizationService.GetString((Status?.Str ?? StrStatus.Pending) switch
    {
        StrStatus.Approved => "Str_Validated",
        StrStatus.Rejected => "Str_Refused",
        _ => "Str_Pending",
    });

    // Notifie les propriétés dérivées du statut.
    public void RaiseStatusChanged()
    {
        // Every property raised here reads Status directly or through CloudStatut. These are the
        // properties that go stale when Status is replaced.
        Notify(nameof(CloudStatut));
        Notify(nameof(CloudStatutFr));
        Notify(nameof(IsUnsent));
        Notify(nameof(StrStatusCode));
        Notify(nameof(StrStatusFr));

        // IsLocked and SynDeleted also depend on Status (the lock and the cloud BE state), so they
        // are refreshed together with the labels.
        Notify(nameof(IsLocked));
        Notify(nameof(SynDeleted));
    }

    // Édition de la colonne Id. Défaut true.
    private bool _canEditIdentity = true;

    [JsonIgnore]
    public bool CanEditIdentity
    {
        get => _canEditIdentity;
        set { if (_canEditIdentity == value) return; _canEditIdentity = value; Notify(); }
    }

    // Statut de coordination (new / active / reviewed / approved / resolved / deleted).
    // Remplace les anciens flags syn_*.
    private string? _coordStatus;
    /// <summary>
    /// The getter returns "new" while the backing field is null. MigrateFromLegacy always fills it
    /// after deserialization, so only instances created in code read the default. The setter
    /// compares the raw field, so assigning "new" to a null field still stores it and notifies.
    /// </summary>
    [JsonProperty("coord_status")]
    public string CoordStatus
    {
        get => _coordStatus ?? "new";
        set
        {
            if (_coordStatus == value) return;
            _coordStatus = value;
            Notify(); Notify(nameof(CoordStatusFr));
            Notify(nameof(SynDeleted)); Notify(nameof(AvailableCoordStatusOptionsFr));
        }
    }

    /// <summary>
    /// Kept as the common entry point: SetSynStatus and the CoordStatusFr setter both go through it
    /// and so through the CoordStatus setter's notifications.
    /// </summary>
    public void SetCoordStatus(string status) => CoordStatus = status;

    public void SetSynStatus(string status)
    {
        // Converts legacy SYN words to coordination codes. "added" gives "new" and "modified"
        // gives "active". "correct" keeps reviewed/approved/resolved and turns new, active or
        // deleted into "reviewed". Any other string is stored as-is, and CoordStatusFr then shows
        // it raw.
        var coordStatus = status switch
        {
            "deleted" => "deleted",
            "added" => "new",
            "modified" => "active",
            "correct" when CoordStatus is "reviewed" or "approved" or "resolved" => CoordStatus,
            "correct" => "reviewed",
            _ => status
        };

        SetCoordStatus(coordStatus);
    }

    /// <summary>
    /// Cloud projects read the BE status: a null Status gives null == Deleted, which is false.
    /// Local projects compare CoordStatus with "deleted".
    /// </summary>
    [JsonIgnore]
    public bool SynDeleted => CloudSession.IsCloudProject ? Status?.Be == BeStatus.Deleted : CoordStatus == "deleted";

    // Anciens flags syn_modified, syn_deleted et syn_added — lectures migratoires.
    [JsonProperty("syn_modified")] private bool _legacySynModified { get; set; }
    [JsonProperty("syn_deleted")]  private bool _legacySynDeleted  { get; set; }
    [JsonProperty("syn_added")]    private bool _legacySynAdded    { get; set; }

    /// <summary>
    /// Newtonsoft.Json calls this OnDeserialized method after it has filled every member, including
    /// the private legacy properties exposed with JsonProperty.
    /// </summary>
    [System.Runtime.Serialization.OnDeserialized]
    private void MigrateFromLegacy(System.Runtime.Serialization.StreamingContext ctx)
    {
        // Runs only when coord_status was absent or null. Priority is deleted, then added, then
        // modified, with reviewed when none is set; syn_added plus syn_modified gives "new". It
        // writes the field directly, so no notifications are raised during loading.
        if (_coordStatus == null)
        {
            if (_legacySynDeleted) _coordStatus = "deleted";
            else if (_legacySynAdded) _coordStatus = "new";
            else if (_legacySynModified) _coordStatus = "active";
            else _coordStatus = "reviewed";
        }
    }

    // Anciens flags — lecture seule pour rétrocompatibilité
    [JsonProperty("syn_correct")] private bool _legacySynCorrect { get; set; } = true;

    [JsonProperty("fop_required")]
    public bool FopRequired { get; set; }

    [JsonProperty("approval_str")]
    public string ApprovalStr { get; set; } = "pending";

    [JsonProperty("approval_cet")]
    public string ApprovalCet { get; set; } = "pending";

    // Legacy validation status (pending / to_review / validated / rejected).
    private string _validationStatus = "pending";
    /// <summary>
    /// ValidationStatusFr is computed from this value, so it is raised along with it.
    /// </summary>
    [JsonProperty("validation_status")]
    public string ValidationStatus
    {
        get => _validationStatus;
        set
        {
            if (_validationStatus == value) return;
            _validationStatus = value;
            Notify();
            Notify(nameof(ValidationStatusFr));
        }
    }

    [JsonProperty("field_check")]
    public FieldCheck FieldCheck { get; set; } = new();

    /// <summary>
    /// Bindings follow adds and removes on this collection instance. Assigning a new collection
    /// raises nothing, and the same goes for LotComments.
    /// </summary>
    [JsonProperty("change_log")]
    public ObservableCollection<ChangeLogEntry> ChangeLog { get; set; } = new();

    [JsonProperty("lot_comments")]
    public ObservableCollection<LotComment> LotComments { get; set; } = new();

    [JsonProperty("validated_by")]
    public string? ValidatedBy { get; set; }

    [JsonProperty("validated_at")]
    public DateTime? ValidatedAt { get; set; }

    [JsonProperty("comment_cet")]
    public string? CommentCet { get; set; }

    [JsonProperty("comment_syn")]
    public string? CommentSyn { get; set; }

    [JsonProperty("comment_str")]
    public string? CommentStr { get; set; }

    /// <summary>
    /// Non-nullable: a file without created_at leaves DateTime.MinValue.
    /// </summary>
    [JsonProperty("created_at")]
    public DateTime CreatedAt { get; set; }

    [JsonProperty("created_by")]
    public string? CreatedBy { get; set; }

    private DateTime? _modifiedAt;
    /// <summary>
    /// Unlike most setters here, ModifiedAt and ModifiedBy below notify on every assignment, even
    /// when the value is unchanged.
    /// </summary>
    [JsonProperty("modified_at")]
    public DateTime? ModifiedAt { get => _modifiedAt; set { _modifiedAt = value; Notify(); } }

    private string? _modifiedBy;
    [JsonProperty("modified_by")]
    public string? ModifiedBy { get => _modifiedBy; set { _modifiedBy = value; Notify(); } }

    [JsonProperty("indice_first")]
    public string? IndiceFirst { get; set; }

    [JsonProperty("indice_last")]
    public string? IndiceLast { get; set; }

    /// <summary>
    /// Shared by all entries. Its labels match the CoordStatusFr mapping, and
    /// AvailableCoordStatusOptionsFr drops "Nouveau" from it once the status has left "new".
    /// </summary>
    [JsonIgnore]
    public static readonly string[] AllCoordStatusOptionsFr = { "Nouveau", "Actif", "Examiné", "Approuvé", "Résolu", "Supprimé" };
    // Une fois sortie de Nouveau, la ligne ne peut plus y revenir.
    [JsonIgnore]
    public string[] AvailableCoordStatusOptionsFr =>
        CoordStatus == "new" ? AllCoordStatusOptionsFr : new[] { "Actif", "Examiné", "Approuvé", "Résolu", "Supprimé" };

    [JsonIgnore]
    public string CoordStatusFr
    {
        // Unknown codes (for example one passed through SetSynStatus unchanged) are shown raw
        // rather than translated.
        get => CoordStatus switch
        {
            "new" => "Nouveau",
            "active" => "Actif",
            "reviewed" => "Examiné",
            "approved" => "Approuvé",
            "resolved" => "Résolu",
            "deleted" => "Supprimé",
            _ => CoordStatus
        };
        // Expects French labels: any other text, including an English code such as "active", maps
        // to "new". This setter does not enforce the rule against returning to Nouveau; only the
        // offered option list does.
        set => SetCoordStatus(value switch
        {
            "Nouveau" => "new",
            "Actif" => "active",
            "Examiné" => "reviewed",
            "Approuvé" => "approved",
            "Résolu" => "resolved",
            "Supprimé" => "deleted",
            _ => "new"
        });
    }

    /// Legacy validation status label ("En attente"/"À voir"/"Validé"/"Refusé").
    [JsonIgnore]
    public string ValidationStatusFr
    {
        // Unknown values display as "En attente", and the setter below maps unknown labels back to
        // "pending".
        get => ValidationStatus switch
        {
            "pending" => "En attente",
            "to_review" => "À voir",
            "validated" => "Validé",
            "rejected" => "Refusé",
            _ => "En attente"
        };
        set => ValidationStatus = value switch
        {
            "En attente" => "pending",
            "À voir"     => "to_review",
            "Validé"     => "validated",
            "Refusé"     => "rejected",
            _ => "pending"
        };
    }

    /// <summary>
    /// Lot "01" and Number "385" give "01-385"; a null part leaves an empty side of the dash.
    /// </summary>
    [JsonIgnore]
    public string DisplayId => $"{Lot}-{Number}";

    /// <summary>
    /// Cylinder with DiameterMm 160 gives "Ø160" (mm). Otherwise 30 and 20.4 cm give "30 × 20"
    /// because F0 rounds. A cylinder without a diameter falls back to width × height, and a missing
    /// width or height gives "—".
    /// </summary>
    [JsonIgnore]
    public string DisplayDimension => Shape == "cylinder" && DiameterMm.HasValue
        ? $"Ø{DiameterMm.Value:F0}"
        : (WidthCm.HasValue && HeightCm.HasValue ? $"{WidthCm.Value:F0} × {HeightCm.Value:F0}" : "—");

    /// <summary>
    /// Comparison ignores case, so "WidthCm" and "widthcm" count as the same field. The set can be
    /// filled but not replaced from outside.
    /// </summary>
    [JsonIgnore]
    public HashSet<string> DirtyFields { get; private set; } = new(StringComparer.OrdinalIgnoreCase);

    // Couleur du lot — non persistée.
    private string? _lotColorHex;
    [JsonIgnore]
    public string? LotColorHex
    {
        get => _lotColorHex;
        set { if (_lotColorHex == value) return; _lotColorHex = value; Notify(); }
    }

    // Couleur de fond du lot — non persistée.
    private string? _lotBgColorHex;
    [JsonIgnore]
    public string? LotBgColorHex
    {
        get => _lotBgColorHex;
        set { if (_lotBgColorHex == value) return; _lotBgColorHex = value; Notify(); }
    }

    // Indicateurs de contrôle (doublon, lot ou hôte inconnu) — non persistés.
    private bool _isNumberDuplicate;
    /// <summary>
    /// These control flags are set from outside this class; the entry does not compute duplicates
    /// or unknown lots/hosts itself.
    /// </summary>
    [JsonIgnore]
    public bool IsNumberDuplicate
    {
        get => _isNumberDuplicate;
        set { if (_isNumberDuplicate == value) return; _isNumberDuplicate = value; Notify(); }
    }

    private bool _isUnknownLot;
    [JsonIgnore]
    public bool IsUnknownLot
    {
        get => _isUnknownLot;
        set { if (_isUnknownLot == value) return; _isUnknownLot = value; Notify(); }
    }

    private bool _isUnknownHost;
    [JsonIgnore]
    public bool IsUnknownHost
    {
        get => _isUnknownHost;
        set { if (_isUnknownHost == value) return; _isUnknownHost = value; Notify(); }
    }

    // Initiales des intervenants — affichées dans les pastilles de la grille.
    private string? _createdByInitials;
    [JsonIgnore]
    public string? CreatedByInitials
    {
        get => _createdByInitials;
        set { if (_createdByInitials == value) return; _createdByInitials = value; Notify(); }
    }

    private string? _modifiedByInitials;
    [JsonIgnore]
    public string? ModifiedByInitials
    {
        get => _modifiedByInitials;
        set { if (_modifiedByInitials == value) return; _modifiedByInitials = value; Notify(); }
    }

    private string? _validatedByInitials;
    [JsonIgnore]
    public string? ValidatedByInitials
    {
        get => _validatedByInitials;
        set { if (_validatedByInitials == value) return; _validatedByInitials = value; Notify(); }
    }

    // "Qui / quand" des décisions de validation — non persistés.
    [JsonIgnore]
    public string? SynDecidedBy { get; set; }

    /// <summary>
    /// SynDecidedBy and StrDecidedBy are plain auto-properties and raise no PropertyChanged, unlike
    /// the DecidedAt properties below.
    /// </summary>
    [JsonIgnore]
    public string? StrDecidedBy { get; set; }

    private string? _authorDocTitle;
    [JsonIgnore]
    public string? AuthorDocTitle
    {
        get => _authorDocTitle;
        set { if (_authorDocTitle == value) return; _authorDocTitle = value; Notify(); }
    }

    private DateTime? _synDecidedAt;
    [JsonIgnore]
    public DateTime? SynDecidedAt
    {
        get => _synDecidedAt;
        set { if (_synDecidedAt == value) return; _synDecidedAt = value; Notify(); }
    }

    private DateTime? _strDecidedAt;
    [JsonIgnore]
    public DateTime? StrDecidedAt
    {
        get => _strDecidedAt;
        set { if (_strDecidedAt == value) return; _strDecidedAt = value; Notify(); }
    }

    // Nom complet pour l'infobulle
    private string? _modifiedByName;
    [JsonIgnore]
    public string? ModifiedByName
    {
        get => _modifiedByName;
        set { if (_modifiedByName == value) return; _modifiedByName = value; Notify(); }
    }

    private string? _validatedByName;
    [JsonIgnore]
    public string? ValidatedByName
    {
        get => _validatedByName;
        set { if (_validatedByName == value) return; _validatedByName = value; Notify(); }
    }

    /// <summary>
    /// Avatar images are compared by reference, so assigning a new ImageSource of the same picture
    /// still notifies.
    /// </summary>
    private System.Windows.Media.ImageSource? _modifiedByAvatar;
    [JsonIgnore]
    public System.Windows.Media.ImageSource? ModifiedByAvatar
    {
        get => _modifiedByAvatar;
        set { if (_modifiedByAvatar == value) return; _modifiedByAvatar = value; Notify(); }
    }

    private System.Windows.Media.ImageSource? _validatedByAvatar;
    [JsonIgnore]
    public System.Windows.Media.ImageSource? ValidatedByAvatar
    {
        get => _validatedByAvatar;
        set { if (_validatedByAvatar == value) return; _validatedByAvatar = value; Notify(); }
    }

    private string? _synByInitials;
    [JsonIgnore]
    public string? SynByInitials
    {
        get => _synByInitials;
        set { if (_synByInitials == value) return; _synByInitials = value; Notify(); }
    }

    private string? _synByName;
    [JsonIgnore]
    public string? SynByName
    {
        get => _synByName;
        set { if (_synByName == value) return; _synByName = value; Notify(); }
    }

    private System.Windows.Media.ImageSource? _synByAvatar;
    [JsonIgnore]
    public System.Windows.Media.ImageSource? SynByAvatar
    {
        get => _synByAvatar;
        set { if (_synByAvatar == value) return; _synByAvatar = value; Notify(); }
    }

    private string? _strByInitials;
    [JsonIgnore]
    public string? StrByInitials
    {
        get => _strByInitials;
        set { if (_strByInitials == value) return; _strByInitials = value; Notify(); }
    }

    private string? _strByName;
    [JsonIgnore]
    public string? StrByName
    {
        get => _strByName;
        set { if (_strByName == value) return; _strByName = value; Notify(); }
    }

    private System.Windows.Media.ImageSource? _strByAvatar;
    [JsonIgnore]
    public System.Windows.Media.ImageSource? StrByAvatar
    {
        get => _strByAvatar;
        set { if (_strByAvatar == value) return; _strByAvatar = value; Notify(); }
    }

    private string? _categoryName;
    [JsonIgnore]
    public string? CategoryName
    {
        get => _categoryName;
        set { if (_categoryName == value) return; _categoryName = value; Notify(); }
    }

    // Nom de la famille — colonne "Famille" de la grille.
    private string? _familyName;
    [JsonIgnore]
    public string? FamilyName
    {
        get => _familyName;
        set { if (_familyName == value) return; _familyName = value; Notify(); }
    }

    private System.Windows.Media.ImageSource? _familyPreviewSource;
    [JsonIgnore]
    public System.Windows.Media.ImageSource? FamilyPreviewSource
    {
        get => _familyPreviewSource;
        set { if (_familyPreviewSource == value) return; _familyPreviewSource = value; Notify(); }
    }

    // ── Multi-user (v1.2) ──
    // Compteur de version (verrou optimiste).
    [JsonProperty("version")]
    public long Version { get; set; }

    [JsonProperty("last_modified_by")]
    public string? LastModifiedBy { get; set; }

    [JsonProperty("last_modified_utc")]
    public DateTime? LastModifiedUtc { get; set; }

    [JsonProperty("session_id")]
    public string? SessionId { get; set; }

    // Ligne détachée (référence cassée).
    private bool _isDetached;
    /// <summary>
    /// Persisted along with DetachedReason. Both setters are independent, so setting one does not
    /// set or clear the other.
    /// </summary>
    [JsonProperty("is_detached")]
    public bool IsDetached
    {
        get => _isDetached;
        set { if (_isDetached == value) return; _isDetached = value; Notify(); }
    }

    [JsonProperty("detached_reason")]
    public string? DetachedReason { get; set; }

    /// <summary>
    /// The backing field is declared further down. The setter also raises HasSentinelIncident,
    /// which is computed from that field.
    /// </summary>
    [JsonProperty("sentinel_severity")]
    public string? SentinelSeverity
    {
        get => _sentinelSeverity;
        set
        {
            if (_sentinelSeverity == value) return;
            _sentinelSeverity = value;
            Notify();
            Notify(nameof(HasSentinelIncident));
        }
    }

    [JsonProperty("sentinel_incident_at")]
    public DateTime? SentinelIncidentAt { get; set; }

    [JsonProperty("sentinel_incident_author")]
    public string? SentinelIncidentAuthor { get; set; }

    [JsonProperty("sentinel_incident_detail")]
    public string? SentinelIncidentDetail { get; set; }

    /// <summary>
    /// Any non-empty severity makes HasSentinelIncident true; null or "" clears it.
    /// </summary>
    private string? _sentinelSeverity;

    /// <summary>
    /// Vrai dès qu'une sévérité d'incident est renseignée.
    /// </summary>
    [JsonIgnore]
    public bool HasSentinelIncident => !string.IsNullOrEmpty(_sentinelSeverity);

    // Prêt : nom de l'emprunteur de la ligne (vide si non empruntée).
    private string _borrowerName = string.Empty;
    /// <summary>
    /// Starts empty. Assigning null or "" makes IsBorrowed false, so the setter raises IsBorrowed
    /// with every change.
    /// </summary>
    [JsonIgnore]
    public string BorrowerName
    {
        get => _borrowerName;
        set
        {
            if (_borrowerName == value) return;
            _borrowerName = value;
            Notify();
            Notify(nameof(IsBorrowed));
        }
    }

    [JsonIgnore]
    public bool IsBorrowed => !string.IsNullOrEmpty(_borrowerName);

    /// <summary>
    /// Defaults to true, so a row is editable until something outside this class clears it.
    /// </summary>
    private bool _isEditableByCurrentUser = true;
    [JsonIgnore]
    public bool IsEditableByCurrentUser
    {
        get => _isEditableByCurrentUser;
        set
        {
            if (_isEditableByCurrentUser == value) return;
            _isEditableByCurrentUser = value;
            Notify();
        }
    }

    private string _checkoutStatusText = string.Empty;
    [JsonIgnore]
    public string CheckoutStatusText
    {
        get => _checkoutStatusText;
        set
        {
            if (_checkoutStatusText == value) return;
            _checkoutStatusText = value;
            Notify();
        }
    }

    /// <summary>
    /// Recalcule localement AiSolM depuis ElevationFromLevel, moins la demi-dimension
    /// de la réservation (diamètre pour un cylindre, sinon hauteur).
    /// Dalle : ElevationFromLevel est repris tel quel — pas de demi-dimension retirée.
    /// </summary>
    public void RecalculateAiSol()
    {
        // With no cut elevation the method returns and leaves any previous AiSolM in place.
        if (ElevationFromLevel == null) return;

        // Case-insensitive, so "dalle" or "DALLE" also takes the slab branch.
        if (string.Equals(HostType, "Dalle", StringComparison.OrdinalIgnoreCase))
        {
            // Math.Round to 4 decimals uses midpoint-to-even: 1.23456 gives 1.2346.
            AiSolM = Math.Round(ElevationFromLevel.Value, 4);
            return;
        }

        double halfDim = 0;
        if (Shape == "cylinder" && DiameterMm.HasValue)
        {
            // Diameter in mm to a half-size in m: 200 mm gives 0.2 m, then 0.1 m.
            halfDim = DiameterMm.Value / 1000 / 2.0;
        }
        else if (HeightCm.HasValue) // autre forme / inconnue — approximation rectangulaire
        {
            // Also used for a cylinder without a diameter. A height of 40 cm gives 0.2 m; with no
            // height, halfDim stays 0 and AiSolM equals the rounded elevation.
            halfDim = HeightCm.Value / 100 / 2.0;
        }
        // Example: ElevationFromLevel 1.5 and a 40 cm high rectangle give 1.5 − 0.2 = 1.3.
        AiSolM = Math.Round(ElevationFromLevel.Value - halfDim, 4);
    }
}
