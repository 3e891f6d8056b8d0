namespace Lordador.UI.Controls
{
    /// <summary>Severity of a MessageDialog: picks its glyph and badge colours.</summary>
    public enum MessageSeverity
    {
        Info,
        Warning,
        Error,
        Question,
        /// <summary>Destructive action (e.g. a delete): shown like Error.</summary>
        Danger
    }
}
