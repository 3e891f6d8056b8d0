/*
 * Snapshot of the active Revit document for the models panel: whether one exists, its worksharing
 * state, central path, identity key, title and existing links.
 */
using SynthesisCockpit.Services.Cloud.Logic.LotModels;
using System.Collections.Generic;

namespace SynthesisCockpit.Services.LotModels
{
    internal sealed class ModelsDocInfo
    {
        public bool HasDocument { get; set; }
        public bool IsWorkshared { get; set; }
        public string CentralPath { get; set; }
        public string DocKey { get; set; }        // normalized doc path (or title for unsaved)
        public string Title { get; set; }
        public IReadOnlyList<DocLink> Links { get; set; } = new List<DocLink>();
    }

}
