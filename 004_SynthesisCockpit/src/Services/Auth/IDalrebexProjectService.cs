/*
 * Project contract: list the user's projects, create one for a document, open one by id, detect
 * one from the RVT file, and persist the project cache.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using SynthesisCockpit.Models.Auth;

namespace SynthesisCockpit.Services.Auth;

public interface IDalrebexProjectService
{
    List<DalrebexProject> GetUserProjects();
    DalrebexProject CreateProject(CreateProjectRequest request, Document doc);
    bool OpenProject(string projectId);
    bool TryDetectProjectFromRvt(Document doc, out DalrebexProject project);
    void SaveProjectCache();
}
