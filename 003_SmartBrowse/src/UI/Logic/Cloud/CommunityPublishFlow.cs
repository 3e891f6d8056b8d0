using System;
using System.Collections.Generic;
using SmartBrowse.Models.Cloud;

namespace SmartBrowse.UI.Logic.Cloud;

/// <summary>
/// What one best-effort upload produced. Only ONE of the end states is true; the rest explain why.
/// </summary>
public sealed class UploadOutcome
{
    public bool Submitted { get; set; }

    /// <summary>The file that failed, so it can be replaced rather than the whole submission restarted.</summary>
    public string? FailedFileName { get; set; }

    /// <summary>The server's answer, verbatim — the code is what decides what happens next.</summary>
    public CommunityApiException? Error { get; set; }

    /// <summary>The user cancelled. Distinct from a failure: nothing started then failed.</summary>
    public bool Cancelled { get; set; }

    /// <summary>A file replaced, changed or removed between the offer and now — the claim no longer matches the server, so nothing can be complete until a new submission is started.</summary>
    public ResumeCheck LocalFileCheck { get; set; }

    /// <summary>Anything else — a network error, a file missing on disk.</summary>
    public System.Exception? OtherError { get; set; }
}

/// <summary>
/// What can happen after an upload stops short.
/// </summary>
public enum UploadNextStep
{
    /// <summary>The test version is live on the gallery.</summary>
    Success,

    /// <summary>Back to review, with the server's answer on screen; start again from checks.</summary>
    Retry,

    /// <summary>The submission is upload-in-progress again and a file can be sent again — nothing replaced, nothing reconstructed.</summary>
    Resume,

    /// <summary>A file is too large / the wrong type / has a bad name. One file is replaced; the submission and its upload address are kept, so nothing already uploaded needs doing again.</summary>
    ReplaceFile,

    /// <summary>The local file is no longer what the submission claimed — replaced, changed or removed. The old submission is cancelled and a new offer is made from current data.</summary>
    CancelAndRestart,

    /// <summary>Nothing to act on here — the upload was stopped.</summary>
    Paused,

    /// <summary>The submission is gone or cannot be submitted — a fresh one replaces it.</summary>
    Gone,
}

/// <summary>
/// Turns the result of an upload into the next step, and server codes into the language keys shown to the publisher.
/// </summary>
public static class CommunityPublishFlow
{
    /// <summary>Replace the named file and try again — the submission and everything already uploaded are kept.</summary>
    private static readonly System.Collections.Generic.HashSet<string> ReplaceableCodes = new(System.StringComparer.Ordinal)
    {
        "file_too_large",
        "bad_file_type",
        "bad_file_name",
    };

    /// <summary>
    /// These codes mean the submission as a whole is unusable, so it is cancelled and a new offer
    /// is made.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> RestartCodes = new(System.StringComparer.Ordinal)
    {
        "submission_incomplete",
        "too_many_files",
        "images_not_replaced",
        "documents_not_replaced",
        "sha256_required",
        "bad_kind",
        "bad_label",
        "bad_doc_kind",
        "bad_title",
        "invalid_key",
    };

    /// <summary>
    /// These map to Gone: the submission is no longer there or no longer accepting files.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> GoneCodes = new(System.StringComparer.Ordinal)
    {
        "submission_not_uploading",
        "submission_not_found",
        "family_not_found",
        "submission_not_active",
    };

    public static UploadNextStep Classify(UploadOutcome outcome)
    {
        if (outcome == null)
        {
            // A null outcome gives no evidence either way, so it falls back to the most
            // conservative step.
            return UploadNextStep.Retry;
        }

        if (outcome.Submitted)
        {
            return UploadNextStep.Success;
        }

        // A cancel is checked before the local-file check, so stopping never forces a restart.
        if (outcome.Cancelled)
        {
            return UploadNextStep.Paused;
        }

        // The local copy does not match what was claimed — whatever the server says, the claim is no longer true. Nothing already uploaded can be recovered against a hash that no longer matches.
        if (outcome.LocalFileCheck != ResumeCheck.Ok)
        {
            return UploadNextStep.CancelAndRestart;
        }

        var err = outcome.Error;
        if (err != null)
        {
            var code = err.Code ?? string.Empty;
            if (ReplaceableCodes.Contains(code))
            {
                // A replaceable code with no file name cannot say which file to swap, so the whole
                // submission restarts instead.
                return !string.IsNullOrEmpty(outcome.FailedFileName) ? UploadNextStep.ReplaceFile : UploadNextStep.CancelAndRestart;
            }

            if (RestartCodes.Contains(code))
            {
                return UploadNextStep.CancelAndRestart;
            }

            if (GoneCodes.Contains(code))
            {
                return UploadNextStep.Gone;
            }

            // An unknown server code, like a bare OtherError, ends in Retry.
            return UploadNextStep.Retry;
        }

        return UploadNextStep.Retry;
    }

    /// <summary>Whether a file of this kind can be replaced on its own.</summary>
    public static bool IsReplaceableKind(string kind)
    {
        // Thumbnails are not in this list, so a thumbnail problem cannot be fixed by replacing
        // that file alone.
        return kind == CommunityPublishFiles.KindRfa
            || kind == CommunityPublishFiles.KindImage
            || kind == CommunityPublishFiles.KindDocument;
    }

    /// <summary>Turn a server code into the language key shown to the publisher. Unknown codes fall back to the generic line — never a raw code, and never a hardcoded English string.</summary>
    public static string ErrorKey(string? code)
    {
        // Only listed codes are turned into keys, so a server code can never build a key that does
        // not exist.
        return code != null && KnownErrorCodes.Contains(code)
            ? "Comm_Publish_Err_" + code
            : "Cloud_Err_Generic";
    }

    public static string MissingKey(string? code)
    {
        return code != null && KnownMissing.Contains(code)
            ? "Comm_Publish_Missing_" + code
            : "Cloud_Err_Generic";
    }

    public static string BlockerKey(PublishBlocker b)
    {
        // The key comes straight from the enum member name, so renaming a member also renames the
        // language key it needs.
        return "Comm_Publish_Block_" + b;
    }

    public static string FileProblemKey(PublishFileProblem p)
    {
        return "Comm_Publish_File_" + p;
    }

    private static readonly System.Collections.Generic.HashSet<string> KnownErrorCodes = new(System.StringComparer.Ordinal)
    {
        "file_too_large",
        "bad_file_type",
        "bad_file_name",
        "file_missing",
        "upload_failed",
        "submission_incomplete",
        "submission_not_uploading",
        "submission_not_found",
        "submission_active",
        "submission_not_active",
        "family_not_submittable",
        "family_not_found",
        "too_many_files",
        "account_suspended",
        "suspended",
        "name_required",
        "name_too_long",
        "bad_category",
        "bad_revit_version",
        "revit_version_required",
        "changelog_too_long",
        "bad_source_url",
        "bad_tags",
        "description_too_long",
        "unauthorized",
        "rfa_hash_and_size_required",
    };

    private static readonly System.Collections.Generic.HashSet<string> KnownMissing = new(System.StringComparer.Ordinal)
    {
        "files_unconfirmed",
        "rfa_required",
        "thumb_required",
        "revit_version_required",
        "changelog_required",
        "no_change",
    };
}
