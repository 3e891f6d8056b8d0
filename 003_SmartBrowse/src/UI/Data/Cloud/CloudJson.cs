using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SmartBrowse.Models.Cloud;
using SmartBrowse.UI.Logic.Cloud;

namespace SmartBrowse.UI.Data.Cloud;

/// <summary>
/// Parsing tolérant du JSON <b>catalogue</b>.
/// Un champ absent, <c>null</c>, mal typé ou une URL inconnue ne casse <b>jamais</b> le parse :
/// valeurs neutres (chaîne vide / 0 / false / liste vide).
/// </summary>
public static class CloudJson
{
    /// <summary>
    /// Palette fixe de couleurs de repli du logo fabricant (pure, testable).
    /// </summary>
    private static readonly string[] Palette =
        ["#8B1E2D", "#0E5AA7", "#1A1A1A", "#0F4C81", "#D2051E", "#003A70", "#0B6FB8", "#1F2A44"];

    /// <summary>
    /// Une ligne de famille (flux A <c>status.families[]</c>, flux B <c>family.rows[]</c>,
    /// détail <c>family</c>, <c>families[]</c> d'un fabricant) → modèle.
    /// </summary>
    public static CloudFamilyItem? ParseFamilyRow(JToken? i)
    {
        // Any token that is not an object, such as null, a string or an array, gives null. Callers
        // skip these rows.
        if (i is not JObject)
        {
            return null;
        }
        string category = Str(i["category"]);
        DateTime createdAt = Date(i["createdAt"]);
        DateTime updatedAt = Date(i["updatedAt"]);
        int latestVersion = Int(i["latestVersionNumber"]);
        return new CloudFamilyItem
        {
            Id = Str(i["id"]),
            Name = Str(i["name"]),
            Category = category,
            ManufacturerId = Str(i["manufacturerId"]),
            ManufacturerName = Str(i["manufacturerName"]),
            Scope = FamilyScope.Resolve(Str(i["scope"]), Str(i["manufacturerId"])),
            RevitVersion = RevitYear.Normalize(Str(i["revitVersion"])),
            RatingAverage = Dbl(i["ratingAverage"]),
            RatingCount = Int(i["ratingCount"]),
            Downloads = Int(i["downloads"]),
            Downloads7d = Int(i["downloads7d"]),
            LikesCount = Int(i["likesCount"]),
            // `commentsCount` absent/null ⇒ 0 (parse tolérant, jamais d'exception).
            CommentsCount = Int(i["commentsCount"]),
            ILiked = Bool(i["iLiked"]),
            ISaved = Bool(i["iSaved"]),
            CreatedAt = createdAt,
            UpdatedAt = updatedAt == default ? createdAt : updatedAt,
            LatestVersionNumber = latestVersion > 0 ? latestVersion : 1,
            ThumbnailUrl = Str(i["thumbnailUrl"]),
            ThumbKey = GlyphForCategory(category),
            SourceUrl = Str(i["sourceUrl"]),
            About = Str(i["about"]),
            CollectionId = Str(i["collectionId"]),
            Tags = StrList(i["tags"]),
            IsMine = Bool(i["isMine"]),
            OwnerName = Str(i["ownerName"]),
            OwnerHandle = Str(i["ownerHandle"]),
            OwnerId = Str(i["ownerId"]),
            OwnerAvatarUrl = Str(i["ownerAvatarUrl"]),
            MinRevitVersion = RevitYear.Normalize(Str(i["minRevitVersion"])),
            Gallery = ParseRowGallery(i["gallery"])
        };
    }

