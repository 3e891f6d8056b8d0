/*
 * Subscribe and Unsubscribe attach it to and detach it from a ControlledApplication;
 * FamilyTypesChanged reports changes to family types.
 */
using System;
using Autodesk.Revit.ApplicationServices;

namespace SmartBrowse.Services.Revit;

public interface IFamilyChangedNotifier
{
    event EventHandler<FamilyTypesChangedEventArgs>? FamilyTypesChanged;

    void Subscribe(ControlledApplication app);

    void Unsubscribe(ControlledApplication app);
}
