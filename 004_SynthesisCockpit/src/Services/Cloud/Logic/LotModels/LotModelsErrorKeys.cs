namespace SynthesisCockpit.Services.Cloud.Logic.LotModels;

/// <summary>Maps error codes to Mdl_Err_* resource keys.</summary>
public static class LotModelsErrorKeys
{
    /// <summary>Catch-all key for an unmapped error.</summary>
    public const string Generic = "Mdl_Err_Generic";

    /// <summary>Code for a document that changed underneath the operation.</summary>
    public const string DocumentChanged = "document_changed";

    /// <summary>Code for Revit being unavailable.</summary>
    public const string RevitUnavailable = "revit_unavailable";

    /// <summary>
    /// Keys are the wire codes and are case-sensitive. Several codes share one resource key, for
    /// example bad_path and backup_name_failed.
    /// </summary>
    private static readonly Dictionary<string, string> Map = new()
    {
        ["network"]            = "Mdl_Err_Network",
        ["http_401"]           = "Mdl_Err_Session",
        ["list_failed"]        = "Mdl_Err_ListFailed",
        ["bad_response"]       = "Mdl_Err_BadResponse",
        ["file_deleted"]       = "Mdl_Err_FileDeleted",
        ["bad_arguments"]      = "Mdl_Err_Internal",
        ["bad_path"]           = "Mdl_Err_LocalPath",
        ["backup_name_failed"] = "Mdl_Err_LocalPath",
        ["http_error"]         = "Mdl_Err_DownloadHttp",
        ["size_mismatch"]      = "Mdl_Err_SizeMismatch",
        ["cancelled"]          = "Mdl_Err_Cancelled",
        ["download_failed"]    = "Mdl_Err_DownloadFailed",
        ["nothing_to_retry"]   = "Mdl_Err_RetryFailed",
        ["temp_missing"]       = "Mdl_Err_RetryFailed",
        ["file_in_use"]        = "Mdl_Err_FileInUse",
        ["swap_failed"]        = "Mdl_Err_SwapFailed",
        ["manifest_unreadable"]  = "Mdl_Err_Manifest",
        ["manifest_save_failed"] = "Mdl_Err_Manifest",
        ["blocked_by_owner"]     = "Mdl_Err_Blocked",
        ["no_document"]        = "Mdl_Err_NoDocument",
        ["transaction_open"]   = "Mdl_Err_RevitBusy",
        ["link_not_found"]     = "Mdl_Err_LinkNotFound",
        ["file_missing"]       = "Mdl_Err_FileMissing",
        ["link_type_not_created"] = "Mdl_Err_LinkFailed",
        ["link_failed"]        = "Mdl_Err_LinkFailed",
        ["commit_failed"]      = "Mdl_Err_TransactionFailed",
        ["transaction_failed"] = "Mdl_Err_TransactionFailed",
        ["load_failed"]        = "Mdl_Err_LoadFailed",
        ["unknown_load_result"] = "Mdl_Err_LoadFailed",
        ["revit_error"]        = "Mdl_Err_Revit",
        ["document_changed"]   = "Mdl_Err_DocumentChanged",
        ["revit_unavailable"]  = "Mdl_Err_RevitUnavailable",
    };

    /// <summary>The Mdl_Err_* resx key for a known code, or null when unmapped (caller falls back to Generic).</summary>
    public static string ForCode(string code) =>
        code != null && Map.TryGetValue(code, out var k) ? k : null;

    /// <summary>Every error code this feature distinguishes deliberately.</summary>
    public static IEnumerable<string> KnownCodes => Map.Keys;

    /// <summary>Every resource key an Mdl_Err_* answer can point at.</summary>
    public static IEnumerable<string> AllKeys => new HashSet<string>(Map.Values) { Generic };
}
