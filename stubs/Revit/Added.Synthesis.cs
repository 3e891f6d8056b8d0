// Stand-in for Revit's API (RevitAPI.dll, Autodesk.Revit.DB): the members Synthesis Cockpit (004)
// calls that the other stand-in files lack, with plain in-memory behaviour. Not Autodesk's code.
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Workset
    {
        /// <summary>Creates a user workset in a workshared document (inside a transaction in Revit).</summary>
        public static Workset Create(Document document, string name)
        {
            if (!document.IsWorkshared) throw new Exceptions.InvalidOperationException("The document is not workshared.");
            if (document.Worksets.Any(w => w.Name == name)) throw new Exceptions.ArgumentException("A workset with this name already exists.");
            int next = document.Worksets.Count == 0 ? 1 : document.Worksets.Max(w => w.Id.IntegerValue) + 1;
            var ws = new Workset(new WorksetId(next), name, WorksetKind.UserWorkset) { Owner = document.Application?.Username ?? "" };
            document.Worksets.Add(ws);
            return ws;
        }
    }

    public static partial class WorksharingUtils
    {
        /// <summary>The checkout status of an element and, when someone holds it, who.</summary>
        public static CheckoutStatus GetCheckoutStatus(Document document, ElementId id, out string owner)
        {
            owner = document.ElementOwners.TryGetValue(id, out var o) ? o ?? "" : "";
            return GetCheckoutStatus(document, id);
        }
    }
}
