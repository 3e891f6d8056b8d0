using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using SynthesisCockpit.Models;
using SynthesisCockpit.Models.Auth;
using SynthesisCockpit.Services.Persistence;

namespace SynthesisCockpit.Services.Auth;

/// <summary>
/// Local (.opn) projects: a model's project is the .opn beside it (or beside its central),
/// named after the project block of that file.
/// </summary>
public sealed class DalrebexProjectService : IDalrebexProjectService
{
    public static DalrebexProjectService Instance { get; } = new DalrebexProjectService();

    private List<DalrebexProject> _known = new();

    /// <summary>The projects known from earlier sessions (<see cref="SaveProjectCache"/>).</summary>
    private static string CacheFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Lordador", "SynthesisCockpit", "projects.json");

    /// <summary>
    /// An unreadable cache leaves the known list empty instead of failing the singleton's
    /// construction.
    /// </summary>
    private DalrebexProjectService()
    {
        try
        {
            if (File.Exists(CacheFile))
                _known = JsonConvert.DeserializeObject<List<DalrebexProject>>(File.ReadAllText(CacheFile)) ?? new();
        }
        catch (Exception ex) { LogService.Warning("Project cache not read: {Message}", ex.Message); }
    }

    /// <summary>
    /// Returns a copy, so callers cannot change the known list.
    /// </summary>
    public List<DalrebexProject> GetUserProjects() => new List<DalrebexProject>(_known);

    public DalrebexProject CreateProject(CreateProjectRequest request, Document doc)
    {
        // A null request or name falls back to the document title; the id is a new GUID as 32 hex
        // digits.
        var project = new DalrebexProject { Id = Guid.NewGuid().ToString("N"), Name = request?.Name ?? doc?.Title };
        Remember(project);
        SessionContext.InitializeProject(project);
        return project;
    }

    public bool OpenProject(string projectId)
    {
        // Ids compare case-insensitively, as in Remember.
        var p = _known.Find(k => string.Equals(k.Id, projectId, StringComparison.OrdinalIgnoreCase));
        if (p == null) return false;
        SessionContext.InitializeProject(p);
        return true;
    }

    /// <summary>The .opn path of a model: beside its file, or beside its central.</summary>
    public static string? OpnPathFor(Document doc)
    {
        if (doc == null) return null;
        string? path = doc.PathName;
        // With no PathName, a workshared model uses its central's path; if that lookup fails the
        // model has no .opn.
        if (string.IsNullOrEmpty(path) && doc.IsWorkshared)
        {
            try { path = ModelPathUtils.ConvertModelPathToUserVisiblePath(doc.GetWorksharingCentralModelPath()); }
            catch { path = null; }
        }
        if (string.IsNullOrEmpty(path)) return null;
        var opn = new OpnPersistenceService().GetCentralOpnPath(path);
        if (File.Exists(opn)) return opn;
        // Second try: the .opn beside the central, for a model whose own folder has none.
        if (doc.IsWorkshared)
        {
            try
            {
                var central = ModelPathUtils.ConvertModelPathToUserVisiblePath(doc.GetWorksharingCentralModelPath());
                var centralOpn = new OpnPersistenceService().GetCentralOpnPath(central);
                if (File.Exists(centralOpn)) return centralOpn;
            }
            catch { }
        }
        return null;
    }

    public bool TryDetectProjectFromRvt(Document doc, out DalrebexProject project)
    {
        project = null;
        var opn = OpnPathFor(doc);
        if (opn == null) return false;
        // Read and parse exceptions are not caught here; they reach the caller.
        var header = JsonConvert.DeserializeObject<OpnHeader>(File.ReadAllText(opn));
        // Id is the project code, or the .opn file name when the code is empty; Name falls back to
        // the file name the same way.
        project = new DalrebexProject
        {
            Id = string.IsNullOrEmpty(header?.Project?.Code) ? Path.GetFileNameWithoutExtension(opn) : header.Project.Code,
            Name = header?.Project?.Name ?? Path.GetFileNameWithoutExtension(opn),
        };
        Remember(project);
        return true;
    }

    /// <summary>
    /// Failures are logged, not thrown; the in-memory list is unchanged.
    /// </summary>
    public void SaveProjectCache()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CacheFile)!);
            File.WriteAllText(CacheFile, JsonConvert.SerializeObject(_known, Formatting.Indented));
        }
        catch (Exception ex) { LogService.Warning("Project cache not saved: {Message}", ex.Message); }
    }

    private void Remember(DalrebexProject p)
    {
        // Removing by id first keeps one entry per id, so the newer project replaces the older and
        // moves to the end.
        _known.RemoveAll(k => string.Equals(k.Id, p.Id, StringComparison.OrdinalIgnoreCase));
        _known.Add(p);
    }

    private sealed class OpnHeader
    {
        [JsonProperty("project")] public ProjectBlock Project { get; set; }
    }
}
