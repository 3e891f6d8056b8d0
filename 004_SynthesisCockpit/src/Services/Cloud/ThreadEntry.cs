using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace SynthesisCockpit.Services.Cloud
{
    /// <summary>Variante d&#x27;une entr&#233;e du fil local d&#x27;une r&#233;servation.</summary>
    public enum ThreadEntryKind
    {
        /// <summary>Commentaire normal.</summary>
        Comment,
        /// <summary>Note inline.</summary>
        Note,
        /// <summary>Ligne syst&#232;me gris&#233;e.</summary>
        SystemLine
    }

    /// <summary>
    /// Entr&#233;e pr&#233;par&#233;e du fil local : commentaire direct, note inline ou
    /// ligne syst&#232;me. Donn&#233;es pures (pas de WPF), d&#233;rivables des
    /// &#233;v&#233;nements d&#233;cod&#233;s.
    /// </summary>
    public sealed class ThreadEntry
    {
        public ScEvent Source;
        public ThreadEntryKind Kind;
        public string Text;
        /// <summary>
        /// Not meaningful for SystemLine entries.
        /// </summary>
        public bool IsMine; // n/a sur SystemLine
        /// <summary>
        /// Marks where a date separator goes before this entry.
        /// </summary>
        public bool StartsNewDay;
        /// <summary>
        /// Null when the event has no usable time.
        /// </summary>
        public DateTime? LocalTime;
    }

    /// <summary>
    /// S&#233;paration du fil en conversation et journal.
    /// </summary>
    public sealed class ThreadSplit
    {
        public IReadOnlyList<ThreadEntry> Conversation;
        public IReadOnlyList<ThreadEntry> Journal;
    }
}
