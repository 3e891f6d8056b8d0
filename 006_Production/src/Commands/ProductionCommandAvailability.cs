using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Production.Commands;

/// <summary>
/// Both Production buttons work with no document open (the window and the check-in form need
/// none), so they stay enabled where Revit would grey a command out by default.
/// </summary>
public class ProductionCommandAvailability : IExternalCommandAvailability
{
    public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories) => true;
}
