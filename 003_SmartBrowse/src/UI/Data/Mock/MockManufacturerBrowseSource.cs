/*
 * Builds a catalog of manufacturers and their families from fixed tables for the Browse tab's
 * manufacturer panel. GetCatalogAsync walks the brand table and pulls that brand's rows from the
 * family table. It fills in download, like, version and date figures from a hash of each family
 * id, so the figures repeat from run to run and only the dates move with the clock. Collection
 * membership comes from the id-to-collection map, and each brand's collection list comes from the
 * brand-to-collections map, with counts recomputed from the families just built. CatalogFacets
 * supplies brand-level rating, tags and dominant category.
 */
using SmartBrowse.Models;
using SmartBrowse.Models.Cloud;
using SmartBrowse.UI.Logic.Cloud;

namespace SmartBrowse.UI.Data.Mock;

/// <summary>
/// Canned manufacturer stream for the Browse-tab Manufacturers panel — design-time only.
/// Family thumb keys name images in <c>UI/Resources/MockThumbs</c>.
/// </summary>
public sealed class MockManufacturerBrowseSource : IManufacturerBrowseSource
{
    // (brand, brandName, verified, followers, following, city, country, (website, description, contact))
    private static readonly (string Id, string Name, bool Verified, int Followers, bool Following,
        string City, string Country, (string Site, string Desc, string Contact) Info)[] V2Brands =
    [
        ("nordstruct", "Nordstruct", true, 322, false, "Aarhus", "DK", ("brand-a.example", "Steel connections and base plates, modelled with real bolt patterns.", "")),
        ("koan", "Koan Systems", true, 286, false, "Osaka", "JP", ("brand-b.example", "Shading and adaptive facade systems.", "")),
        ("luminea", "Luminéa", true, 210, true, "Porto", "PT", ("brand-c.example", "Architectural lighting with IES photometry.", "")),
        ("sanexo", "Sanexo", true, 148, false, "Nantes", "FR", ("brand-d.example", "Sanitaryware and bathroom furniture.", "")),
        ("fenestal", "Fenestal", true, 96, false, "Bordeaux", "FR", ("brand-e.example", "Window systems for housing and offices. Every catalogue size is a type.", "sales@brand-e.example")),
        ("volthea", "Volthéa", true, 62, true, "Lyon", "FR", ("brand-f.example", "Electrical distribution boards and sockets.", "")),
        ("aeraflux", "Aeraflux", false, 41, true, "Aarhus", "DK", ("brand-g.example", "Ventilation units and diffusers.", "")),
        ("casa", "Casa Mendes", true, 88, false, "Lisbon", "PT", ("", "", "")),
    ];

    // Collection assigned to each family id.
    private static readonly Dictionary<string, (string Id, string Name)> V2FamilyCollections = new()
    {
        ["sa-1"] = ("showers", "Showers & WC"),
        ["sa-2"] = ("showers", "Showers & WC"),
        ["sa-3"] = ("kitchen", "Kitchen & fittings"),
        ["sa-4"] = ("kitchen", "Kitchen & fittings"),
    };

    /// <summary>
    /// Only brands listed here get collections; all other brands end up with an empty list. These
    /// ids must match those in the family-to-collection map, or that collection's count comes out
    /// zero.
    /// </summary>
    private static readonly Dictionary<string, List<CloudCollection>> V2BrandCollections = new()
    {
        ["sanexo"] = new()
        {
            new() { Id = "showers", Name = "Showers & WC" },
            new() { Id = "kitchen", Name = "Kitchen & fittings" },
        },
    };

    /// <summary>
    /// Brand must equal an Id in the brand table, or the row is never picked up. Thumb is a
    /// resource image key. Rating and RatingCount feed the family's own rating and also its
    /// download, like and comment figures.
    /// </summary>
    private static readonly (string Brand, string Id, string Name, string Category, string Thumb,
        double Rating, int RatingCount, string Tag)[] V2Families =
    [
        // Nordstruct
        ("nordstruct", "ns-1", "Steel Base Plate Connection", "Structure & fixation", "generique", 4.9, 83, "Base plates"),
        ("nordstruct", "ns-2", "Bolted Bracket L120", "Structure & fixation", "generique", 4.7, 21, "Brackets"),
        ("nordstruct", "ns-3", "Chemical Anchor M16", "Quincaillerie", "generique", 4.5, 9, "Anchors"),
        // Koan Systems
        ("koan", "ko-1", "Adaptive Louvre Panel", "Façade", "fenetre", 4.8, 40, "Louvres"),
        ("koan", "ko-2", "Exterior Roller Shade", "Façade", "fenetre", 4.6, 17, "Shading"),
        // Luminéa
        ("luminea", "lu-1", "Linear LED Pendant 1500", "Éclairage", "lampe", 4.8, 72, "Linear"),
        ("luminea", "lu-2", "Recessed Downlight 90", "Éclairage", "lampe", 4.7, 55, "Downlights"),
        ("luminea", "lu-3", "Wall Washer 600", "Éclairage", "lampe", 4.4, 12, "Linear"),
        // Sanexo
        ("sanexo", "sa-1", "Corner Shower Enclosure", "Appareils sanitaires", "douche", 4.8, 24, "Showers"),
        ("sanexo", "sa-2", "Wall-Hung WC, Concealed", "Appareils sanitaires", "wc", 4.6, 40, "WC"),
        ("sanexo", "sa-3", "Kitchen Base Cabinet 600", "Mobilier", "meuble", 4.5, 28, "Cabinets"),
        ("sanexo", "sa-4", "Thermostatic Mixer", "Plomberie", "robinet", 4.3, 11, "Mixers"),
        // Fenestal
        ("fenestal", "fe-1", "Double Casement Window", "Menuiseries", "fenetre", 4.6, 88, "Casement"),
        ("fenestal", "fe-2", "Ergonomic Task Chair", "Mobilier", "meuble", 4.4, 64, "Seating"),
        // Volthéa
        ("volthea", "vo-1", "Modular Electrical Distribution Board", "Équipements électriques", "prise", 4.7, 41, "Boards"),
        ("volthea", "vo-2", "Double Socket 16A", "Équipements électriques", "prise", 4.5, 15, "Sockets"),
        // Aeraflux
        ("aeraflux", "ae-1", "Ceiling Concealed Fan Coil", "CVC", "generique", 4.6, 19, "Fan coils"),
        ("aeraflux", "ae-2", "Linear Slot Diffuser", "CVC", "generique", 4.2, 6, "Diffusers"),
        // Casa Mendes
        ("casa", "ca-1", "Vanity Unit 800", "Mobilier", "meuble", 4.5, 8, "Vanities"),
    ];

