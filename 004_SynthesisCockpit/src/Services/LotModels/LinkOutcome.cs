/*
 * Carries the result of one link operation: success flag, failure code and detail, the link's type
 * and instance ids, and how placement was resolved.
 */
using Autodesk.Revit.DB;
using SynthesisCockpit.Services.Cloud.Logic.LotModels;
using System.IO;

namespace SynthesisCockpit.Services.LotModels
{
    /// <summary>
    /// Outcome of one Revit link operation. Pure data.
    /// </summary>
    internal sealed class LinkOutcome
    {
        public string Path { get; set; }
        public bool Ok { get; set; }
        public bool UsedOriginFallback { get; set; }
        /// <summary>
        /// Holds a failure code such as the gateway's refusal codes; those outcomes leave Ok false.
        /// </summary>
        public string Error { get; set; }
        public string Detail { get; set; }
        public long TypeId { get; set; }
        public long InstanceId { get; set; }
        internal bool PlacedShared { get; set; }
    }

}
