namespace SynthesisCockpit.Services.Worksharing;

/// <summary>Who holds an element of a workshared model, seen from the current user.</summary>
public sealed class CheckoutInfo
{
    /// <summary>Revit user name of the borrower; empty when nobody else holds it.</summary>
    public string BorrowerName { get; set; } = string.Empty;
    public bool IsEditableByCurrentUser { get; set; } = true;
    public string StatusText { get; set; } = string.Empty;
}
