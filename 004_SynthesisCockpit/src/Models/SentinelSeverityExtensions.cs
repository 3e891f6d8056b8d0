/*
 * Converts SentinelSeverity values to and from lowercase strings, in both directions.
 */
namespace SynthesisCockpit.Models;

/// <summary>
/// Map C# enum ↔ wire-format string (OPN persiste 'green'/'amber'/'coral'/'red').
/// </summary>
public static class SentinelSeverityExtensions
{
    /// <summary>
    /// Any other value, including None, maps to null.
    /// </summary>
    public static string ToOpnString(this SentinelSeverity s) => s switch
    {
        SentinelSeverity.Green => "green",
        SentinelSeverity.Amber => "amber",
        SentinelSeverity.Coral => "coral",
        SentinelSeverity.Red => "red",
        _ => null
    };

    /// <summary>
    /// The input is lowercased first, so "Amber" parses. A null or unknown string gives None
    /// instead of throwing.
    /// </summary>
    public static SentinelSeverity FromOpnString(string s) => s?.ToLowerInvariant() switch
    {
        "green" => SentinelSeverity.Green,
        "amber" => SentinelSeverity.Amber,
        "coral" => SentinelSeverity.Coral,
        "red" => SentinelSeverity.Red,
        _ => SentinelSeverity.None
    };
}
