using System.Windows.Media;

namespace Production.UI.ViewModels.CheckIn
{
    /// <summary>
    /// A single row in the shared check-in catalogue picker — the project
    /// combo, the project pane, and the space pane all show one of these.
    ///
    /// A project renders its name with its parent and code; a space paints a
    /// small dot beside its label. <see cref="IsProject"/> is what tells the
    /// two apart.
    /// </summary>
    public sealed class PickerOptionViewModel
    {
        /// <summary>
        /// Opaque to this class; the consumer casts it back to the project or space it came from.
        /// </summary>
        public object Model { get; }
        public string Label { get; }
        public string Meta { get; }
        public bool HasDot { get; }
        public Brush DotBrush { get; }
        /// <summary>
        /// A dot can be shown without a custom brush, in which case the view falls back to its
        /// default colour.
        /// </summary>
        public bool HasCustomDot => DotBrush != null;

        /// <summary>
        /// Marks the working pick in every surface at once.
        /// </summary>
        public bool IsCurrent { get; set; }

        /// <summary>True for a project row, false for a data space.</summary>
        public bool IsProject { get; private set; }

        /// <summary>
        /// True for a project nested under another. Always false on a space
        /// row — a space carries no parent.
        /// </summary>
        public bool IsChild { get; private set; }

        /// <summary>A project row with no parent.</summary>
        public bool IsRoot => IsProject && !IsChild;

        /// <summary>
        /// Inverse of <see cref="IsProject"/>, so XAML needs no converter step.
        /// </summary>
        public bool IsSpaceRow => !IsProject;

        public string DisplayName { get; private set; }
        public string ParentName { get; private set; }

        /// <summary>
        /// Null unless the option carries a code.
        /// </summary>
        public string Code { get; private set; }

        public bool HasCode => !string.IsNullOrEmpty(Code);
        public Brush CodeBrush { get; private set; }
        public bool HasCodeBrush => CodeBrush != null;

        public static PickerOptionViewModel ForProject(
            object model,
            string label,
            string displayName,
            string parentName,
            string code,
            Brush codeBrush)
        {
            // The code is passed as the meta text as well as stored in Code.
            return new PickerOptionViewModel(model, label, code)
            {
                IsProject = true,
                IsChild = parentName != null,
                DisplayName = displayName,
                ParentName = parentName,
                Code = code,
                CodeBrush = codeBrush
            };
        }

        /// <summary>
        /// Rows built with these constructors are space rows: IsProject, IsChild, DisplayName and
        /// Code stay at their defaults.
        /// </summary>
        public PickerOptionViewModel(object model, string label, string meta)
            : this(model, label, meta, hasDot: false, dotBrush: null)
        {
        }

        public PickerOptionViewModel(object model, string label, string meta, bool hasDot, Brush dotBrush)
        {
            Model = model;
            Label = label;
            Meta = meta;
            HasDot = hasDot;
            DotBrush = dotBrush;
        }
    }
}
