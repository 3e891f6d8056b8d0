namespace SmartBrowse.EventHandlers;

public sealed class DeleteTypeRequest
{
    public List<long> TypeIds { get; set; } = new();
}

/// <summary>Deleted counts the types removed; Error joins the messages of the deletes that failed.</summary>
public sealed class DeleteTypeResult
{
    public int    Deleted { get; set; }
    public string Error   { get; set; } = string.Empty;
}
