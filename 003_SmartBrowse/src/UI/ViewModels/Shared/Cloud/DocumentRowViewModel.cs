/*
 * A row for one family document: text derived from the document's title, kind, file name and size,
 * and an open command that downloads the file into a per-family folder under the downloads root
 * and then opens it with the associated application. The constructor swaps null arguments for
 * empty values, so the stored fields are never null. OpenAsync sets IsBusy, which also turns
 * CanOpen false, and resets it in finally. Failures are logged and passed to the optional error
 * callback, with a message chosen by the step that failed.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SmartBrowse.Infrastructure;
using SmartBrowse.Models.Cloud;
using SmartBrowse.Services.Cloud;
using SmartBrowse.UI.Logic.Cloud;

namespace SmartBrowse.UI.ViewModels.Shared.Cloud;

/// <summary>A document in the Documents tab. Click opens it: downloaded to the chosen downloads
/// folder and opened with the associated application.</summary>
public sealed partial class DocumentRowViewModel : ObservableObject
{
    /// <summary>The family this document belongs to — used in log messages.</summary>
    private readonly string _familyId;

    /// <summary>
    /// These three values only feed DownloadPaths.DocumentsFolder to pick the target subfolder; a
    /// null _reportError means failures are only logged.
    /// </summary>
    private readonly bool _isManufacturer;
    private readonly string _ownerOrBrand;
    private readonly string _familyName;
    private readonly Action<string>? _reportError;

    public DocumentRowViewModel(
        FamilyDocument doc,
        string familyId,
        Action<string>? reportError,
        bool isManufacturer,
        string ownerOrBrand,
        string familyName)
    {
        _doc = doc ?? new FamilyDocument();
        _familyId = familyId ?? string.Empty;
        _isManufacturer = isManufacturer;
        _ownerOrBrand = ownerOrBrand ?? string.Empty;
        _familyName = familyName ?? string.Empty;
        _reportError = reportError;
    }

    private readonly FamilyDocument _doc;

    /// <summary>
    /// A blank or whitespace title falls back to the kind label.
    /// </summary>
    public string Title =>
          !string.IsNullOrWhiteSpace(_doc.Title)
              ? _doc.Title!
              : CloudText.DocKindLabel(_doc.Kind);

    public string KindText => CloudText.DocKindLabel(_doc.Kind);

    public string ExtText
    {
        get
        {
            // For "Manual.pdf" this yields "PDF"; a file name without an extension yields "DOC".
            var ext = Path.GetExtension(_doc.FileName ?? string.Empty).TrimStart('.').ToUpperInvariant();
            return ext.Length > 0 ? ext : "DOC";
        }
    }

    public string MetaText
    {
        get
        {
            var name = (_doc.FileName ?? string.Empty).Trim();
            // Title already shows the kind when the title is blank, so the kind is only used here
            // when a real title is shown, avoiding repeating it.
            if (name.Length == 0 && !string.IsNullOrWhiteSpace(_doc.Title))
                name = KindText;
            var size = CloudText.FileSize(_doc.SizeBytes);
            if (name.Length == 0) return size;
            // For "a.pdf" and a size text of "2 MB" this gives "a.pdf · 2 MB"; an empty size text
            // leaves just the name.
            return size.Length == 0 ? name : $"{name} · {size}";
        }
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanOpen))]
    private bool _isBusy;

    public bool CanOpen => !string.IsNullOrEmpty(_doc.Url) && !IsBusy;

    [RelayCommand]
    private async Task OpenAsync()
    {
        // The command declares no CanExecute, so the guard here stops a second click from starting
        // another download while one runs.
        if (!CanOpen) return;
        IsBusy = true;
        // Read once so the folder-computation catch can report the same root that was used.
        var rootFolder = DownloadPreferences.Folder;
        string? folder = null;
        try
        {
            folder = DownloadPaths.DocumentsFolder(
                rootFolder,
                _isManufacturer,
                _ownerOrBrand,
                _familyName);
            var savedPath = await CloudFileOpener
                .DownloadToFolderAsync(_doc.Url!, folder, _doc.FileName)
                .ConfigureAwait(true);
            CloudFileOpener.OpenFile(savedPath);
        }
        catch (DocumentSaveException ex)
        {
            // Saving the document itself failed — report it rather than attempting to open a file that wasn't saved.
            Serilog.Log.Warning(ex.InnerException ?? ex,
                "Saving document {File} for family {FamilyId} to {Folder} failed",
                _doc.FileName, _familyId, folder);
            _reportError?.Invoke(CloudText.LF("Cloud_DocSaveFailed", folder!));
        }
        catch (Exception ex) when (folder is null &&
            (ex is IOException or UnauthorizedAccessException or PathTooLongException or
             NotSupportedException or ArgumentException))
        {
            // Couldn't even compute the folder (bad root+manufacturer/family name).
            Serilog.Log.Warning(ex,
                "Computing the documents folder for {File} under {Root} failed",
                _doc.FileName, rootFolder);
            // This branch is reached only while folder is still null, meaning DocumentsFolder
            // itself threw, so the root folder is reported instead.
            _reportError?.Invoke(CloudText.LF("Cloud_DocSaveFailed", rootFolder));
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Opening document {File} failed", _doc.FileName);
            _reportError?.Invoke(CloudText.L("Cloud_OpenDocFailed"));
        }
        finally
        {
            // Runs on success and on every failure, so the row becomes openable again.
            IsBusy = false;
        }
    }

    /// <summary>Re-localize after a culture switch.</summary>
    public void RaiseLocalized()
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(KindText));
        OnPropertyChanged(nameof(MetaText));
    }
}
