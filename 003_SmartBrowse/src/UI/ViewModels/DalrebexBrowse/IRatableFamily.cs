using System.Threading.Tasks;

namespace SmartBrowse.UI.ViewModels.DalrebexBrowse;

/// <summary>
/// A catalog card the viewer can rate from the browser surface (ftr-0430.1).
/// </summary>
public interface IRatableFamily
{
    /// <summary>
    /// Zero when the viewer has given no rating.
    /// </summary>
    int CurrentUserStars { get; }

    /// <summary>
    /// Stars is the viewer's new rating for this card.
    /// </summary>
    Task RateAsync(int stars);
}
