namespace SmartBrowse.Models;

/// <summary>Where a published family goes.</summary>
public enum PublishScope
{
    Community,
    Organization,
    Private
}

/// <summary>
/// One family to publish: the .rfa, its optional thumbnail and datasheet, and its details.
/// Tags is the text the user typed, split on commas, semicolons and spaces when sent.
/// </summary>
public sealed class PublishRequest
{
    public string FamilyDocPath { get; set; } = string.Empty;
    public string ImagePath { get; set; } = string.Empty;
    public string PdfPath { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Discipline { get; set; } = string.Empty;
    public string Lod { get; set; } = string.Empty;
    public string RevitVersion { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string SourceUrl { get; set; } = string.Empty;
    public string ManufacturerId { get; set; } = string.Empty;
    public string FolderId { get; set; } = string.Empty;
    public string Tags { get; set; } = string.Empty;
    public PublishScope Scope { get; set; } = PublishScope.Community;
    public bool CopyrightDeclared { get; set; }
}
