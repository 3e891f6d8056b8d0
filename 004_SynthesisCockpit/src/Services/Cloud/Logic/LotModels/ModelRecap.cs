using System.Collections.Generic;

namespace SynthesisCockpit.Services.Cloud.Logic.LotModels
{
    public enum RecapLineKind { Failure, Skip, Note }

    /// <summary>One recap detail line: localization key + args (+ failure code/detail).</summary>
    public sealed class RecapLine
    {
        public RecapLineKind Kind { get; set; }
        public string Subject { get; set; }
        public string Key { get; set; }
        public object[] Args { get; set; } = new object[0];
        public string Code { get; set; }
        public string Detail { get; set; }
    }

    /// <summary>
    /// The end-of-batch toast model, shared by both tabs.
    /// Summary counters + detail lines. Pure: the view renders Lines through
    /// localization — no pre-translated strings in the model.
    /// </summary>
    public sealed class ModelRecap
    {
        public int Downloaded { get; private set; }
        public int Updated { get; private set; }
        public int Linked { get; private set; }
        public int Replaced { get; private set; }
        public int Skipped { get; private set; }
        public int Failed { get; private set; }
        public int NotProcessed { get; private set; }
        public List<RecapLine> Lines { get; } = new List<RecapLine>();

        /// <summary>
        /// A recap with only zero counters can still be non-empty through note lines.
        /// </summary>
        public bool IsEmpty => Downloaded + Updated + Linked + Replaced + Skipped
            + Failed + NotProcessed == 0 && Lines.Count == 0;

        /// <summary>A missing manifest save is a note, never a failure.</summary>
        public const string NoteManifestNotSaved = "Mdl_Note_ManifestNotSaved";
        public const string NoteReloadSkippedForeign = "Mdl_Note_ReloadSkippedForeign";
        public const string NoteReloadFailed = "Mdl_Note_ReloadFailed";
        public const string NoteOriginFallback = "Mdl_Recap_OriginFallback";
        public const string NoteUnloadedNotReloaded = "Mdl_Note_UnloadedNotReloaded";
        public const string NoteUnloadDeclinedForeign = "Mdl_Note_UnloadDeclinedForeign";
        public const string NoteLinkReloaded = "Mdl_Note_LinkReloaded";

        /// <param name="subject">File name or lot label for the row.</param>
        public void AddFileResult(string subject, SwapOutcome outcome, bool manifestSaved,
            string error, string detail)
        {
            // Only Created and Swapped count as success; every other outcome, including ones
            // added later, is recorded as a failure.
            if (outcome == SwapOutcome.Created || outcome == SwapOutcome.Swapped)
            {
                if (outcome == SwapOutcome.Created) Downloaded++; else Updated++;
                // An unsaved manifest adds a note but leaves the success counted.
                if (!manifestSaved) AddNote(subject, NoteManifestNotSaved);
                return;
            }
            AddFailure(subject, error, detail);
        }

        public void AddLinked() => Linked++;
        public void AddReplaced() => Replaced++;

        public void AddFailure(string subject, string code, string detail = null)
        {
            Failed++;
            // An unknown code falls back to the generic key and passes the raw code as its single
            // argument, "?" when the code is null.
            var key = LotModelsErrorKeys.ForCode(code);
            Lines.Add(new RecapLine
            {
                Kind = RecapLineKind.Failure, Subject = subject, Code = code, Detail = detail,
                Key = key ?? "Mdl_Err_Generic",
                Args = key == null ? new object[] { code ?? "?" } : new object[0],
            });
        }

        public void AddSkip(string subject, string reasonKey)
        {
            Skipped++;
            // Skip lines carry no args; the reason key must be a complete message.
            Lines.Add(new RecapLine { Kind = RecapLineKind.Skip, Subject = subject, Key = reasonKey });
        }

        public void AddNote(string subject, string noteKey, params object[] args)
            => Lines.Add(new RecapLine
            {
                Kind = RecapLineKind.Note, Subject = subject, Key = noteKey,
                Args = args ?? new object[0],
            });

        /// <summary>Actions skipped wholesale (folder unusable): counted, not enumerated.</summary>
        public void AddNotProcessed(int count)
        {
            // Zero or negative counts are ignored so the counter never decreases.
            if (count > 0) NotProcessed += count;
        }
    }
}
