/*
 * Declares the request and result types for a handler registered as
 * SmartBrowse.CopyFamilyFromProject. Its ExecuteCore returns a result with Success false and an
 * empty FamilyName, and reads neither the application nor the request.
 */
using Autodesk.Revit.DB;
using Lordador.UI.Helpers;
using SmartBrowse.EventHandlers.Base;
using SmartBrowse.Infrastructure;

namespace SmartBrowse.EventHandlers;

public sealed class CopyFamilyFromProjectRequest
{
    public long   FamilyId      { get; set; }
    /// <summary>
    /// Declared non-null with null!, so it stays null until a caller assigns it; nothing here
    /// checks it.
    /// </summary>
    public string SourceRvtPath { get; set; } = null!;
    public bool   AutoPlace     { get; set; } = false;
}
public sealed class CopyFamilyFromProjectResult
{
    public bool   Success    { get; set; }
    public string FamilyName { get; set; } = null!;
}

public sealed class CopyFamilyFromProjectEventHandler
    : RevitEventHandlerBase<CopyFamilyFromProjectRequest, CopyFamilyFromProjectResult>
{
    public override Type RequestType => typeof(CopyFamilyFromProjectRequest);
    public override string GetName() => "SmartBrowse.CopyFamilyFromProject";

    protected override CopyFamilyFromProjectResult ExecuteCore(
        Autodesk.Revit.UI.UIApplication app,
        CopyFamilyFromProjectRequest req)
    {
        return new CopyFamilyFromProjectResult { Success = false, FamilyName = string.Empty };
    }
}
