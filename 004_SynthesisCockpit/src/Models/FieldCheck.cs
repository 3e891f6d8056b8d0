/*
 * Holds the outcome of an on-site check as a JSON-mapped record: a status string that defaults to
 * "none", optional measured values, who checked it and when, free-text observations, a photo list
 * and a nested carottage request.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace SynthesisCockpit.Models;

/// <summary>
/// Réception terrain d'un bungalow. Saisie par SYN-MO sur place avec photos + mesures.
/// </summary>
public class FieldCheck
{
    /// OK | NON_CONFORME | DEROGATION | none
    [JsonProperty("status")]
    public string Status { get; set; } = "none";

    /// <summary>
    /// Nullable, so a dimension that was not measured serializes as null instead of zero.
    /// </summary>
    [JsonProperty("width_real_cm")]
    public double? WidthRealCm { get; set; }

    [JsonProperty("height_real_cm")]
    public double? HeightRealCm { get; set; }

    [JsonProperty("ai_real_m")]
    public double? AiRealM { get; set; }

    [JsonProperty("checked_by")]
    public string CheckedBy { get; set; }

    [JsonProperty("checked_role")]
    public string CheckedRole { get; set; }

    [JsonProperty("checked_at")]
    public DateTime? CheckedAt { get; set; }

    [JsonProperty("observations")]
    public string Observations { get; set; }

    /// <summary>
    /// Starts as an empty list, so a newly built check serializes photos as [] and not null.
    /// </summary>
    [JsonProperty("photos")]
    public List<string> Photos { get; set; } = new();

    [JsonProperty("carottage")]
    public CarottageRequest Carottage { get; set; }
}
