/*
 * Handler tied to a RequestType: SetPendingRequest takes a request together with the
 * TaskCompletionSource that carries its object result.
 */
using System;
using System.Threading.Tasks;
using Autodesk.Revit.UI;

namespace SmartBrowse.Services.Revit;

public interface IRevitEventHandler
{
    Type RequestType { get; }

    ExternalEvent ExternalEvent { get; }

    void SetPendingRequest(object request, TaskCompletionSource<object> tcs);
}