    public Task<IReadOnlyList<CloudManufacturer>> GetCatalogAsync(CancellationToken ct = default)
    {
        // Read once so that every item in one call is dated against the same instant.
        var now = DateTime.UtcNow;
        var list = new List<CloudManufacturer>();
        foreach (var b in V2Brands)
        {
            var fams = new List<CloudFamilyItem>();
            // Position of the family within its brand, in table order; only even positions get
            // nonzero seven-day downloads.
            int k = 0;
            foreach (var f in V2Families.Where(x => x.Brand == b.Id))
            {
                // For "ns-1" the seed is 3388969. Creation is 3 + 9 = 12 days ago, and seed % 3 is
                // 1, so there is one version. Downloads is 83 × 13 + 19 = 1098, Downloads7d is 1 +
                // 9 = 10, LikesCount is 83 + 3 = 86, and CommentsCount is 83 / 4 = 20.
                int seed = Seed(f.Id);
                // Creation lands 3 to 82 days before now, so the two-day offset used for UpdatedAt
                // never passes the current time.
                var created = now.AddDays(-(3 + seed % 80));
                // Seeds divisible by 3 get 2 or 3 versions, depending on parity; all other seeds
                // get 1.
                int versions = seed % 3 == 0 ? 2 + seed % 2 : 1;
                fams.Add(new CloudFamilyItem
                {
                    Id = f.Id,
                    Name = f.Name,
                    Category = f.Category,
                    ManufacturerId = b.Id,
                    ManufacturerName = b.Name,
                    RevitVersion = (2022 + seed % 4).ToString(System.Globalization.CultureInfo.InvariantCulture),
                    RatingAverage = f.Rating,
                    RatingCount = f.RatingCount,
                    Downloads = f.RatingCount * 13 + seed % 90,
                    Downloads7d = k % 2 == 0 ? 1 + seed % 40 : 0,
                    LikesCount = f.RatingCount + seed % 7,
                    CommentsCount = f.RatingCount / 4,
                    ILiked = seed % 4 == 0,
                    ISaved = seed % 5 == 0,
                    CreatedAt = created,
                    UpdatedAt = versions > 1 ? created.AddDays(Math.Min(2, (now - created).TotalDays)) : created,
                    LatestVersionNumber = versions,
                    ThumbKey = f.Thumb,
                    About = f.Name + " — design-time sample.",
                    Tags = [f.Tag],
                    CollectionId = V2FamilyCollections.TryGetValue(f.Id, out var fc) ? fc.Id : string.Empty,
                    CollectionName = V2FamilyCollections.TryGetValue(f.Id, out var fc2) ? fc2.Name : string.Empty,
                });
                k++;
            }
            // Brand rating and rating count come back through out parameters, computed from the
            // families built for this brand.
            CatalogFacets.WeightedRating(fams, out var rating, out var ratingCount);
            list.Add(new CloudManufacturer
            {
                Id = b.Id, Name = b.Name, Slug = b.Id,
                Verified = b.Verified, Followers = b.Followers, Following = b.Following,
                City = b.City, CountryCode = b.Country,
                Website = b.Info.Site, Contact = b.Info.Contact, Description = b.Info.Desc,
                PartnerSince = new DateTime(2025, 3, 1, 0, 0, 0, DateTimeKind.Utc),
                DownloadsTotal = fams.Sum(x => x.Downloads),
                LogoInitials = b.Name.Substring(0, 2).ToUpperInvariant(),
                LogoBg = "#1F2A44",
                DominantCategory = CatalogFacets.DominantCategory(fams, ManufacturerCategories.Vocabulary),
                Rating = rating, RatingCount = ratingCount,
                Families = fams,
                TopTags = CatalogFacets.TopTags(fams, 8),
                Collections = V2BrandCollections.TryGetValue(b.Id, out var cols)
                    ? cols.Select(c => new CloudCollection
                    {
                        Id = c.Id, Name = c.Name,
                        Count = fams.Count(f => f.CollectionId == c.Id),
                    }).ToList()
                    : [],
            });
        }
        return Task.FromResult<IReadOnlyList<CloudManufacturer>>(list);
    }

    /// <summary>
    /// Multiply-by-31 string hash that is allowed to wrap inside unchecked. The result is masked to
    /// clear the sign bit, so the modulo results in GetCatalogAsync are never negative.
    /// string.GetHashCode is randomized per process in .NET, so this hash is what keeps the figures
    /// stable across runs.
    /// </summary>
    private static int Seed(string s)
    {
        unchecked
        {
            int h = 0;
            foreach (char c in s)
                h = h * 31 + c;
            return h & int.MaxValue;
        }
    }
}
