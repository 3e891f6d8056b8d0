/*
 * Persistence contract for the opening model stored at a central path. It covers loading, saving
 * with updated entries, backups, corruption detection and restoring the latest backup. It also
 * derives that path from the Revit central path and checks whether it is reachable.
 */
using System.Collections.Generic;
using SynthesisCockpit.Models;

namespace SynthesisCockpit.Services.Persistence;

public interface IOpnPersistenceService
{
    OpeningModel LoadFromCentral(string centralOpnPath);
    void SaveToCentral(string centralOpnPath, OpeningModel model, IEnumerable<ReservationEntry> updatedEntries);
    void CreateBackup(string centralOpnPath);
    bool DetectCorruption(string path);
    bool RestoreLatestBackup(string centralOpnPath);
    string GetCentralOpnPath(string revitCentralPath);
    bool IsCentralAccessible(string centralOpnPath);
}
