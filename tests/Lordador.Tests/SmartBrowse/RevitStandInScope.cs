using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Lordador.Tests.SmartBrowse;

/// <summary>The stand-in Revit session and other process-wide state: one test at a time.</summary>
[CollectionDefinition("SmartBrowseRevit", DisableParallelization = true)]
public sealed class SmartBrowseRevitCollection { }

/// <summary>A stand-in Revit session with one open project document made current.</summary>
internal sealed class RevitSession
{
    public Application App { get; } = new();
    public UIApplication UiApp { get; }
    public Document Doc { get; }

    public RevitSession(string title = "Project1")
    {
        UiApp = new UIApplication(App);
        UIApplication.Current = UiApp;
        Doc = new Document(title, "", App);
        UiApp.Activate(Doc);
    }

    /// <summary>A loaded family with its types; returns the family and its types in order.</summary>
    public (Family Family, FamilySymbol[] Types) AddFamily(string name, string category, params string[] typeNames)
    {
        var family = Doc.AddElement(new Family { Name = name, FamilyCategory = new Category(category) });
        var types = typeNames.Select(t => Doc.AddElement(new FamilySymbol { Name = t, Family = family })).ToArray();
        return (family, types);
    }

    public void Place(FamilySymbol type, int count)
    {
        for (int i = 0; i < count; i++)
            Doc.AddElement(new FamilyInstance { Symbol = type, TypeId = type.Id });
    }
}
