using System;

namespace Production.Services.Data.Bcfzip;

/// <summary>
/// GUIDs as a file writes them, for decisions rather than processing - whether a folder is a topic at all, and
/// whether two spellings name the same topic. Only the 36-character hyphenated form is accepted, in any
/// capitalisation. Pure CLR, so the result is identical wherever it runs.
/// </summary>
public static class ImportGuids {
    /// <summary>
    /// The file's own form: five dash-separated groups of 8-4-4-4-12 hexadecimal characters, any
    /// capitalisation; no braces, wrapping or reshaping. The empty GUID is refused.
    /// </summary>
    public static bool TryNormalise(string? raw, out Guid guid) {
        guid = Guid.Empty;
        if (raw is null) return false;
        string t = raw.Trim();
        // The shape check runs first because TryParseExact "D" alone would still decide on its own
        // grammar; this pins it to the bare 36-character form.
        if (!IsDashedHex(t)) return false;
        return Guid.TryParseExact(t, "D", out guid) && guid != Guid.Empty;
    }
    private static bool IsDashedHex(string text) {
        if (text.Length != 36) return false;
        for (int i = 0; i < text.Length; i++) {
            char c = text[i];
            // Positions 8, 13, 18 and 23 are the hyphens of the 8-4-4-4-12 layout.
            if (i is 8 or 13 or 18 or 23) {
                if (c != '-') return false;
                continue;
            }
            if (c is not ((>= '0' and <= '9') or (>= 'a' and <= 'f') or (>= 'A' and <= 'F'))) return false;
        }
        return true;
    }
}
