/*
 * Worksharing awareness contract: per-element checkout info, a full refresh, and subscription to
 * application events.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace SynthesisCockpit.Services.Worksharing;

public interface IWorksharingAwarenessService
{
    CheckoutInfo GetCheckoutInfo(Document doc, ElementId elementId);
    void RefreshAll();
    void SubscribeToEvents(UIControlledApplication app);
}
