/*
 * Turns one ModelRow, with its sibling rows and a snapshot, into display strings, brushes and
 * flags that are ready to bind. All of them are computed once in the constructor and exposed as
 * get-only properties. Untracked rows show the link's file name and, when ModelRowRules finds a
 * candidate, either a replace or a duplicate text. Other rows show the model's current version and
 * its local state. Link text, light and unpublished text depend on whether links are known.
 * IsChecked is the only mutable value: the setter and SetCheckedSilently both clamp it to
 * IsCheckable, and only the setter runs the callback passed in at construction.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using Lordador.UI.Helpers;
using SynthesisCockpit.Helpers;
using SynthesisCockpit.Services.Cloud.Logic.LotModels;
using SynthesisCockpit.Services.Cloud.Logic;

namespace SynthesisCockpit.ViewModels
{
    /// <summary>
    /// One grid row. The display strings are produced by ModelRowText – already
    /// localized and already carrying their arguments – so the grid is plain text
    /// bindings.
    ///
    /// Only IsChecked is settable; it is the dialog's sole piece of editable state and it
    /// notifies Publish's enablement through the callback.
    /// </summary>
    public sealed class ModelRowViewModel : ViewModelBase
    {
        /// <summary>
        /// Colour brushes for the link light are created once, frozen and shared by every row
        /// instead of being built per row.
        /// </summary>
        private static readonly Brush GreenBrush  = Frozen(34,  197, 94);
        private static readonly Brush YellowBrush = Frozen(234, 179, 8);
        private static readonly Brush OrangeBrush = Frozen(249, 115, 22);
        private static readonly Brush RedBrush    = Frozen(239, 68,  68);
        private static readonly Brush GreyBrush   = Frozen(156, 163, 175);

        /// <summary>
        /// The owner's callback runs from the IsChecked setter only when the stored value actually
        /// changes, and SetCheckedSilently never runs it.
        /// </summary>
        private readonly Action _onCheckedChanged;
        private          bool   _isChecked;

        internal ModelRowViewModel(
            ModelRow                       row,
            System.Collections.Generic.IReadOnlyList<ModelRow> all,
            LotModelsSnapshot              snapshot,
            string                         localPath,
            bool                           linksKnown,
            Brush                          lotBrush,
            Brush                          lotSoftBrush,
            Action                         onCheckedChanged)
        {
            // Row is the only argument rejected when null; the snapshot is read only through
            // null-conditional access below.
            Row              = row ?? throw new ArgumentNullException(nameof(row));
            _onCheckedChanged = onCheckedChanged;

            Key            = ModelRowRules.RowKey(row);
            IsUntracked    = row.Kind == ModelRowKind.Untracked;
            IsCheckable    = ModelRowRules.IsCheckable(row, all);
            // A non-null reason is a localization key; it becomes the tooltip that explains why
            // the box cannot be ticked, and otherwise CheckTooltip stays null.
            string blocking = ModelRowRules.UncheckableReason(row, all);
            if (blocking != null) CheckTooltip = LocalizationService.GetString(blocking);

            // LotCode is never null for binding, while HasLot records whether a lot was actually
            // set.
            LotCode        = row.LotCode ?? "";
            HasLot         = !string.IsNullOrEmpty(row.LotCode);
            LotBrush       = lotBrush;
            LotSoftBrush   = lotSoftBrush;

            // ── identity block ─────────────────────────────────────────────────
            if (IsUntracked)
            {
                // Untracked rows have no model, so the name comes from the last segment of the
                // link path and the full path goes in the tooltip.
                ModelName    = SafeFileName(row.LinkPath);
                ModelTooltip = row.LinkPath;

                // The proposed replacement.
                LotModel proposal = ModelRowRules.CandidateRow(row, all)?.Model;
                // A candidate taken from the sibling rows yields either a duplicate notice or a
                // replace suggestion carrying its name, never both; with no candidate, neither
                // text is set.
                if (proposal != null)
                {
                    if (ModelRowRules.IsDuplicate(row, all))
                    {
                        DuplicateText = SafeFormat(LocalizationService.GetString("Mdl_Duplicate"),
                                                   proposal.Name);
                    }
                    else
                    {
                        ReplaceText = SafeFormat(LocalizationService.GetString("Mdl_Replace_By"),
                                                 proposal.Name);
                    }
                }
                // Untracked rows carry no version or local state, so both columns show a dash.
                VersionText  = "—";
                LocalText    = "—";
            }
            else
            {
                LotModel lot = row.Model;
                ModelName    = lot?.Name ?? "";

                LotModelVersion current = lot?.Current;
                if (current == null)
                {
                    VersionText = "—";
                }
                else
                {
                    // The label gets the uploader's display name from the snapshot, or null when
                    // there is no snapshot, and is rendered in local time.
                    VersionText = ModelRowText.VersionLabel(
                        current, snapshot?.ActorName(current.UploadedBy), TimeZoneInfo.Local);
                    // A deleted file is appended as a suffix after a middle dot, giving for
                    // example the version label, then " · ", then the localized deleted text.
                    if (current.FileDeleted)
                        VersionText += " · " + LocalizationService.GetString("Mdl_Version_FileDeleted");
                    // Whitespace-only notes give no tooltip; other notes are trimmed.
                    VersionTooltip = string.IsNullOrWhiteSpace(current.Note)
                        ? null
                        : current.Note.Trim();
                }

                ModelTooltip = localPath;

                // A literal from LocalLiteral takes precedence; only when it is null is a
                // localization key used, with Mdl_Local_Unknown when LocalKey also returns null.
                string localLiteral = ModelRowText.LocalLiteral(row);
                if (localLiteral == null)
                    localLiteral = LocalizationService.GetString(ModelRowText.LocalKey(row) ?? "Mdl_Local_Unknown");
                LocalText = localLiteral;
            }

            // ── link block ─────────────────────────────────────────────────────
            LinkText      = LocalizationService.GetString(ModelRowText.LinkKey(row, linksKnown));
            LinkTooltip   = string.IsNullOrEmpty(row.LinkPath) ? null : row.LinkPath;

            // When links are not known, a tracked row's light is forced to None, which gives no
            // brush and no light tooltip; untracked rows always keep their own light.
            LinkLight light = linksKnown || IsUntracked ? row.Light : LinkLight.None;
            LightBrush   = BrushFor(light);
            // HasLight follows the brush, so None or any unmapped light hides the light and leaves
            // LightTooltip null.
            HasLight     = LightBrush != null;
            if (HasLight)
            {
                // Each reason part is localized and formatted separately, then the parts are
                // joined with a middle dot.
                LightTooltip = string.Join(" · ", System.Linq.Enumerable.Select(
                    ModelRowText.LightReason(row, snapshot), Format));
            }
            // The not-reloaded notice appears only when links are known and the link is still
            // loaded.
            if (linksKnown && row.NotReloaded && !row.LinkUnloaded)
            {
                NotReloadedText = LocalizationService.GetString("Mdl_State_NotReloaded");
            }

            // Unpublished text also requires known links; otherwise it stays null, and so
            // HasUnpublished is false.
            TextPart unpublished = linksKnown ? ModelRowText.Unpublished(row) : null;
            UnpublishedText = unpublished == null ? null : Format(unpublished);
        }

        // ── construction context & identity ────────────────────────────────────
        internal ModelRow Row       { get; }
        public   string   Key       { get; }
        public   bool     IsUntracked { get; }
        public   bool     IsCheckable { get; }
        public   string   CheckTooltip { get; }

        // ── display text ───────────────────────────────────────────────────────
        public string LotCode    { get; }
        public bool   HasLot     { get; }
        public Brush  LotBrush   { get; }
        public Brush  LotSoftBrush { get; }
        public string ModelName  { get; }
        public string ModelTooltip { get; }
        public string VersionText  { get; }
        public string VersionTooltip { get; }
        public string LocalText    { get; }
        public string LinkText     { get; }
        public string LinkTooltip  { get; }
        public Brush  LightBrush   { get; }
        public bool   HasLight     { get; }
        public string LightTooltip { get; }
        public string UnpublishedText { get; }
        /// <summary>
        /// These Has flags are derived on every read from texts fixed at construction, so they
        /// never need change notifications of their own.
        /// </summary>
        public bool   HasUnpublished  => !string.IsNullOrEmpty(UnpublishedText);
        public string NotReloadedText { get; }
        public bool   HasNotReloaded  => !string.IsNullOrEmpty(NotReloadedText);
        public string ReplaceText   { get; }
        public bool   HasReplace    => !string.IsNullOrEmpty(ReplaceText);
        public string DuplicateText { get; }
        public bool   HasDuplicate  => !string.IsNullOrEmpty(DuplicateText);

        /// <summary>
        /// The single editable state. A tick on a non-checkable row is accepted by the
        /// view model and corrected here rather than by the grid: a refused tick would
        /// flash and revert, which reads as a broken control.
        /// </summary>
        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                // A tick on a non-checkable row is stored as false, so IsChecked can never be true
                // there.
                bool effective = value && IsCheckable;
                // The callback runs only when Set reports a change; for example, ticking a
                // non-checkable row computes false, the value already stored, and skips it.
                if (!Set(ref _isChecked, effective)) return;
                _onCheckedChanged?.Invoke();
            }
        }

        /// <summary>For the dialog's bulk actions: sets the state without invoking the
        /// callback.</summary>
        internal void SetCheckedSilently(bool value)
        {
            // This applies the same clamping as the setter and still raises the IsChecked
            // notification so the checkbox redraws, but a bulk action can update many rows without
            // one callback per row.
            bool effective = value && IsCheckable;
            if (_isChecked == effective) return;
            _isChecked = effective;
            OnPropertyChanged(nameof(IsChecked));
        }

        // ── formatting ─────────────────────────────────────────────────────────
        internal static string Format(TextPart part)
        {
            // Arguments are applied only when there are any, so a text without arguments is never
            // passed through string.Format and any braces in it stay literal.
            string text = LocalizationService.GetString(part.Key);
            return part.Args.Length == 0 ? text : SafeFormat(text, part.Args);
        }

        private static string SafeFormat(string format, params object[] args)
        {
            // A null format gives an empty string; a malformed format, or one that refers to more
            // arguments than given, returns the raw text instead of throwing.
            if (format == null) return "";
            try { return string.Format(System.Globalization.CultureInfo.CurrentCulture, format, args); }
            catch (FormatException) { return format; }
        }

        /// <summary>
        /// Maps a light to its shared brush; None and any other value give null.
        /// </summary>
        private static Brush BrushFor(LinkLight light)
        {
            switch (light)
            {
                case LinkLight.Green:  return GreenBrush;
                case LinkLight.Yellow: return YellowBrush;
                case LinkLight.Orange: return OrangeBrush;
                case LinkLight.Red:    return RedBrush;
                case LinkLight.Grey:   return GreyBrush;
                default:               return null;
            }
        }

        private static string SafeFileName(string path)
        {
            if (string.IsNullOrEmpty(path)) return "";
            // Forward slashes become backslashes before the file name is taken, so
            // dir/sub/name.ext gives name.ext; if GetFileName throws ArgumentException, the whole
            // path is shown.
            try { return Path.GetFileName(path.Replace('/', '\\')); }
            catch (ArgumentException) { return path; }
        }

        private static Brush Frozen(byte r, byte g, byte b)
        {
            // The brush is frozen after creation, which makes it immutable and shareable across
            // rows.
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }
    }
}
