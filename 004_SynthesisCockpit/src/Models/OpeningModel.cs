using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using SynthesisCockpit.Models.Migration;
using System;
using System.Collections.Generic;

namespace SynthesisCockpit.Models;

/// <summary>
/// Modèle OPN (format v2.0.0). Snake_case en JSON pour faciliter la
/// lecture croisée avec d'autres applications du suite Lordador.
/// </summary>
public class OpeningModel
{
    /// <summary>
    /// These defaults apply only to a new model. On load, values in the file replace them.
    /// </summary>
    [JsonProperty("opn_version")]
    public string OpnVersion { get; set; } = "2.0.0";

    [JsonProperty("schema")]
    public string Schema { get; set; } = "https://lordador.com/schema/opn/2.0";

    [JsonProperty("signature")]
    public string Signature { get; set; }

    // ── Cloud binding ────────────────────────────────────
    // Si CloudProjectId != null : le store persiste cloud-only (pas de fichier
    // local .opn). Le LicenseKey permet de retrouver le projet via Supabase.
    [JsonProperty("license_key")]
    public string LicenseKey { get; set; }

    /// <summary>
    /// Not serialized, so it is lost on every save and load and must be set again by whoever binds
    /// the model to the cloud. IsCloud therefore reads false after a plain deserialize.
    /// </summary>
    [JsonIgnore]
    public string CloudProjectId { get; set; }

    [JsonIgnore]
    public bool IsCloud => !string.IsNullOrEmpty(CloudProjectId);

    [JsonProperty("project")]
    public ProjectBlock Project { get; set; } = new ProjectBlock();

    [JsonProperty("users")]
    public List<UserProfile> Users { get; set; } = new();

    [JsonProperty("lots")]
    public List<LotEntry> Lots { get; set; } = new();

    [JsonProperty("indices")]
    public List<string> Indices { get; set; } = new();

    [JsonProperty("reservations")]
    public List<ReservationEntry> Reservations { get; set; } = new();

    [JsonProperty("requests")]
    public List<RequestEntry> Requests { get; set; } = new();

    [JsonProperty("journal")]
    public List<JournalEntry> Journal { get; set; } = new();

    [JsonProperty("notifications_log")]
    public List<NotificationRecord> NotificationsLog { get; set; } = new();

    /// <summary>
    /// Starts as a new instance, so code can read it without a null check on new models. A file
    /// holding null for this key can still leave it null.
    /// </summary>
    [JsonProperty("compromised")]
    public CompromisedState Compromised { get; set; } = new();

    /// <summary>
    /// Bilan dernière migration source (SOCLE / Adaptative).
    /// null = aucune migration de ce type effectuée.
    /// </summary>
    [JsonProperty("migration")]
    public MigrationRecord Migration { get; set; }

    /// <summary>
    /// Baseline snapshot pour vérification lecture pure post-switch.
    /// </summary>
    [JsonProperty("integrity_baseline")]
    public IntegrityBaseline IntegrityBaseline { get; set; }
}

public class ProjectBlock
{
    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("code")]
    public string Code { get; set; }

    [JsonProperty("address")]
    public string Address { get; set; }

    [JsonProperty("zone")]
    public string Zone { get; set; }

    /// <summary>
    /// New projects start at indice "A". Nothing here checks that the value appears in
    /// OpeningModel.Indices.
    /// </summary>
    [JsonProperty("current_indice")]
    public string CurrentIndice { get; set; } = "A";

    [JsonProperty("syn_sigle")]
    public string SynSigle { get; set; } = "SYN";

    /// <summary>
    /// Ignored in JSON, so it is only ever a runtime value and is empty after loading.
    /// </summary>
    [JsonIgnore]
    public string RevitVersion { get; set; }

    [JsonProperty("pouring_date")]
    public DateTime? PouringDate { get; set; }

    [JsonProperty("coordinator_id")]
    public string CoordinatorId { get; set; }

    [JsonProperty("level")]
    public string Level { get; set; }

    [JsonProperty("revit_guid")]
    public string RevitGuid { get; set; }

    [JsonProperty("revit_filename")]
    public string RevitFilename { get; set; }

    /// <summary>
    /// Document.GetHashCode() : identifiant runtime unique d'un document
    /// Revit ouvert. Stabilise le tuple (GUID, filename, uniqueId) pour détecter
    /// un mismatch avec le document actuel même quand le fileName/GUID est vide
    /// ou identique (cas template/SAVE AS / projet non sauvegardé).
    /// </summary>
    [JsonProperty("revit_document_unique_id")]
    public string RevitDocumentUniqueId { get; set; }

    /// <summary>
    /// Document.Title au moment de l'export (label cosmétique RemPalette).
    /// </summary>
    [JsonProperty("revit_document_title")]
    public string RevitDocumentTitle { get; set; }

    [JsonProperty("exported_at")]
    public DateTime? ExportedAt { get; set; }

    [JsonProperty("exported_by")]
    public string ExportedBy { get; set; }

    [JsonProperty("syn_company")]
    public string SynCompany { get; set; }
}

public class LotEntry
{
    [JsonProperty("code")]
    public string Code { get; set; }

    [JsonProperty("label")]
    public string Label { get; set; }

    [JsonProperty("company")]
    public string Company { get; set; }

    [JsonProperty("contact_email")]
    public string ContactEmail { get; set; }

    [JsonProperty("color_hex")]
    public string ColorHex { get; set; }

    [JsonProperty("company_code")]
    public string CompanyCode { get; set; }

    [JsonProperty("referent_name")]
    public string ReferentName { get; set; }

    /// <summary>
    /// Whole percent; an absent value reads as 0.
    /// </summary>
    [JsonProperty("majoration_pct")]
    public int MajorationPct { get; set; }
}

public class OwnershipInfo
{
    [JsonProperty("lot")]
    public string Lot { get; set; }

    [JsonProperty("user_id")]
    public string UserId { get; set; }

    [JsonProperty("team_id")]
    public string TeamId { get; set; }

    /// <summary>
    /// Unlike the nullable dates elsewhere, missing dates here deserialize as DateTime.MinValue.
    /// </summary>
    [JsonProperty("created_at")]
    public DateTime CreatedAt { get; set; }

    [JsonProperty("modified_at")]
    public DateTime ModifiedAt { get; set; }
}
