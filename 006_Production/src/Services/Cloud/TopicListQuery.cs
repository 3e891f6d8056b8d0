using System;

namespace Production.Services.Cloud
{
    /// <summary>
    /// Les requêtes de lecture qui portent sur la LISTE des topics d'une session.
    /// </summary>
    internal static class TopicListQuery
    {
        /// <summary>Les topics d'une session avec, en bloc, leurs points de vue et les commentaires qui en
        /// épinglent un.</summary>
        public static string WithCardImages(Guid bcfId) =>
            "sqm_bcf_topic?bcf_id=eq." + bcfId.ToString("D")
            + "&select=*"
            + ",sqm_bcf_viewpoint(id,guid,snapshot_key,thumb_key,sort_order,created_at)"
            + ",sqm_bcf_comment(viewpoint_id)&sqm_bcf_comment.viewpoint_id=not.is.null"
            + "&order=ref_no";

        /// <summary>Les topics d'une session, sans embarqué.</summary>
        public static string Plain(Guid bcfId) =>
            "sqm_bcf_topic?bcf_id=eq." + bcfId.ToString("D") + "&select=*&order=ref_no";

        /// <summary>
        /// Un REFUS de REQUÊTE (400 ou 300) — distinct d'un refus des DROITS.
        /// </summary>
        public static bool IsRequestRefusal(int status) => status == 400 || status == 300;
    }
}
