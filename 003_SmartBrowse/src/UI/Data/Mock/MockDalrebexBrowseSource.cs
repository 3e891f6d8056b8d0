/*
 * Supplies a fixed catalog of fourteen cloud family items for design-time use, built synchronously
 * from an in-memory table. GetCatalogAsync walks the table in order and derives counts, dates,
 * version strings and like/save flags from a hash of each entry's Id computed by Seed. The same
 * entry therefore gets the same numbers on every call, while its dates move with the current
 * clock. Owner handle and owner id come from MockCreatorProfilesClient.
 */
using SmartBrowse.Models.Cloud;

namespace SmartBrowse.UI.Data.Mock;

/// <summary>Design-time IDalrebexBrowseSource (FR content names).</summary>
public sealed class MockDalrebexBrowseSource : IDalrebexBrowseSource
{
    /// <summary>
    /// Misc.N becomes the rating count and scales downloads, likes and comments, and Misc.Tag
    /// becomes the item's single tag. Mine marks the caller's own items.
    /// </summary>
    private static readonly (string Id, string Name, string Category, string Thumb, string Owner, bool Mine, double Rating, (int N, string Tag) Misc)[] Families =
    {
        ("c-01","Walk-in Shower Screen","Appareils sanitaires","douche","Alex D.",true,4.7,(31,"Shower")),
        ("c-02","Wall-Hung Basin 600","Appareils sanitaires","lavabo","Atelier Nord",false,4.5,(22,"Basin")),
        ("c-03","Single Flush Door 90","Menuiseries","fenetre","BIM-Lab",false,4.8,(64,"Doors")),
        ("c-04","Sliding Patio Door","Menuiseries","fenetre","Sam K.",false,4.2,(9,"Doors")),
        ("c-05","Linear LED Profile","Éclairage","lampe","Atelier Nord",false,4.6,(40,"LED")),
        ("c-06","Recessed Spot 75","Éclairage","lampe","BIM-Lab",false,4.3,(18,"Spots")),
        ("c-07","Office Desk 1600","Mobilier","meuble","Alex D.",true,4.4,(12,"Desk")),
        ("c-08","Meeting Table 8p","Mobilier","meuble","Lena P.",false,3.9,(7,"Tables")),
        ("c-09","Supply Air Diffuser","CVC","generique","Marc T.",false,4.1,(11,"Diffusers")),
        ("c-10","Double Socket Outlet","Équipements électriques","prise","Julie B.",false,4.0,(5,"Sockets")),
        ("c-11","IPE Beam Connection","Structure & fixation","generique","Lena P.",false,4.9,(27,"Steel")),
        ("c-12","Section Tag (A3)","Annotation","generique","Alex D.",true,0.0,(0,"Tags")),
        ("c-13","Glass Balustrade","Façade","fenetre","Sam K.",false,4.6,(14,"Railings")),
        ("c-14","Thermostatic Mixer","Plomberie","robinet","Marc T.",false,4.2,(8,"Mixers")),
    };

    /// <summary>
    /// Ignores the cancellation token and returns an already completed task.
    /// </summary>
    public Task<IReadOnlyList<CloudFamilyItem>> GetCatalogAsync(CancellationToken ct = default)
    {
        var now = DateTime.UtcNow;
        var list = new List<CloudFamilyItem>();
        var i = 0;
        foreach (var f in Families)
        {
            var seed = Seed(f.Id);
            // Seed is non-negative, so created lies 2 to 61 days before now. For c-01 the seed is
            // 2994091, and 2994091 % 60 = 31, which puts the date 33 days back.
            var created = now.AddDays(-(2 + (seed % 60)));
            // About one id in three gets a second version. That also sets MinRevitVersion one
            // below RevitVersion, which ranges from 2022 to 2025.
            var ver = seed % 3 == 0 ? 2 : 1;
            var minV = 2022 + seed % 4;
            // For c-01, Downloads is 31*11 + 51 = 392, Likes is 32 and Comments is 6. Downloads7d
            // is nonzero only at positions 0, 3, 6 and so on, and own items are never liked or
            // saved. Because created is at least two days old, UpdatedAt is created plus exactly
            // two days.
            list.Add(new CloudFamilyItem
            {
                Id = f.Id, Name = f.Name, Category = f.Category,
                RevitVersion = (minV).ToString(System.Globalization.CultureInfo.InvariantCulture),
                MinRevitVersion = (ver > 1 ? minV - 1 : minV).ToString(System.Globalization.CultureInfo.InvariantCulture),
                RatingAverage = f.Rating, RatingCount = f.Misc.N,
                Downloads = f.Misc.N * 11 + seed % 70,
                Downloads7d = i % 3 == 0 ? 1 + seed % 25 : 0,
                LikesCount = f.Misc.N + seed % 5,
                CommentsCount = f.Misc.N / 5,
                ILiked = !f.Mine && seed % 4 == 0,
                ISaved = !f.Mine && seed % 5 == 0,
                IsMine = f.Mine,
                OwnerName = f.Owner,
                OwnerHandle = "@" + MockCreatorProfilesClient.HandleFor(f.Owner),
                OwnerId = MockCreatorProfilesClient.IdFor(f.Owner),
                CreatedAt = created,
                UpdatedAt = ver > 1 ? created.AddDays(Math.Min(2, (now - created).TotalDays)) : created,
                LatestVersionNumber = ver,
                ThumbKey = f.Thumb,
                About = f.Name + " — design-time sample.",
                Tags = new List<string> { f.Misc.Tag }
            });
            i++;
        }
        return Task.FromResult<IReadOnlyList<CloudFamilyItem>>(list);
    }

    private static int Seed(string s)
    {
        var v = 0;
        // Multiplies by 31 and adds each char. Since & binds after +, the mask clears the sign bit
        // of each sum and keeps the result non-negative for the % steps.
        foreach (var c in s) v = v * 31 + c & int.MaxValue;
        return v;
    }
}
