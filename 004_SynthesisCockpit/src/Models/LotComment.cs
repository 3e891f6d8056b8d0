/*
 * Keeps the current remark for one lot alongside a timestamped history of remarks. AddComment
 * appends a history entry, copies its text, author id and timestamp into the current fields, and
 * raises change events. After deserialization, MigrateFromLegacy builds the history from the
 * current text when the stored record had text but no history.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace SynthesisCockpit.Models;

/// <summary>
/// Remarque par LOT (1 commentaire courant + historique horodaté complet).
/// </summary>
public class LotComment : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;
    void Notify([CallerMemberName] string name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    [JsonProperty("lot")]
    public string Lot { get; set; }

    [JsonProperty("text")]
    public string Text { get; set; }

    [JsonProperty("author_id")]
    public string AuthorId { get; set; }

    [JsonProperty("modified_at")]
    public DateTime? ModifiedAt { get; set; }

    [JsonProperty("history")]
    public List<CetCommentEntry> History { get; set; } = new();

    [JsonIgnore] public bool HasHistory => History.Count > 0;

    public void AddComment(string text, string authorInitials, string authorId)
    {
        // Uses local time (DateTime.Now). ModifiedAt below reuses this same value, so it always
        // matches the newest entry.
        var entry = new CetCommentEntry
        {
            Lot = Lot,
            Text = text,
            AuthorInitials = authorInitials,
            AuthorId = authorId,
            Timestamp = DateTime.Now
        };
        // The entry is appended before the current fields are overwritten, so the history also
        // holds the remark that is now current.
        History.Add(entry);
        Text = text;
        AuthorId = authorId;
        ModifiedAt = entry.Timestamp;
        // History is a plain List, so this event is what makes bindings read it again. Text,
        // AuthorId and ModifiedAt change without any event.
        Notify(nameof(History));
        Notify(nameof(HasHistory));
    }

    /// <summary>Migration rétro-compatible : si history est vide et Text rempli, seed une première entry.</summary>
    [OnDeserialized]
    private void MigrateFromLegacy(StreamingContext ctx)
    {
        // Json.NET runs this after it fills the properties. Whitespace-only text seeds nothing. A
        // missing ModifiedAt becomes DateTime.MinValue.
        if (History.Count == 0 && !string.IsNullOrWhiteSpace(Text))
            History.Add(new CetCommentEntry
            {
                Lot = Lot,
                Text = Text,
                AuthorInitials = null,    // on n'a pas l'info dans le format legacy
                AuthorId = AuthorId,
                Timestamp = ModifiedAt ?? DateTime.MinValue
            });
    }
}
