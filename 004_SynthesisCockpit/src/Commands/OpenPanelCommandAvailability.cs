/*
 * Availability check that returns true, so the panel command is enabled in every context.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace SynthesisCockpit.Commands;

public class OpenPanelCommandAvailability : IExternalCommandAvailability
{
    public bool IsCommandAvailable(UIApplication app, CategorySet selectedCategories)
    {
        return true;
    }
}
