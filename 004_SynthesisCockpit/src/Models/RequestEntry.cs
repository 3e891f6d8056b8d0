/*
 * Represents one lot request as a JSON-mapped record that also raises PropertyChanged for UI
 * binding. The persisted fields hold the target, dimensions, author and review outcome. Three
 * display-only properties (lot colour, background colour and initials) are left out of JSON and
 * raise an event when they change. Setting Status also raises events for the derived StatusFr and
 * IsPending. DisplayDimension formats the size from either the diameter or the width and height.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SynthesisCockpit.Models;

/// <summary>
/// Demande lot — MO demande à SYN de modifier/ajouter/supprimer un élément
/// sur son lot (ou ressource transverse SYN).
/// </summary>
public class RequestEntry : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name, so a setter can call Notify() with no
    /// argument.
    /// </summary>
    void Notify([CallerMemberName] string n = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

    // Affichage enrichi par MainViewModel.UpdateRequestsList (cross-référence
    // lot palette + couleur initiales cross-option). Non sérialisés.
    private string _lotColorHex = "#FF6E7090";
    [JsonIgnore]
    public string LotColorHex
    {
        get => _lotColorHex;
        // The equality guard skips both the assignment and the event when the value is unchanged,
        // which avoids redundant UI refreshes.
        set { if (_lotColorHex == value) return; _lotColorHex = value; Notify(); }
    }

    /// <summary>
    /// An ARGB hex default that is shown until a background colour is assigned.
    /// </summary>
    private string _lotBgColorHex = "#FF292946";
    [JsonIgnore]
    public string LotBgColorHex
    {
        get => _lotBgColorHex;
        set { if (_lotBgColorHex == value) return; _lotBgColorHex = value; Notify(); }
    }

    /// <summary>
    /// "?" is shown until the initials are resolved and assigned.
    /// </summary>
    private string _requestedByInitials = "?";
    [JsonIgnore]
    public string RequestedByInitials
    {
        get => _requestedByInitials;
        set { if (_requestedByInitials == value) return; _requestedByInitials = value; Notify(); }
    }

    /// <summary>
    /// A full 32-digit hex GUID with no hyphens. When the JSON has a uid, deserialization
    /// overwrites it.
    /// </summary>
    [JsonProperty("uid")]
    public string Uid { get; set; } = Guid.NewGuid().ToString("N");

    [JsonProperty("lot")]
    public string Lot { get; set; }

    /// <summary>new_reservation | modify_bungalow | modify_cylinder | etc.</summary>
    [JsonProperty("type")]
    public string Type { get; set; }

    /// <summary>Si l'entrée est une demande sur une réservation existante.</summary>
    [JsonProperty("reservation_id")]
    public string ReservationId { get; set; }

    [JsonProperty("desired_dims")]
    public string DesiredDims { get; set; }

    [JsonProperty("location_text")]
    public string LocationText { get; set; }

    [JsonProperty("author_id")]
    public string AuthorId { get; set; }

    [JsonProperty("level")]
    public string Level { get; set; }

    [JsonProperty("host_type")]
    public string HostType { get; set; }

    [JsonProperty("width_cm")]
    public double? WidthCm { get; set; }

    [JsonProperty("height_cm")]
    public double? HeightCm { get; set; }

    [JsonProperty("shape")]
    public string Shape { get; set; } = "rectangle";

    [JsonProperty("diameter_mm")]
    public double? DiameterMm { get; set; }

    [JsonProperty("comment_be")]
    public string CommentBe { get; set; }

    /// <summary>
    /// Defaults to the current UTC time, so a request built in code is stamped when it is created.
    /// A loaded value replaces it.
    /// </summary>
    [JsonProperty("requested_at")]
    public DateTime RequestedAt { get; set; } = DateTime.UtcNow;

    [JsonProperty("requested_by")]
    public string RequestedBy { get; set; }

    /// <summary>
    /// Zero when no element id has been set.
    /// </summary>
    [JsonProperty("revit_element_id")]
    public long RevitElementId { get; set; }

    [JsonProperty("revit_unique_id")]
    public string RevitUniqueId { get; set; }

    private RequestStatus _status;
    [JsonProperty("status")]
    public RequestStatus Status
    {
        get => _status;
        set
        {
            // The guard means that setting the same status again raises no events.
            if (_status == value) return;
            _status = value;
            // StatusFr and IsPending are computed from Status and have no setters. Without these
            // extra events, the label and the pending flag would go stale in bound views.
            Notify(); Notify(nameof(StatusFr)); Notify(nameof(IsPending));
        }
    }

    [JsonProperty("reviewed_by")]
    public string ReviewedBy { get; set; }

    [JsonProperty("reviewed_at")]
    public DateTime? ReviewedAt { get; set; }

    [JsonProperty("rejection_comment")]
    public string RejectionComment { get; set; }

    [JsonIgnore]
    public bool IsPending => Status == RequestStatus.Pending;

    /// <summary>
    /// The comparison ignores case, so "NEW_RESERVATION" also counts.
    /// </summary>
    [JsonIgnore]
    public bool IsNewReservation => string.Equals(Type, "new_reservation", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Libellé français du statut pour le panel SYN.
    /// </summary>
    [JsonIgnore]
    public string StatusFr => Status switch
    {
        RequestStatus.Pending => "En attente",
        RequestStatus.ApprovedBySyn => "Approuvé",
        RequestStatus.RejectedBySyn => "Rejeté",
        RequestStatus.Materialized => "Liée",
        _ => "—"
    };

    /// <summary>
    /// Dimension humainement lisible pour l'affichage UI :
    ///   rectangle → "L × H"
    ///   cylinder  → "Ø D"
    /// </summary>
    [JsonIgnore]
    public string DisplayDimension
    {
        get
        {
            // The shape comparison is case-sensitive. A cylinder with no diameter falls through to
            // the width and height form. Example: Shape "cylinder" with DiameterMm 110 gives "Ø110
            // mm".
            if (Shape == "cylinder" && DiameterMm.HasValue)
                return $"Ø{DiameterMm.Value:F0} mm";
            // F0 rounds to whole numbers. Example: 60.4 and 39.6 give "60 × 40 cm".
            if (WidthCm.HasValue && HeightCm.HasValue)
                return $"{WidthCm.Value:F0} × {HeightCm.Value:F0} cm";
            // A dash is shown when neither form has all its values, for example when only a width
            // is set.
            return "—";
        }
    }
}
