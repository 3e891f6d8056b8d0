/*
 * Cache of family records keyed by project file path, with a preview per family id and a status
 * per path. It also offers operations on the whole store: peek all, size, file path and clear.
 * TryGet and TryGetPreview return nullable results.
 */
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using SmartBrowse.Models;
using SmartBrowse.UI.Data;

namespace SmartBrowse.Services.ProjectReader;

public interface IProjectFamiliesCacheStore
{
    IReadOnlyList<ProjectFamilyRecord>? TryGet(string path);
    void Put(string path, IReadOnlyList<ProjectFamilyRecord> families);
    ProjectCacheStatus GetStatus(string path);
    BitmapSource? TryGetPreview(string path, long familyId);
    IReadOnlyList<ProjectFamilyRecord> PeekAll();
    void Remove(string path);
    string CacheFilePath { get; }
    long ComputeSizeBytes();
    void ClearAll();
}
