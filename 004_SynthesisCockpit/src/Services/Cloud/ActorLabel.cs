using System;
using System.Collections.Generic;

namespace SynthesisCockpit.Services.Cloud
{
    /// <summary>Kind of label to display for an actor id in an event/thread.</summary>
    internal enum ActorLabelKind { Me, Named, Removed, Unknown }

    /// <summary>
    /// Résolution pure d&#x27;un actor_id en libellé :
    /// moi, sinon nom, sinon « Membre retiré ». "Inconnu" ne reste que
    /// pour un actor_id vide.
    /// </summary>
    internal static class ActorLabel
    {
        /// <summary>
        /// Order matters: "me" wins over a matching name, and a missing or blank name gives Removed
        /// rather than Unknown.
        /// </summary>
        public static (ActorLabelKind Kind, string Text) Resolve(
            string actorId,
            IReadOnlyDictionary<string, string> actors,
            string myUserId)
        {
            if (string.IsNullOrEmpty(actorId))
                return (ActorLabelKind.Unknown, null);
            // With an empty myUserId nobody is "me", so an empty ID cannot match an empty current
            // user.
            if (!string.IsNullOrEmpty(myUserId) &&
                string.Equals(actorId, myUserId, StringComparison.OrdinalIgnoreCase))
                return (ActorLabelKind.Me, null);
            if (actors != null && actors.TryGetValue(actorId, out var name) &&
                !string.IsNullOrWhiteSpace(name))
                return (ActorLabelKind.Named, name);
            return (ActorLabelKind.Removed, null);
        }
    }
}
