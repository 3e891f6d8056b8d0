namespace SmartBrowse.Services.Cloud;

/// <summary>A downloaded document could not be written to its target folder.</summary>
public sealed class DocumentSaveException : Exception
{
    /// <summary>
    /// The inner message is reused so UI text shows the underlying IO cause.
    /// </summary>
    public DocumentSaveException(Exception inner)
        : base(inner?.Message, inner)
    {
    }
}
