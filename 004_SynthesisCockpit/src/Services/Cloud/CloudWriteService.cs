using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SynthesisCockpit.Models;

namespace SynthesisCockpit.Services.Cloud
{
    internal sealed class CloudWriteOutcome
    {
        public bool Ok { get; set; }
        public string Error { get; set; }
        public bool WasConflict { get; set; }
    }

    /// <summary>
    /// Cockpit-side cloud write path: sends reservation actions to the cloud API.
    /// </summary>
    internal static class CloudWriteService
    {
        /// <summary>
        /// Sends an action carrying the row version. On success, applies the returned row
        /// to the in-memory entry. On version_conflict, also refreshes from the returned row
        /// (server truth) and returns WasConflict. Never throws on HTTP/domain errors —
        /// returns Ok=false + Error.
        /// </summary>
        public static async Task<CloudWriteOutcome> ActAsync(ReservationEntry entry, JObject resAction)
        {
            try
            {
                if (!CloudSession.IsCloudProject)
                    return new CloudWriteOutcome { Ok = false, Error = "no_cloud_project" };
                // An entry without a Uid has no row on the server yet, so there is nothing to act
                // on.
                if (entry == null || string.IsNullOrEmpty(entry.Uid))
                    return new CloudWriteOutcome { Ok = false, Error = "not_yet_synchronized" };

                // The row version is sent along so the server can reject a write based on a stale
                // state with version_conflict.
                var result = await CloudServices.Api
                    .ActAsync(CloudSession.CurrentProjectId, entry.Uid, entry.Version, resAction)
                    .ConfigureAwait(false);

                if (result.Ok)
                {
                    if (result.Value != null)
                        CloudModelAssembler.ApplyRow(entry, result.Value);
                    return new CloudWriteOutcome { Ok = true };
                }

                // On version_conflict the server returns the row's current state.
                var conflict = result.Error == "version_conflict";
                // After a conflict, the entry is overwritten with the server's row, so a retry
                // uses the current version.
                if (conflict && result.Value != null)
                    CloudModelAssembler.ApplyRow(entry, result.Value);
                return new CloudWriteOutcome { Ok = false, Error = result.Error, WasConflict = conflict };
            }
            catch (Exception ex)
            {
                LogService.Error(ex, "CloudWriteService.ActAsync failed");
                // Every exception, whatever its cause, is reported to callers as the "network"
                // code.
                return new CloudWriteOutcome { Ok = false, Error = "network" };
            }
        }
    }
}
