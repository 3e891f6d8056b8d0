/*
 * Two paged result holders, one for creators and one for a creator's families. Each pairs its list
 * with a HasMore flag and a NextCursor string that defaults to empty.
 */
using System.Collections.Generic;

namespace SmartBrowse.Models.Cloud;

public sealed class CreatorPage
{
    public List<CreatorProfile> Creators { get; set; } = new();
    public bool HasMore { get; set; }
    public string NextCursor { get; set; } = string.Empty;
}

public sealed class CreatorFamilyPage
{
    public List<CloudFamilyItem> Families { get; set; } = new();
    public bool HasMore { get; set; }
    public string NextCursor { get; set; } = string.Empty;
}
