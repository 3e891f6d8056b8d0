using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Lordador.UI.Helpers;
using SmartBrowse.EventHandlers.Base;

namespace SmartBrowse.EventHandlers;

public sealed class DuplicateTypeRequest
{
    public long TypeId { get; set; }
}

/// <summary>NewTypeId is 0 when the duplicate failed.</summary>
public sealed class DuplicateTypeResult
{
    public long   NewTypeId   { get; set; }
    public string NewTypeName { get; set; } = string.Empty;
}

/// <summary>
/// Duplicates a family type under the first free name "&lt;name&gt; 2", "&lt;name&gt; 3"… among the
/// family's types.
/// </summary>
public sealed class DuplicateTypeEventHandler
    : RevitEventHandlerBase<DuplicateTypeRequest, DuplicateTypeResult>
{
    public override Type RequestType => typeof(DuplicateTypeRequest);
    public override string GetName() => "SmartBrowse.DuplicateType";

    protected override DuplicateTypeResult ExecuteCore(UIApplication app, DuplicateTypeRequest req)
    {
        var uidoc = app.ActiveUIDocument;
        if (uidoc is null) return new DuplicateTypeResult();

        var doc = uidoc.Document;
        if (doc.GetElement(new ElementId(req.TypeId)) is not FamilySymbol symbol)
            return new DuplicateTypeResult();

        var taken = new HashSet<string>(
            symbol.Family.GetFamilySymbolIds().Select(id => doc.GetElement(id)?.Name ?? string.Empty),
            StringComparer.OrdinalIgnoreCase);
        string newName = UniqueName(symbol.Name, taken);

        var tx = new Transaction(doc, LocalizationService.GetString("Tx_DuplicateType"));
        tx.Start();
        try
        {
            var copy = symbol.Duplicate(newName);
            tx.Commit();
            return new DuplicateTypeResult { NewTypeId = copy.Id.Value, NewTypeName = copy.Name };
        }
        catch (Exception ex)
        {
            tx.RollBack();
            Serilog.Log.Warning(ex, "DuplicateType: {Type} could not be duplicated", symbol.Name);
            return new DuplicateTypeResult();
        }
    }

    private static string UniqueName(string baseName, ISet<string> taken)
    {
        for (int i = 2; ; i++)
        {
            var candidate = $"{baseName} {i}";
            if (!taken.Contains(candidate)) return candidate;
        }
    }
}
