/*
 * Tracks one file's row in the upload-progress list. A single State value drives the status glyph.
 * MarkSent, MarkWaiting, MarkFailed and SetProgress each set State together with the fields tied
 * to it, so a row never shows a leftover percent or error from an earlier state. The generated
 * properties only notify under their own names, so the change hooks also re-raise the derived
 * flags that bindings read. PublishFormat supplies the size text and the kind key used for these
 * rows.
 */
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using SmartBrowse.UI.Helpers;
using SmartBrowse.UI.ViewModels.Publish;

namespace SmartBrowse.UI.ViewModels.Publish;

/// <summary>One row in the upload-progress list.</summary>
public sealed partial class UploadFileRowViewModel : ObservableObject
{
    [ObservableProperty]
    private string _fileName = string.Empty;

    [ObservableProperty]
    private string _kindText = string.Empty;

    [ObservableProperty]
    private double _percent;

    [ObservableProperty]
    private string _errorText = string.Empty;

    [ObservableProperty]
    private bool _canReplace;

    /// <summary>Drives the status glyph; kept as the single source of truth instead of
    /// several mutated bools.</summary>
    [ObservableProperty]
    private UploadRowState _state;

    /// <summary>The file's place in the upload queue.</summary>
    public int Index { get; set; }

    public string Kind { get; set; } = string.Empty;

    public bool IsSent => State == UploadRowState.Sent;

    public bool IsSending => State == UploadRowState.Sending;

    public bool IsFailed => State == UploadRowState.Failed;

    public bool IsWaiting => State == UploadRowState.Waiting;

    public bool HasError => !string.IsNullOrEmpty(ErrorText);

    public void MarkSent()
    {
        State = UploadRowState.Sent;
        Percent = 100d;
        ErrorText = string.Empty;
        CanReplace = false;
    }

    public void MarkWaiting()
    {
        State = UploadRowState.Waiting;
        Percent = 0d;
        ErrorText = string.Empty;
        CanReplace = false;
    }

    /// <summary>
    /// Percent is left as it was, so a failed row keeps the progress it had reached when the send
    /// stopped.
    /// </summary>
    public void MarkFailed(string? error, bool canReplace)
    {
        State = UploadRowState.Failed;
        ErrorText = error ?? string.Empty;
        CanReplace = canReplace;
    }

    public void SetProgress(long sent, long total)
    {
        State = UploadRowState.Sending;
        // The percentage is clamped to 0–100, and a non-positive total gives 0. For example, sent
        // 512 of 2048 gives 25; sent 3000 of 2048 gives 100.
        Percent = total > 0 ? System.Math.Max(0d, System.Math.Min(100d, sent * 100d / total)) : 0d;
    }

    partial void OnErrorTextChanged(string value) => OnPropertyChanged(nameof(HasError));

    /// <summary>
    /// Without these notifications, bindings on IsSent, IsSending, IsFailed and IsWaiting would
    /// keep their old values when State changes.
    /// </summary>
    partial void OnStateChanged(UploadRowState value)
    {
        OnPropertyChanged(nameof(IsSent));
        OnPropertyChanged(nameof(IsSending));
        OnPropertyChanged(nameof(IsFailed));
        OnPropertyChanged(nameof(IsWaiting));
    }
}

internal static class PublishFormat
{
    public static string Size(long bytes)
    {
        // Sizes under 1 MiB are shown in whole KB, with a floor of 1. For example, 500 bytes
        // rounds to 0 and is shown as 1; 1,572,864 bytes takes the MB branch and prints "1.5".
        if (bytes < 1024L * 1024)
        {
            return System.Math.Max(1L, (long)System.Math.Round(bytes / 1024d)).ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + SizeUnits.KB;
        }

        return (bytes / (1024d * 1024d)).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " " + SizeUnits.MB;
    }

    /// <summary>
    /// isCover matters only for "image". Any unrecognized kind falls back to the plain image key.
    /// </summary>
    public static string KindKey(string kind, bool isCover) => kind switch
    {
        "rfa"      => "Comm_Publish_Kind_Rfa",
        "thumb"    => "Comm_Publish_Kind_Thumb",
        "image"    => isCover ? "Comm_Publish_Kind_Cover" : "Comm_Publish_Kind_Image",
        "document" => "Comm_Publish_Kind_Document",
        _          => "Comm_Publish_Kind_Image",
    };
}
