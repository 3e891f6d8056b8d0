/*
 * Shows the lines of a finished BCF import and lets the user either close or ask for a review.
 * Whichever button is used, CloseRequested is raised, and the opener reads ReviewRequested
 * afterwards to know whether a review was asked.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lordador.UI.Helpers;
using Production.Services.Data.Bcfzip;

namespace Production.UI.ViewModels.Import;

internal sealed partial class BcfImportReportViewModel : ObservableObject
{
    public BcfImportReportViewModel(IReadOnlyList<UiLine> lines, bool canReview, int differences)
    {
        Lines = ImportLineViewModel.Of(lines, L);
        CanReview = canReview;
        ReviewLabel = ImportRunRules.ReviewLabel(differences).Format(L);
    }

    public IReadOnlyList<ImportLineViewModel> Lines { get; }

    public bool CanReview { get; }

    public string ReviewLabel { get; }

    public bool ReviewRequested { get; private set; }

    public event EventHandler CloseRequested;

    [RelayCommand]
    private void Review()
    {
        // A review counts only when it was offered; otherwise the button just closes.
        ReviewRequested = CanReview;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void Close() => CloseRequested?.Invoke(this, EventArgs.Empty);

    private static string L(string key) => Localizer.Instance[key];
}