    /// <summary>
    /// <c>families[].gallery[]</c> : miniatures supplémentaires embarquées sur la ligne de
    /// famille (utilisées par la fiche fabricant du flux inline). Tolérant.
    /// </summary>
    private static List<GalleryImage> ParseRowGallery(JToken? t)
    {
        List<GalleryImage> gal = new();
        foreach (JToken g in Arr(t))
        {
            if (g is not JObject)
            {
                continue;
            }
            string gid = Str(g["id"]);
            string url = Str(g["url"]);
            // An image needs both an id and a url. Entries missing either are dropped, not shown
            // as broken thumbnails.
            if (gid.Length > 0 && url.Length > 0)
            {
                gal.Add(new GalleryImage { Id = gid, Label = Str(g["label"]), Url = url, Fallback = false });
            }
        }
        return gal;
    }
    /// <summary>
    /// Flux inline — groupe les lignes plates par <c>manufacturerId</c> pour peupler :
    /// fiches fabricant (nom, initiales, couleur, stats…) + collections + familles
    /// (<c>CollectionName</c> résolu). Logique pure (aucun appel HTTP), donc testable.
    /// </summary>
    public static List<CloudManufacturer> GroupManufacturers(JObject? root, IReadOnlyList<string> vocabulary)
    {
        List<CloudManufacturer> mans = new();
        if (root is null)
        {
            return mans;
        }
        Dictionary<string, List<CloudCollection>> cols = ParseCollections(root["collections"]);
        // Rows without a manufacturerId are left out of every manufacturer card. The first row of
        // each group supplies the manufacturer's own fields.
        foreach (IGrouping<string, JToken> g in Arr(root["families"])
            .Where(r => r.Type == JTokenType.Object && Str(r["manufacturerId"]).Length > 0)
            .GroupBy(r => Str(r["manufacturerId"])))
        {
            JToken first = g.First();
            string manName = Str(first["manufacturerName"]);
            if (manName.Length == 0)
            {
                manName = "?";
            }
            List<CloudFamilyItem> fams = g
                .Select(ParseFamilyRow)
                .Where(f => f is not null)!
                .Select(f => f!)
                .ToList();
            // Rows that lack a manufacturerName take the group's name, which may be "?".
            foreach (CloudFamilyItem f in fams)
            {
                if (f.ManufacturerName.Length == 0)
                {
                    f.ManufacturerName = manName;
                }
            }
            if (!cols.TryGetValue(g.Key, out List<CloudCollection>? mc))
            {
                mc = new List<CloudCollection>();
            }
            Dictionary<string, string> cname = new(StringComparer.Ordinal);
            foreach (CloudCollection c in mc)
            {
                cname[c.Id] = c.Name;
            }
            foreach (CloudFamilyItem f in fams)
            {
                // An unknown or missing collection id gives an empty CollectionName, never a stale
                // one.
                f.CollectionName = f.CollectionId.Length > 0 && cname.TryGetValue(f.CollectionId, out string? cn)
                    ? cn : string.Empty;
            }
            // Each collection's Count is recomputed from the rows actually received, so the count
            // field sent by the server is overwritten.
            foreach (CloudCollection c in mc)
            {
                c.Count = fams.Count(f => f.CollectionId == c.Id);
            }
            CatalogFacets.WeightedRating(fams, out double aggAvg, out int aggCount);
            mans.Add(new CloudManufacturer
            {
                Id = g.Key,
                Name = manName,
                Slug = Str(first["manufacturerSlug"]),
                Verified = Bool(first["manufacturerVerified"]),
                Description = Str(first["manufacturerDescription"]),
                Website = Str(first["manufacturerWebsite"]),
                Contact = Str(first["manufacturerContact"]),
                // Logo & couverture : URL directe ou vide.
                LogoUrl = Str(first["manufacturerLogoUrl"]),
                CoverUrl = Str(first["manufacturerCoverUrl"]),
                // Adresse du fabricant (peuplée depuis la ligne plate).
                City = Str(first["manufacturerCity"]),
                CountryCode = Str(first["manufacturerCountryCode"]),
                PartnerSince = NullableDate(first["manufacturerPartnerSince"]),
                // Compteur téléchargements du fabricant lu du serveur ; repli = somme des
                // téléchargements des familles si l'attribut est absent ou null.
                DownloadsTotal = first["manufacturerDownloadsTotal"] is { Type: not JTokenType.Null }
                    ? Int(first["manufacturerDownloadsTotal"])
                    : fams.Sum(f => f.Downloads),
                Followers = Int(first["manufacturerFollowerCount"]),
                Following = Bool(first["manufacturerFollowing"]),
                LogoInitials = Initials(manName),
                LogoBg = ColorFor(g.Key),
                DominantCategory = CatalogFacets.DominantCategory(fams, vocabulary),
                Rating = aggAvg,
                RatingCount = aggCount,
                Families = fams,
                Collections = mc,
                TopTags = CatalogFacets.TopTags(fams, 8)
            });
        }
        // Manufacturers with the most families come first. Ties are broken by name, ignoring case.
        return mans.OrderByDescending(m => m.Families.Count).ThenBy(m => m.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Brand Directory — fusionne la LISTE INTÉGRALE des marques (<c>brands[]</c>) avec
    /// les fiches/collections/familles matérialisées par le flux inline (<paramref name="fromRows"/>,
    /// depuis <see cref="GroupManufacturers"/>).
    /// <list type="bullet">
    ///   <item>1 carte par marque du tableau (entrées sans id ou en double ignorées), triées
    ///   par nombre de familles puis par nom.</item>
    ///   <item>Marque sans lignes (aucune famille publiée) → carte VIDE :
    ///   <c>Families = []</c>.</item>
    ///   <item>Marque sans logoUrl/coverUrl → champs à <c>string.Empty</c>.</item>
    ///   <item>Stats (followers, téléchargements, note) lues telles quelles du tableau
    ///   <c>brands</c>.</item>
    /// </list>
    /// <paramref name="brands"/> n'est pas un tableau ⇒ <paramref name="fromRows"/> tel quel.
    /// </summary>
    public static List<CloudManufacturer> MergeBrandDirectory(List<CloudManufacturer>? fromRows, JToken? brands)
    {
        fromRows ??= new List<CloudManufacturer>();
        // When brands is not an array, the grouped rows are returned as they are, neither
        // reordered nor merged.
        if (brands is not JArray arr)
        {
            return fromRows;
        }
        // Familles/collections/tags = données des lignes ; l'identité + les stats portées
        // par `brands[]` priment.
        Dictionary<string, CloudManufacturer> byId = new(StringComparer.Ordinal);
        foreach (CloudManufacturer m in fromRows)
        {
            if (m is not null && m.Id.Length > 0)
            {
                byId[m.Id] = m;
            }
        }
        HashSet<string> seen = new(StringComparer.Ordinal);
        List<CloudManufacturer> mans = new();
        foreach (JToken? t in arr)
        {
            if (t is not JObject)
            {
                continue;
            }
            string id = Str(t["id"]);
            // seen keeps only the first brand with a given id. Later duplicates are ignored even
            // if their data differs.
            if (id.Length == 0 || !seen.Add(id))
            {
                continue;
            }
            byId.TryGetValue(id, out CloudManufacturer? row);
            string name = Str(t["name"]);
            if (name.Length == 0)
            {
                // Name priority is the brands entry first, then the grouped row's name, then "?".
                name = row is { Name.Length: > 0 } ? row.Name : "?";
            }
            JToken? following = t["following"];
            // An explicit false in following overrides the row. Only a missing or null value falls
            // back to the row's state.
            bool hasFollowing = following is not null && following.Type != JTokenType.Null;
            // A contact property that is present but null or empty still wins over the row's
            // contact. Only a missing property falls back to the row.
            bool hasContact = ((JObject)t).Property("contact") is not null;
            // Brand tags are capped at 8 to match GroupManufacturers. An empty list falls back to
            // the row's tags.
            List<string> topTags = StrList(t["topTags"]).Take(8).ToList();
            mans.Add(new CloudManufacturer
            {
                Id = id,
                Name = name,
                Slug = Str(t["slug"]),
                Verified = Bool(t["verified"]),
                Description = Str(t["description"]),
                Website = Str(t["websiteUrl"]),
                // Contact de `brands[]` s'il est présent, sinon celui de la fiche des lignes.
                Contact = hasContact ? Str(t["contact"]) : row?.Contact ?? string.Empty,
                LogoUrl = Str(t["logoUrl"]),
                CoverUrl = Str(t["coverUrl"]),
                City = Str(t["city"]),
                CountryCode = Str(t["countryCode"]),
                PartnerSince = NullableDate(t["partnerSince"]),
                DownloadsTotal = Int(t["downloadsTotal"]),
                Followers = Int(t["followerCount"]),
                Following = hasFollowing ? Bool(following) : row?.Following ?? false,
                LogoInitials = Initials(name),
                LogoBg = ColorFor(id),
                DominantCategory = row?.DominantCategory ?? string.Empty,
                Rating = Dbl(t["ratingAverage"]),
                RatingCount = Int(t["ratingCount"]),
                Families = row?.Families ?? new List<CloudFamilyItem>(),
                Collections = row?.Collections ?? new List<CloudCollection>(),
                TopTags = topTags.Count > 0 ? topTags : row?.TopTags ?? new List<string>()
            });
        }
        // Brands with no published families have a family count of 0, so they sort after every
        // brand that has families.
        return mans.OrderByDescending(m => m.Families.Count)
            .ThenBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// <c>GET /functions/v1/family?id=</c> (dossier famille) →
    /// <see cref="FamilyDetail"/>. Parse tolérant : champs absents ⇒ valeurs neutres.
    /// </summary>
    public static FamilyDetail ParseFamilyDetail(JObject? o)
    {
        FamilyDetail d = new();
        if (o is null)
        {
            return d;
        }
        d.Family = ParseFamilyRow(o["family"]);
        foreach (JToken? g in Arr(o["gallery"]))
        {
            // A gallery entry without a url is skipped. Non-object entries read as empty through
            // Str, so they are skipped too.
            string url = Str(g?["url"]);
            if (url.Length > 0)
            {
                d.Gallery.Add(new GalleryImage
                {
                    Id = Str(g?["id"]),
                    Label = Str(g?["label"]),
                    Url = url,
                    Fallback = Bool(g?["fallback"])
                });
            }
        }
        foreach (JToken? doc in Arr(o["documents"]))
        {
            d.Documents.Add(new FamilyDocument
            {
                Id = Str(doc?["id"]),
                Kind = Str(doc?["kind"]),
                Title = Str(doc?["title"]),
                FileName = Str(doc?["fileName"]),
                SizeBytes = NullableLong(doc?["sizeBytes"]),
                Url = Str(doc?["url"]),
                Fallback = Bool(doc?["fallback"])
            });
        }
        // The newest version comes first, by versionNumber. Equal numbers are ordered by the
        // latest createdAt, and a missing number counts as 0, so those versions sort last.
        d.Versions = Arr(o["versions"])
            .Select(v => new FamilyVersionInfo
            {
                Id = Str(v?["id"]),
                Version = Str(v?["version"]),
                VersionNumber = Int(v?["versionNumber"]),
                CreatedAt = Date(v?["createdAt"]),
                Changelog = Str(v?["changelog"]),
                SizeBytes = NullableLong(v?["sizeBytes"]),
                Current = Bool(v?["current"]),
                RevitVersion = RevitYear.Normalize(Str(v?["revitVersion"]))
            })
            .OrderByDescending(v => v.VersionNumber)
            .ThenByDescending(v => v.CreatedAt)
            .ToList();
        JObject? histo = o["ratingHistogram"] as JObject;
        for (int s = 1; s <= 5; s++)
        {
            // The histogram is read from the keys "1" to "5" into slots 0 to 4. Example: {"5": 12}
            // puts 12 in slot 4 and 0 in the others.
            d.RatingHistogram[s - 1] = histo is null ? 0 : Int(histo[s.ToString(CultureInfo.InvariantCulture)]);
        }
        // myStars is clamped to the range 0 to 5. Example: 7 gives 5 and -1 gives 0.
        d.MyStars = Math.Max(0, Math.Min(5, Int(o["myStars"])));
        d.Actors = ParseActors(o["actors"]);
        d.Comments = ParseCommentPage(o["comments"], o["actors"]);
        // Familles similaires : lignes invalides ignorées.
        foreach (JToken? s in Arr(o["similar"]))
        {
            CloudFamilyItem? row = ParseFamilyRow(s);
            if (row is not null)
            {
                d.Similar.Add(row);
            }
        }
        return d;
    }

    /// <summary>
    /// Page de commentaires d'une famille (<c>comments</c> +
    /// <c>actors</c>). Parse tolérant : un commentaire sans id est ignoré.
    /// <paramref name="commentsNode"/> accepte aussi la forme brute de l'edge fonction
    /// ({ comments, actors }) ; dans ce cas ses <c>actors</c> servent de repli si
    /// <paramref name="actorsNode"/> n'en porte pas.
    /// </summary>
    public static CommentPage ParseCommentPage(JToken? commentsNode, JToken? actorsNode)
    {
        CommentPage page = new() { Actors = ParseActors(actorsNode) };
        if (commentsNode is not JObject co)
        {
            return page;
        }
        // This handles a raw { comments, actors } envelope. The nested "comments" object becomes
        // the page, and its actors are used only when actorsNode gave none.
        if (co["comments"] is JObject nested)
        {
            if (page.Actors.Count == 0)
            {
                page.Actors = ParseActors(co["actors"]);
            }
            co = nested;
        }
        foreach (JToken? i in Arr(co["items"]))
        {
            CloudComment? c = ParseComment(i);
            if (c is not null)
            {
                page.Items.Add(c);
            }
        }
        page.NextCursor = Str(co["nextCursor"]);
        // HasMore also needs a non-empty cursor, so the caller never asks for a next page it has
        // no cursor for. The same rule is used in ParseCreatorPage and ParseCreatorFamilyPage.
        page.HasMore = Bool(co["hasMore"]) && page.NextCursor.Length > 0;
        return page;
    }

    /// <summary>
    /// Un commentaire brut — feuille ou réponse imbriquée sur un seul niveau. Un
    /// commentaire supprimé est ramené à son seul indicateur « Supprimé ».
    /// </summary>
    public static CloudComment? ParseComment(JToken? c)
    {
        if (c is not JObject)
        {
            return null;
        }
        CloudComment comment = new()
        {
            Id = Str(c["id"]),
            ParentId = Str(c["parentId"]),
            UserId = Str(c["userId"]),
            Body = Str(c["body"]),
            TestedRevitVersion = RevitYear.Normalize(Str(c["testedRevitVersion"])),
            CreatedAt = Date(c["createdAt"]),
            Deleted = Bool(c["deleted"]),
            HelpfulCount = Int(c["helpfulCount"]),
            IFoundHelpful = Bool(c["iFoundHelpful"]),
            IsMine = Bool(c["isMine"])
        };
        // A comment without an id is dropped together with all of its replies, because replies are
        // parsed only after this check.
        if (comment.Id.Length == 0)
        {
            return null;
        }
        // A deleted comment keeps its id, dates, helpful count and replies. Only the author, the
        // body, the tested Revit version and ownership are blanked.
        if (comment.Deleted)
        {
            comment.Body = string.Empty;
            comment.UserId = string.Empty;
            comment.TestedRevitVersion = string.Empty;
            comment.IsMine = false;
        }
        foreach (JToken? r in Arr(c["replies"]))
        {
            CloudComment? reply = ParseComment(r);
            if (reply is not null)
            {
                // A reply's ParentId is forced to this comment, and its own replies are cleared.
                // This keeps the thread exactly one level deep, whatever the payload nests.
                reply.ParentId = comment.Id;
                reply.Replies.Clear();
                comment.Replies.Add(reply);
            }
        }
        // Réponses triées par date de création (ordre chronologique du fil) ; un
        // `createdAt` absent vaut DateTime.MinValue.
        comment.Replies.Sort(static (a, b) => a.CreatedAt.CompareTo(b.CreatedAt));
        return comment;
    }

    /// <summary>
    /// Annuaire <c>actors</c> (<c>{ uid: { name, avatarUrl } }</c>) → identités par userId.
    /// Entrées non-objet ignorées ; nœud absent ⇒ dictionnaire vide.
    /// </summary>
    public static Dictionary<string, ActorInfo> ParseActors(JToken? node)
    {
        Dictionary<string, ActorInfo> actors = new(StringComparer.Ordinal);
        if (node is not JObject o)
        {
            return actors;
        }
        foreach (JProperty p in o.Properties())
        {
            if (p.Value is JObject e)
            {
                actors[p.Name] = new ActorInfo { Name = Str(e["name"]), AvatarUrl = Str(e["avatarUrl"]) };
            }
        }
        return actors;
    }

    /// <summary>Enveloppe de réponse de post : commentaire publié + identités
    /// (<c>actors</c>).</summary>
    public static PostedComment ParsePostedComment(JObject? o)
    {
        return new PostedComment
        {
            Comment = ParseComment(o?["comment"]),
            Actors = ParseActors(o?["actors"])
        };
    }

    /// <summary>
    /// Cloche — notifications → feed trié plus récent d'abord. Forme
    /// <c>events[]</c> si présente, sinon repli sur <c>items[]</c> (une entrée
    /// « nouvelles familles » par fabricant).
    /// </summary>
    public static CloudNotificationFeed ParseNotifications(JObject? o)
    {
        CloudNotificationFeed feed = new();
        if (o is null)
        {
            return feed;
        }
        feed.Surface = Str(o["surface"]).Trim().ToLowerInvariant();
        feed.NewFamilyUnreadCount = Int(o["unreadCount"]);
        feed.ReplyCount = Int(o["replyCount"]);
        feed.ModerationCount = Int(o["moderationCount"]);
        feed.CreatorFamilyCount = Int(o["creatorFamilyCount"]);
        // When events is an array, items is never read, even if that array is empty or every entry
        // in it is skipped.
        if (o["events"] is JArray events)
        {
            foreach (JToken? e in events)
            {
                if (e is not JObject)
                {
                    continue;
                }
                string kind = Str(e["kind"]);
                // Forward-compat : un `kind` inconnu est ignoré SANS erreur (IsKnownKind).
                if (!CloudNotification.IsKnownKind(kind))
                {
                    continue;
                }
                CloudNotification ev = new()
                {
                    Kind = kind,
                    FamilyId = Str(e["familyId"]),
                    FamilyName = Str(e["familyName"]),
                    CommentId = Str(e["commentId"]),
                    ParentCommentId = Str(e["parentCommentId"]),
                    ManufacturerId = Str(e["manufacturerId"]),
                    ManufacturerName = Str(e["manufacturerName"]),
                    FamilyScope = Str(e["familyScope"]),
                    CreatedAt = Date(e["createdAt"]),
                    SubmissionId = NullableStr(e["submissionId"]),
                    SubmissionKind = NullableStr(e["submissionKind"]),
                    ReasonCode = NullableStr(e["reasonCode"]),
                    CreatorHandle = Str(e["creatorHandle"]).TrimStart('@'),
                    Count = 1
                };
                if (e["actor"] is JObject actor)
                {
                    ev.ActorName = Str(actor["name"]);
                    ev.ActorAvatarUrl = Str(actor["avatarUrl"]);
                    ev.ActorUserId = Str(actor["userId"]);
                }
                feed.Events.Add(ev);
            }
        }
        else
        {
            foreach (JToken? n in Arr(o["items"]))
            {
                if (n is not JObject)
                {
                    continue;
                }
                // Entrée traitée telle quelle (newCount peut être > 1, plancher 1).
                feed.Events.Add(new CloudNotification
                {
                    Kind = "new_family",
                    ManufacturerId = Str(n["manufacturerId"]),
                    ManufacturerName = Str(n["manufacturerName"]),
                    Count = Math.Max(1, Int(n["newCount"])),
                    CreatedAt = Date(n["latestAt"])
                });
            }
        }
        // `totalUnreadCount` absent/null ⇒ total dérivé des décomptes lus, jamais d'erreur.
        JToken? totalToken = o["totalUnreadCount"];
        // An explicit 0 is kept as 0. Only a missing or null total is rebuilt, and then only from
        // new families plus replies; moderation and creator counts are not added.
        feed.TotalUnreadCount = totalToken is { Type: not JTokenType.Null }
            ? Int(totalToken)
            : feed.NewFamilyUnreadCount + feed.ReplyCount;
        // Du plus récent au plus ancien.
        feed.Events.Sort((a, b) => b.CreatedAt.CompareTo(a.CreatedAt));
        return feed;
    }

    /// <summary>
    /// Page réduite des créateurs (<c>GET /functions/v1/creators</c> —
    /// <c>creators[]</c> + <c>nextCursor</c> + <c>hasMore</c>) →
    /// <see cref="CreatorPage"/>. <c>nextCursor</c> absent, vide ou <c>hasMore</c> à false
    /// ⇒ pas de page suivante ; entrées non-objet ignorées.
    /// </summary>
    public static CreatorPage ParseCreatorPage(JObject? o)
    {
        CreatorPage page = new();
        if (o is null)
        {
            return page;
        }
        foreach (JToken? c in Arr(o["creators"]))
        {
            CreatorProfile? profile = ParseCreatorProfile(c);
            if (profile is not null)
            {
                page.Creators.Add(profile);
            }
        }
        page.NextCursor = Str(o["nextCursor"]);
        page.HasMore = Bool(o["hasMore"]) && page.NextCursor.Length > 0;
        return page;
    }

    /// <summary>
    /// Fiche créateur embarquée → <see cref="CreatorProfile"/>. Les attributs
    /// facultatifs absents restent à leur valeur neutre ; badge absent ⇒ <c>"none"</c>
    /// (pas de badge). Sans userId ⇒ null (ligne écartée).
    /// </summary>
    public static CreatorProfile? ParseCreatorProfile(JToken? p)
    {
        if (p is not JObject)
        {
            return null;
        }
        string userId = Str(p["userId"]);
        if (userId.Length == 0)
        {
            return null;
        }
        // A leading '@' is removed so handles are stored bare. All leading '@' characters go, so
        // "@@x" becomes "x".
        string handle = Str(p["handle"]).TrimStart('@');
        JObject? stats = p["stats"] as JObject;
        CreatorProfile profile = new()
        {
            UserId = userId,
            Handle = handle,
            DisplayName = Str(p["displayName"]),
            AvatarUrl = Str(p["avatarUrl"]),
            CoverUrl = Str(p["coverUrl"]),
            Bio = Str(p["bio"]),
            Headline = Str(p["headline"]),
            OrgLabel = Str(p["orgLabel"]),
            City = Str(p["city"]),
            Specialties = StrList(p["specialties"]),
            Badge = Str(p["badge"]).Length > 0 ? Str(p["badge"]) : "none",
            JoinedAt = Date(p["joinedAt"]),
            FamiliesOnline = Int(stats?["familiesOnline"]),
            RatingAverage = Dbl(stats?["ratingAverage"]),
            RatingCount = Int(stats?["ratingCount"]),
            DownloadsTotal = NullableLong(stats?["downloadsTotal"]) ?? 0,
            FollowerCount = Int(stats?["followerCount"]),
            IsMe = Bool(p["isMe"]),
            FollowedAt = NullableDate(p["followedAt"])
        };
        // A creator can never follow themselves: iFollow is forced to false whenever isMe is true.
        profile.IFollow = !profile.IsMe && Bool(p["iFollow"]);
        // The display name falls back to the handle, which has already lost its '@'. This can
        // still leave an empty string when both are missing.
        if (profile.DisplayName.Length == 0)
        {
            profile.DisplayName = handle;
        }
        return profile;
    }

    /// <summary>
    /// Page « Ses familles » d'un créateur (<c>GET /functions/v1/creator-families</c> —
    /// items plats publiés) → <see cref="CreatorFamilyPage"/>. Chaque entrée
    /// produit une ligne via <see cref="ParseFamilyRow"/> ; ligne sans id écartée.
    /// <c>nextCursor</c> absent/vide ou <c>hasMore</c> à false ⇒ pas de page suivante.
    /// Parse tolérant (champs absents ⇒ valeurs neutres).
    /// </summary>
    public static CreatorFamilyPage ParseCreatorFamilyPage(JObject? o)
    {
        CreatorFamilyPage page = new();
        if (o is null)
        {
            return page;
        }
        foreach (JToken? f in Arr(o["families"]))
        {
            CloudFamilyItem? row = ParseFamilyRow(f);
            if (row is not null && row.Id.Length > 0)
            {
                page.Families.Add(row);
            }
        }
        page.NextCursor = Str(o["nextCursor"]);
        page.HasMore = Bool(o["hasMore"]) && page.NextCursor.Length > 0;
        return page;
    }

    /// <summary>
    /// Décision de follow d'un créateur (<c>favorites</c> — <c>confirm_creator_follow</c> /
    /// <c>get_creator_follow_state</c>, creators.json) → <see cref="CreatorFollowState"/>.
    /// <c>followerCount</c> absent ou non numérique ⇒ simple bascule d'intention
    /// (<c>HasFollowerCount</c> false) : on NE dérive PAS le nombre de followers.
    /// </summary>
    public static CreatorFollowState ParseCreatorFollowState(JObject? o)
    {
        JToken? count = o?["followerCount"];
        // A numeric string does not count as a count here. Only a JSON Integer or Float sets
        // HasFollowerCount, and a negative value is clamped to 0.
        bool hasCount = count is not null && (count.Type == JTokenType.Integer || count.Type == JTokenType.Float);
        return new CreatorFollowState
        {
            Following = Bool(o?["following"]),
            FollowerCount = hasCount ? Math.Max(0, Int(count)) : 0,
            HasFollowerCount = hasCount
        };
    }

    /// <summary>
    /// Préférences de notifications créateur (<c>favorites</c> —
    /// <c>get_creator_notif_prefs</c> ; les trois clés) →
    /// <see cref="CreatorNotifPrefs"/>. Clé absente ou non booléenne ⇒ cochée ;
    /// objet absent ⇒ TOUT coché.
    /// </summary>
    public static CreatorNotifPrefs ParseCreatorNotifPrefs(JObject? o)
    {
        JObject? p = o?["prefs"] as JObject;
        return new CreatorNotifPrefs
        {
            Replies = BoolOrTrue(p?["replies"]),
            Moderation = BoolOrTrue(p?["moderation"]),
            FollowedCreators = BoolOrTrue(p?["followedCreators"])
        };
    }

    private static bool BoolOrTrue(JToken? t)
    {
        // This is the reverse of Bool: a missing key, a null or any non-boolean value counts as
        // true. Only an explicit false turns a preference off.
        return t is null || t.Type != JTokenType.Boolean || (bool)t;
    }

    /// <summary>
    /// <c>favorites/my_contributions</c> :
    /// <c>{ families:[ { …, "withdrawnAt": ±, "license": ± }, … ] }</c>.
    /// Parse tolérant : champ manquant/null ⇒ valeur neutre, jamais
    /// d'exception ; élément non-objet ignoré.
    /// </summary>
    public static IReadOnlyList<CommunityContribution> ParseContributions(JObject? o)
    {
        List<CommunityContribution> list = new();
        if (o is null)
        {
            return list;
        }
        foreach (JToken? f in Arr(o["families"]))
        {
            CommunityContribution? c = ParseContribution(f);
            if (c is not null)
            {
                list.Add(c);
            }
        }
        return list;
    }

    private static CommunityContribution? ParseContribution(JToken? f)
    {
        if (f is not JObject)
        {
            return null;
        }
        return new CommunityContribution
        {
            Id = Str(f["id"]),
            Name = Str(f["name"]),
            Category = NullableStr(f["category"]),
            Description = NullableStr(f["description"]),
            Tags = StrList(f["tags"]),
            SourceUrl = NullableStr(f["sourceUrl"]),
            Status = Str(f["status"]),
            WithdrawnAt = NullableDate(f["withdrawnAt"]),
            License = NullableStr(f["license"]),
            CreatedAt = Date(f["createdAt"]),
            UpdatedAt = Date(f["updatedAt"]),
            LatestVersion = ParseVersionInfo(f["latestVersion"]),
            ActiveSubmission = ParseSubmission(f["activeSubmission"]),
            Submissions = Arr(f["submissions"])
                .Select(ParseSubmission)
                .Where(s => s is not null)!
                .Select(s => s!)
                .ToList(),
            DownloadsCount = NullableLong(f["downloadsCount"]) ?? 0,
            LikesCount = Int(f["likesCount"]),
            RatingAverage = Dbl(f["ratingAverage"]),
            RatingCount = Int(f["ratingCount"]),
            CommentsCount = Int(f["commentsCount"]),
            ThumbnailUrl = NullableStr(f["thumbnailUrl"])
        };
    }

    private static CommunityVersionInfo? ParseVersionInfo(JToken? v)
    {
        return v is not JObject
            ? null
            : new CommunityVersionInfo
            {
                Number = Int(v["number"]),
                RevitVersion = NullableStr(v["revitVersion"]),
                CreatedAt = Date(v["createdAt"])
            };
    }

    private static CommunitySubmission? ParseSubmission(JToken? s)
    {
        return s is not JObject
            ? null
            : new CommunitySubmission
            {
                Id = Str(s["id"]),
                Kind = Str(s["kind"]),
                Status = Str(s["status"]),
                IsLegacy = Bool(s["isLegacy"]),
                RevitVersion = NullableStr(s["revitVersion"]),
                Changelog = NullableStr(s["changelog"]),
                ReasonCode = NullableStr(s["reasonCode"]),
                ReasonNote = NullableStr(s["reasonNote"]),
                CreatedAt = Date(s["createdAt"]),
                SubmittedAt = NullableDate(s["submittedAt"]),
                ReviewedAt = NullableDate(s["reviewedAt"])
            };
    }

    /// <summary>
    /// <c>GET /functions/v1/community/stats</c> → agrégat
    /// consolidé du dashboard. Parse tolérant : clé absente/null ⇒ valeur neutre, jamais
    /// d'exception ; élements non-objet du feed ignorés. <c>data_build_version</c> n'est pas une
    /// donnée d'affichage : ignoré.
    /// </summary>
    public static CommunityStats ParseCommunityStats(JObject? o)
    {
        CommunityStats s = new();
        if (o is null)
        {
            return s;
        }
        s.Period = Str(o["period"]);
        s.Bucket = Str(o["bucket"]);
        s.From = Str(o["from"]);
        s.To = Str(o["to"]);

        JObject? k = o["kpis"] as JObject;
        s.Kpis = new CommunityStatsKpis
        {
            Downloads = NullableLong(k?["downloads"]) ?? 0,
            DownloadsPrev = NullableLong(k?["downloadsPrev"]) ?? 0,
            Likes = NullableLong(k?["likes"]) ?? 0,
            LikesPrev = NullableLong(k?["likesPrev"]) ?? 0,
            Saves = NullableLong(k?["saves"]) ?? 0,
            SavesPrev = NullableLong(k?["savesPrev"]) ?? 0,
            RatingAverage = Dbl(k?["ratingAverage"]),
            RatingCount = Int(k?["ratingCount"])
        };

        // Array elements are indexed without a type check. A non-object element makes the indexer
        // throw, unlike the other parsers here.
        s.Series = Arr(o["series"]).Select(p => new CommunityStatsSeriesPoint
        {
            Date = Str(p["date"]),
            Count = NullableLong(p["count"]) ?? 0
        }).ToList();
        s.MyByRevitVersion = ParseRevitVersionCounts(o["myByRevitVersion"]);
        s.CommunityByRevitVersion = ParseRevitVersionCounts(o["communityByRevitVersion"]);

        s.Families = Arr(o["families"]).Select(fa => new CommunityStatsFamily
        {
            Id = Str(fa["id"]),
            Name = Str(fa["name"]),
            RevitVersion = NullableStr(fa["revitVersion"]),
            DownloadsPeriod = NullableLong(fa["downloadsPeriod"]) ?? 0,
            DownloadsTotal = NullableLong(fa["downloadsTotal"]) ?? 0,
            RatingAverage = Dbl(fa["ratingAverage"]),
            RatingCount = Int(fa["ratingCount"])
        }).ToList();

        s.RecentFeedback = Arr(o["recentFeedback"])
            .Select(ParseFeedbackItem).Where(it => it is not null)!.Select(it => it!).ToList();

        JObject? u = o["unanswered"] as JObject;
        s.Unanswered = new CommunityUnanswered
        {
            Count = Int(u?["count"]),
            Items = Arr(u?["items"]).Select(it => new CommunityUnansweredItem
            {
                FamilyId = Str(it["familyId"]),
                FamilyName = Str(it["familyName"]),
                CommentId = Str(it["commentId"]),
                Body = Str(it["body"]),
                CreatedAt = Date(it["createdAt"])
            }).ToList()
        };
        return s;
    }

    private static List<CommunityRevitVersionCount> ParseRevitVersionCounts(JToken? node)
    {
        return Arr(node).Select(r => new CommunityRevitVersionCount
        {
            Version = Str(r["version"]),
            Count = NullableLong(r["count"]) ?? 0
        }).ToList();
    }

    /// <summary>Entrée de feed (type rating/comment). Objet et feed laissent null les
    /// attributs du type opposé — on ne renseigne que ceux du type.</summary>
    private static CommunityFeedbackItem? ParseFeedbackItem(JToken? it)
    {
        if (it is not JObject)
        {
            return null;
        }
        string type = Str(it["type"]);
        CommunityFeedbackItem item = new()
        {
            Type = type,
            FamilyId = Str(it["familyId"]),
            FamilyName = Str(it["familyName"]),
            CreatedAt = Date(it["createdAt"])
        };
        // Only the exact string "rating" gives a rating item. Any other type, including an empty
        // or unknown one, takes the comment branch.
        if (type == "rating")
        {
            JToken? stars = it["stars"];
            // An explicit null keeps Stars as null, meaning no value, which is not the same as 0.
            item.Stars = stars is { Type: not JTokenType.Null } ? Int(stars) : null;
        }
        else
        {
            item.CommentId = NullableStr(it["commentId"]);
            item.Body = NullableStr(it["body"]);
            item.AuthorName = NullableStr(it["authorName"]);
            item.AuthorAvatarUrl = NullableStr(it["authorAvatarUrl"]);
        }
        return item;
    }

    /// <summary>
    /// Code d'erreur <c>error</c> d'un corps de réponse JSON ; corps vide ou non-JSON ⇒
    /// chaîne vide.
    /// </summary>
    public static string ErrorCode(string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return string.Empty;
        }
        // Only JsonException is caught. Valid JSON whose root is not an object, such as an array,
        // comes out as JsonReaderException, which derives from it, so it returns empty too.
        try
        {
            return Str(JObject.Parse(body)["error"]);
        }
        catch (JsonException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// <c>collections[]</c> du flux inline, groupées par <c>manufacturerId</c> et triées par
    /// <c>sortOrder</c>. Entrées non-objet ou sans fabricant ignorées.
    /// </summary>
    private static Dictionary<string, List<CloudCollection>> ParseCollections(JToken? node)
    {
        return Arr(node)
            .Where(c => c.Type == JTokenType.Object && Str(c["manufacturerId"]).Length > 0)
            .GroupBy(c => Str(c["manufacturerId"]))
            .ToDictionary(
                g => g.Key,
                g => g
                    .Select(c => new CloudCollection
                    {
                        Id = Str(c["id"]),
                        Name = Str(c["name"]),
                        Description = Str(c["description"]),
                        CoverUrl = Str(c["coverUrl"]),
                        Count = Int(c["count"]),
                        SortOrder = Int(c["sortOrder"])
                    })
                    .OrderBy(c => c.SortOrder)
                    .ToList(),
                StringComparer.Ordinal);
    }

    /// <summary>
    /// Lit un tableau JSON ; toute autre forme (absent, null, objet, valeur) ⇒ séquence vide.
    /// </summary>
    internal static IEnumerable<JToken> Arr(JToken? t)
    {
        return t is JArray a ? a : Enumerable.Empty<JToken>();
    }

    internal static string Str(JToken? t)
    {
        if (t is null || t.Type == JTokenType.Null || t.Type == JTokenType.Undefined)
        {
            return string.Empty;
        }
        // Une valeur accidentellement objet/tableau n'est jamais affichée comme texte :
        // chaîne neutre.
        if (t.Type == JTokenType.Object || t.Type == JTokenType.Array)
        {
            return string.Empty;
        }
        // Un jeton déjà typé Date est rendu en ISO 8601 UTC, indépendamment de la locale.
        if (t.Type == JTokenType.Date)
        {
            // Dates are rendered with the "o" format in invariant culture, so the text does not
            // depend on the machine's locale.
            return ((DateTime)t).ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
        }
        return (string?)t ?? string.Empty;
    }

    internal static string? NullableStr(JToken? t)
    {
        // Only a missing or null token gives null. An object, an array or an empty string gives ""
        // through Str.
        return t is not null && t.Type != JTokenType.Null && t.Type != JTokenType.Undefined ? Str(t) : null;
    }

    internal static int Int(JToken? t)
    {
        if (t is null || t.Type == JTokenType.Null)
        {
            return 0;
        }
        if (t.Type == JTokenType.Integer || t.Type == JTokenType.Float)
        {
            // Valeur arrondie ; dépassement de conversion ⇒ 0.
            try
            {
                // Math.Round uses banker's rounding, so 2.5 gives 2 and 3.5 gives 4. A value
                // beyond int range throws OverflowException under the explicit cast, so such a
                // value reads as 0 instead of a wrapped number.
                return (int)Math.Round((double)t);
            }
            catch (OverflowException)
            {
                return 0;
            }
        }
        // Numeric strings such as "42" are accepted. A decimal string such as "4.5" fails
        // NumberStyles.Integer and gives 0; it is not rounded.
        return int.TryParse(Str(t), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : 0;
    }

    /// <summary>
    /// TAILLE : <c>bigint</c> dans
    /// <c>schema_legacy.json</c> ⇒ lue en <c>long?</c> pour ne jamais
    /// tronquer les familles/projets > 2,1 GB en <c>int</c>.
    /// </summary>
    internal static long? NullableLong(JToken? t)
    {
        if (t is null || t.Type == JTokenType.Null)
        {
            return null;
        }
        if (t.Type == JTokenType.Integer || t.Type == JTokenType.Float)
        {
            // Math.Round → (long) ; dépassement de conversion ⇒ null.
            try
            {
                // Same rule as Int, but in long range. A value that does not fit becomes null,
                // which callers using "?? 0" read as 0.
                return (long)Math.Round((double)t);
            }
            catch (OverflowException)
            {
                return null;
            }
        }
        return long.TryParse(Str(t), NumberStyles.Integer, CultureInfo.InvariantCulture, out long v) ? v : null;
    }

    internal static double Dbl(JToken? t)
    {
        if (t is null || t.Type == JTokenType.Null)
        {
            return 0d;
        }
        if (t.Type == JTokenType.Integer || t.Type == JTokenType.Float)
        {
            return (double)t;
        }
        return double.TryParse(Str(t), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0d;
    }

    internal static bool Bool(JToken? t)
    {
        // Only a real JSON boolean counts. The string "true" or the number 1 reads as false.
        return t is not null && t.Type == JTokenType.Boolean && (bool)t;
    }

    internal static DateTime Date(JToken? t)
    {
        return NullableDate(t) ?? default;
    }

    internal static DateTime? NullableDate(JToken? t)
    {
        if (t is null || t.Type == JTokenType.Null)
        {
            return null;
        }
        // Un champ date peut arriver déjà typé (Date) — jamais resérialisé (locale) ;
        // l'UTC est posé explicitement (les horodatages serveur en sont).
        if (t.Type == JTokenType.Date)
        {
            DateTime direct = (DateTime)t;
            // A typed Date with an Unspecified kind is tagged UTC without shifting its value.
            // Local or Utc values are converted, so every result comes back in UTC.
            return direct.Kind == DateTimeKind.Unspecified
                ? DateTime.SpecifyKind(direct, DateTimeKind.Utc)
                : direct.ToUniversalTime();
        }
        string s = Str(t);
        if (s.Length == 0)
        {
            return null;
        }
        // AssumeUniversal|AdjustToUniversal : un horodatage ISO sans offset est UTC
        // (pas la locale du poste).
        return DateTime.TryParse(
                s,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out DateTime parsed)
            ? parsed
            : null;
    }

    private static List<string> StrList(JToken? t)
    {
        // Empty strings and non-string entries that read as empty are removed, so the list never
        // holds blank tags.
        return Arr(t).Select(Str).Where(s => s.Length > 0).ToList();
    }

    internal static string GlyphForCategory(string category)
    {
        return category switch
        {
            "Éclairage" => "lampe",
            "Équipements électriques" => "prise",
            "Appareils sanitaires" => "lavabo",
            "Plomberie" => "robinet",
            "Menuiseries" => "fenetre",
            "Mobilier" => "meuble",
            _ => "generique"
        };
    }

    internal static string Initials(string name)
    {
        // This guard matters: a blank name would leave parts empty after the split, and parts[0]
        // would then throw.
        if (string.IsNullOrWhiteSpace(name))
        {
            return "?";
        }
        string[] parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Two or more words give the first letter of each of the first two words. A single word
        // gives its first two letters, or one letter if the word is that short. Example: "Acme
        // Lighting Co" gives "AL" and "Lux" gives "LU".
        return parts.Length >= 2
            ? string.Concat(char.ToUpperInvariant(parts[0][0]), char.ToUpperInvariant(parts[1][0]))
            : parts[0][..Math.Min(2, parts[0].Length)].ToUpperInvariant();
    }

    internal static string ColorFor(string id)
    {
        int h = 0;
        foreach (char c in id ?? string.Empty)
        {
            // Multiplies by 31 and masks off the sign bit at every step, so h stays non-negative
            // and the palette index is always in range. The same id always gives the same colour,
            // on any machine and in any run.
            h = (h * 31 + c) & 0x7FFFFFFF;
        }
        // Example: id "ab" gives h = 97 * 31 + 98 = 3105, and 3105 % 8 = 1, so the colour is
        // "#0E5AA7". An empty or null id gives h = 0, so the first colour.
        return Palette[h % Palette.Length];
    }
}
