using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace SynthesisCockpit.Services.Cloud
{
    /// <summary>
    /// Entr&#233;e pr&#233;par&#233;e du fil local : message ou &#233;v&#233;nement. Donn&#233;es pures (pas de WPF), d&#233;rivables des
    /// &#233;v&#233;nements d&#233;cod&#233;s.
    /// </summary>
    public sealed class ThreadEntry
    {
        public ScEvent Source;
        public ThreadEntryKind Kind;
        public string Text;
        /// <summary>
        /// Not meaningful for Event entries.
        /// </summary>
        public bool IsMine; // n/a sur Event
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
