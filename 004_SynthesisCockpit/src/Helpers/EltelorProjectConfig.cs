/*
 * Reads an optional JSON project file stored beside a given .rvt file into a settings object
 * holding a version, workset name, central model path and a username-to-role table. LoadFrom falls
 * back to the values built by Default when the path is empty, the file is missing, the JSON
 * deserializes to null or reading throws. On loaded data it replaces a blank workset name and a
 * null role table. GetRole then looks a user up in that table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using SynthesisCockpit.Services;

namespace SynthesisCockpit.Helpers;

/// <summary>
/// Mirror C# du .eltelor-project.json — utilisé par SynthesisCockpit pour renforcer l'enforcement Save.
/// </summary>
public class EltelorProjectConfig
{
    private static readonly string _defaultWorksetName = "ELTELOR_OPENINGS";

    [JsonProperty("version")]
    public string Version { get; set; } = "1.0";

    [JsonProperty("workset_name")]
    public string WorksetName { get; set; } = "ELTELOR_OPENINGS";

    [JsonProperty("central_model_path")]
    public string CentralModelPath { get; set; }

    [JsonProperty("user_roles")]
    public Dictionary<string, string> UserRoles { get; set; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Lit le .eltelor-project.json à côté du .rvt. Retourne une config par défaut si absent.
    /// </summary>
    public static EltelorProjectConfig LoadFrom(string rvtPath)
    {
        try
        {
            if (string.IsNullOrEmpty(rvtPath)) return Default();
            string dir = Path.GetDirectoryName(rvtPath);
            // A root path such as C:\ gives a null directory, so the file name is then resolved
            // against the current working directory.
            string path = Path.Combine(dir ?? "", ".eltelor-project.json");
            if (!File.Exists(path)) return Default();

            string json = File.ReadAllText(path, Encoding.UTF8);
            var cfg = JsonConvert.DeserializeObject<EltelorProjectConfig>(json);
            if (cfg == null) return Default();
            // An absent key keeps the property initializer; an explicit null or blank value is
            // reset here.
            if (string.IsNullOrWhiteSpace(cfg.WorksetName)) cfg.WorksetName = _defaultWorksetName;
            if (cfg.UserRoles == null)
                cfg.UserRoles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            LogService.Info("EltelorProjectConfig chargé depuis {Path}", path);
            return cfg;
        }
        catch (Exception ex)
        {
            LogService.Warning("EltelorProjectConfig: impossible de charger la config. {Message}", ex.Message);
            return Default();
        }
    }

    public string GetRole(string revitUsername)
    {
        if (string.IsNullOrEmpty(revitUsername)) return "UNKNOWN";
        // The table's comparer ignores case, so "JDoe" finds a "jdoe" key; an empty name and a
        // missing key both give "UNKNOWN".
        return UserRoles.TryGetValue(revitUsername, out string r) ? r : "UNKNOWN";
    }

    private static EltelorProjectConfig Default() => new EltelorProjectConfig
    {
        Version = "1.0",
        WorksetName = _defaultWorksetName,
        UserRoles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    };
}
