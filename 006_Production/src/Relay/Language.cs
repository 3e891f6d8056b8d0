namespace Production.Relay;

/// <summary>The localisation keys the import rules name; each constant is its own key.</summary>
internal static class Language
{
    public const string Import_NeedsRole = nameof(Import_NeedsRole);
    public const string Import_OrgNotAllowed = nameof(Import_OrgNotAllowed);
    public const string Import_Running = nameof(Import_Running);
    public const string Import_IntoSessionTip = nameof(Import_IntoSessionTip);
}
