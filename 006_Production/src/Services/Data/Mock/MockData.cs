/*
 * Builds a fixed in-memory data set: organisations, companies, status definitions, projects,
 * check-ins, BCF sessions, topics, comments, viewpoints, history and notifications. Every
 * timestamp is derived from an injected clock, so the data stays recent relative to that clock's
 * current time. The constructor runs the builders in a set order because later builders read lists
 * that earlier ones filled. Companies and status definitions read Organisations, sessions read
 * Projects, and notifications read Topics only after RenumberRefs has given each topic its final
 * reference. Records link to each other through the public static GUIDs, and projects and topics
 * are changed by storing rebuilt copies in the same list slot.
 */
using Production.Models;

namespace Production.Services.Data.Mock;

/// <summary>
/// In-memory seed data for the mock data backend.
/// </summary>
public sealed class MockData
{
    /// <summary>
    /// Supplies Now and Today to the builders and later to SetProjectProgress, which stamps
    /// UpdatedAt from it. The constructor assigns it before any builder runs, because the
    /// time-based builders read it.
    /// </summary>
    public IClock Clock { get; }

    // Stable IDs.
    public static readonly System.Guid OrgLordadorId  = new("A0000000-0000-0000-0000-000000000001");
    public static readonly System.Guid OrgBimFactoryId   = new("A0000000-0000-0000-0000-000000000002");
    public static readonly System.Guid OrgBouyguesId     = new("A0000000-0000-0000-0000-000000000003");
    public static readonly System.Guid OrgSquadSynthId   = new("A0000000-0000-0000-0000-000000000004");
    public static readonly System.Guid CompanyTertiaireId  = new("A1000000-0000-0000-0000-000000000001");
    public static readonly System.Guid CompanyResidentielId= new("A1000000-0000-0000-0000-000000000002");
    public static readonly System.Guid CompanyPublicId     = new("A1000000-0000-0000-0000-000000000003");
    /// <summary>
    /// BuildProjects seeds Tour A, Socle and Tour B with ParentId = ProjectSkyTowerId, and the two
    /// Bâtiment projects with ParentId = ProjectEdfId. BuildSubprojects reuses these same child IDs
    /// as subproject IDs.
    /// </summary>
    public static readonly System.Guid ProjectSkyTowerId = new("B0000000-0000-0000-0000-000000000001");
    public static readonly System.Guid ProjectTourAId    = new("B0000000-0000-0000-0000-00000000001A");
    public static readonly System.Guid ProjectSocleId    = new("B0000000-0000-0000-0000-00000000001B");
    public static readonly System.Guid ProjectTourBId    = new("B0000000-0000-0000-0000-00000000001C");
    public static readonly System.Guid ProjectDocksId    = new("B0000000-0000-0000-0000-000000000002");
    public static readonly System.Guid ProjectEdfId      = new("B0000000-0000-0000-0000-000000000003");
    public static readonly System.Guid ProjectEdfAId     = new("B0000000-0000-0000-0000-00000000003A");
    public static readonly System.Guid ProjectEdfBId     = new("B0000000-0000-0000-0000-00000000003B");
    public static readonly System.Guid ProjectHeliosId   = new("B0000000-0000-0000-0000-000000000004");
    public static readonly System.Guid ProjectClinicId   = new("B0000000-0000-0000-0000-000000000005");
    public static readonly System.Guid ProjectOrlyId     = new("B0000000-0000-0000-0000-000000000006");
    public static readonly System.Guid ProjectTrinityId  = new("B0000000-0000-0000-0000-000000000007");
    public static readonly System.Guid ProjectPasteurId  = new("B0000000-0000-0000-0000-000000000008");
    public static readonly System.Guid ProjectHalleId    = new("B0000000-0000-0000-0000-000000000009");
    /// <summary>
    /// CurrentMember returns the member with MemberMaId. BuildMembers places all four member IDs
    /// under OrgLordadorId.
    /// </summary>
    public static readonly System.Guid MemberCmId        = new("C0000000-0000-0000-0000-000000000001");
    public static readonly System.Guid MemberMaId        = new("C0000000-0000-0000-0000-000000000002");
    public static readonly System.Guid MemberCdId        = new("C0000000-0000-0000-0000-000000000003");
    public static readonly System.Guid MemberLfId        = new("C0000000-0000-0000-0000-000000000004");
    /// <summary>
    /// BuildComments, BuildViewpoints and BuildHistory attach their records to this one topic.
    /// After RenumberRefs it carries the reference BCF-022.
    /// </summary>
    public static readonly System.Guid TopicBcf022Id     = new("D0000000-0000-0000-0000-000000000003");
    /// <summary>
    /// Topics from BuildTopics point at SessionFacadesId through BcfId, and topics from
    /// BuildNoyauTopics point at SessionNoyauId. Both sessions belong to ProjectTourAId.
    /// </summary>
    public static readonly System.Guid SessionFacadesId  = new("F0000000-0000-0000-0000-000000000001");
    public static readonly System.Guid SessionNoyauId    = new("F0000000-0000-0000-0000-000000000002");

    // Viewpoint GUIDs for TopicBcf022.
    static readonly System.Guid ViewpointCageId  = new("E0000000-0000-0000-0000-000000000001");
    /// <summary>
    /// Private because only this class references them. They serve as Id and Guid of the two
    /// viewpoints, and the last seeded comment links to ViewpointCoupeId.
    /// </summary>
    static readonly System.Guid ViewpointCoupeId = new("E0000000-0000-0000-0000-000000000002");

    /// <summary>
    /// Clock is set first because the builders read it. Organisations comes before Companies and
    /// StatusDefs, which iterate it. Projects comes before Sessions, which look up each project's
    /// OrgId. Topics comes before RenumberRefs. Notifications comes last because it reads Members
    /// and the renumbered Topics.
    /// </summary>
    public MockData(IClock clock)
    {
        Clock = clock;
        Members       = BuildMembers();
        Organisations = BuildOrganisations();
        Companies     = BuildCompanies();
        StatusDefs    = BuildStatusDefs();
        Projects      = BuildProjects();
        CheckIns      = BuildCheckIns();
        Subprojects   = BuildSubprojects();
        Sessions      = BuildSessions();
        Topics        = BuildTopics();
        Comments      = BuildComments();
        Viewpoints    = BuildViewpoints();
        History       = BuildHistory();
        // Topics are seeded with the placeholder BCF-000 and each notification copies its topic's
        // Ref. If this ran after BuildNotifications, every TopicRef would stay BCF-000.
        RenumberRefs();
        Notifications = BuildNotifications();
    }

    // Stores seeded by the builders below.
    public List<SqmMember>                    Members       { get; }
    /// <summary>
    /// The getters cannot be reassigned after construction, but the lists themselves are exposed.
    /// Callers can add, remove or replace items, as SetProjectProgress does.
    /// </summary>
    public List<SqmOrgSummary>                Organisations { get; }
    public List<SqmCompany>                   Companies     { get; }
    public List<SqmStatusDef>                 StatusDefs    { get; }
    public List<SqmProject>                   Projects      { get; }
    public List<CheckIn>                      CheckIns      { get; }
    public List<SqmSubproject>                Subprojects   { get; }
    public List<BcfSession>                   Sessions      { get; }
    public List<BcfTopic>                     Topics        { get; }
    public List<BcfComment>                   Comments      { get; }
    public List<BcfViewpoint>                 Viewpoints    { get; }
    public List<BcfHistoryEntry>              History       { get; }
    public List<ProductionNotification>            Notifications { get; }

    /// <summary>
    /// Evaluated on every access. First throws InvalidOperationException if no member with
    /// MemberMaId remains in Members.
    /// </summary>
    public SqmMember CurrentMember => Members.First(m => m.UserId == MemberMaId);

    /// <summary>
    /// Renders a <see cref="System.DateTimeOffset"/> as an optimistic-concurrency token:
    /// ISO-8601 in UTC with microseconds and a <c>+00:00</c> offset
    /// (<c>2026-07-15T13:25:38.123456+00:00</c>). The format is pinned so that the token
    /// stays stable across round-trips.
    /// </summary>
    public static string UpdatedAtTokenFor(System.DateTimeOffset updatedAt) =>
        updatedAt.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.ffffff",
            System.Globalization.CultureInfo.InvariantCulture) + "+00:00";

    // --- Topic reference numbering -------------------------------------------------
    // Topics are seeded with a placeholder Ref and numbered afterwards: each project numbers
    // its topics 001..n in creation order (by CreatedAt).
    public void RenumberRefs()
    {
        // GroupBy buffers the topics once the loop starts, so replacing entries of Topics inside
        // the loop does not disturb the enumeration. Every seeded topic uses ProjectTourAId, which
        // gives one group of 24 topics numbered BCF-001 to BCF-024.
        foreach (var group in Topics.GroupBy(t => t.ProjectId))
        {
            // OrderBy is stable, so topics with equal CreatedAt keep their list order. All 16
            // noyau topics are older than the façades start, so the façades topic with hoursOffset
            // 0 comes 17th and becomes BCF-017. TopicBcf022Id, the sixth façades topic by offset,
            // becomes 16 + 6 = BCF-022.
            var ordered = group.OrderBy(t => t.CreatedAt).ToList();
            for (var i = 0; i < ordered.Count; i++)
            {
                // IndexOf finds the topic's current slot so the copy replaces it in place. The
                // list therefore keeps its build order, noyau topics first, which differs from Ref
                // order. Each topic is replaced only once, so the object being searched for is
                // still present.
                var index = Topics.IndexOf(ordered[i]);
                // The :000 format pads to three digits, so index 0 gives BCF-001, and a project
                // with 1000 or more topics would get four digits. Calling RenumberRefs again gives
                // the same refs, because CreatedAt is not changed.
                Topics[index] = Clone(ordered[i], $"BCF-{i + 1:000}");
            }
        }
    }

    /// <summary>
    /// Copies each listed property and replaces only Ref. A property added to BcfTopic but not
    /// listed here would get its default value in the copy.
    /// </summary>
    static BcfTopic Clone(BcfTopic t, string newRef) => new()
    {
        Id = t.Id, OrgId = t.OrgId, ProjectId = t.ProjectId, Guid = t.Guid,
        Title = t.Title, Description = t.Description, TopicType = t.TopicType,
        TopicStatus = t.TopicStatus, Priority = t.Priority, AssignedTo = t.AssignedTo, DueDate = t.DueDate,
        CreatedBy = t.CreatedBy, CreatedAt = t.CreatedAt, UpdatedAt = t.UpdatedAt,
        UpdatedAtToken = t.UpdatedAtToken, UpdatedBy = t.UpdatedBy, Origin = t.Origin,
        ExternalAuthor = t.ExternalAuthor, BcfId = t.BcfId, Ref = newRef, LotCode = t.LotCode,
        LevelName = t.LevelName, ModelName = t.ModelName, RevitVersion = t.RevitVersion,
        UnreadCount = t.UnreadCount,
    };

    // --- Builders -----------------------------------------------------------------

    static List<SqmMember> BuildMembers() =>
    [
        new() { UserId = MemberCmId, OrgId = OrgLordadorId, Role = "admin",    DisplayName = "Camille Moreau",  Initials = "CM", JobTitle = "BIM Manager" },
        new() { UserId = MemberMaId, OrgId = OrgLordadorId, Role = "manager",  DisplayName = "Marc Aubry",      Initials = "MA", JobTitle = "Synthèse" },
        new() { UserId = MemberCdId, OrgId = OrgLordadorId, Role = "modeleur", DisplayName = "Chloé Dubois",   Initials = "CD", JobTitle = "Projeteur ARC" },
        new() { UserId = MemberLfId, OrgId = OrgLordadorId, Role = "modeleur", DisplayName = "Luc Ferrand",    Initials = "LF", JobTitle = "CVC" },
    ];

    /// <summary>
    /// MemberCount and ProjectCount are literals, not computed. The ProjectCount values (9, 2, 2
    /// and 1 in list order) equal the number of projects each organisation gets in BuildProjects,
    /// so adding a project there means updating the count here.
    /// </summary>
    static List<SqmOrgSummary> BuildOrganisations() =>
    [
        new() { OrgId = OrgLordadorId,    Initials = "PK", Name = "Lordador",       KindKey = "Org_Kind_Agency", MemberCount = 6, ProjectCount = 9 },
        new() { OrgId = OrgBimFactoryId,     Initials = "BF", Name = "BIM Factory",       KindKey = "Org_Kind_Team",   MemberCount = 4, ProjectCount = 2 },
        new() { OrgId = OrgBouyguesId,       Initials = "BC", Name = "Bouygues C. — IDF", KindKey = "Org_Kind_Guest",  MemberCount = 12, ProjectCount = 2 },
        new() { OrgId = OrgSquadSynthId,     Initials = "SS", Name = "Squad Synthèse",    KindKey = "Org_Kind_Team",   MemberCount = 3, ProjectCount = 1 },
    ];

    /// <summary>
    /// An instance method because it reads Clock and Organisations, so it must run after
    /// BuildOrganisations. The three fixed companies are dated 90, 80 and 70 days back; the
    /// per-organisation companies are dated 60 days back and have no colour.
    /// </summary>
    List<SqmCompany> BuildCompanies()
    {
        var now = Clock.Now;
        var list = new List<SqmCompany>
        {
            new() { Id = CompanyTertiaireId,   OrgId = OrgLordadorId, Name = "Tertiaire",              Color = "#3B82F6", SortOrder = 0, CreatedAt = now.AddDays(-90) },
            new() { Id = CompanyResidentielId, OrgId = OrgLordadorId, Name = "Résidentiel",            Color = "#F59E0B", SortOrder = 1, CreatedAt = now.AddDays(-80) },
            new() { Id = CompanyPublicId,      OrgId = OrgLordadorId, Name = "Équipements publics",    Color = "#10B981", SortOrder = 2, CreatedAt = now.AddDays(-70) },
        };
        // Every organisation other than Lordador gets one company whose Id equals its OrgId.
        // CompanyOf relies on this when it returns orgId as the CompanyId for those projects.
        foreach (var org in Organisations.Where(o => o.OrgId != OrgLordadorId))
            list.Add(new SqmCompany { Id = org.OrgId, OrgId = org.OrgId, Name = org.Name, Color = null, SortOrder = 0, CreatedAt = now.AddDays(-60) });
        return list;
    }

    /// <summary>
    /// Gives every organisation the same four statuses, so the four seeded organisations yield 16
    /// entries. Key is the value projects store in StatusKey, and review falls under the prog
    /// category. Every key that StatusOf can return is defined here.
    /// </summary>
    List<SqmStatusDef> BuildStatusDefs()
    {
        var now = Clock.Now;
        var list = new List<SqmStatusDef>();
        foreach (var org in Organisations)
        {
            list.Add(new SqmStatusDef { OrgId = org.OrgId, Key = "todo",   Label = "À faire",    Color = "#8B93A7", Category = "todo", SortOrder = 0, CreatedAt = now.AddDays(-90) });
            list.Add(new SqmStatusDef { OrgId = org.OrgId, Key = "prog",   Label = "En cours",   Color = "#3B82F6", Category = "prog", SortOrder = 1, CreatedAt = now.AddDays(-89) });
            list.Add(new SqmStatusDef { OrgId = org.OrgId, Key = "review", Label = "En revue",   Color = "#F59E0B", Category = "prog", SortOrder = 2, CreatedAt = now.AddDays(-88) });
            list.Add(new SqmStatusDef { OrgId = org.OrgId, Key = "done",   Label = "Livré",      Color = "#10B981", Category = "done", SortOrder = 3, CreatedAt = now.AddDays(-87) });
        }
        return list;
    }

    static string StatusOf(System.Guid projectId, string phase) => projectId switch
    {
        var id when id == ProjectHeliosId => "done",
        var id when id == ProjectTourAId  => "prog",
        var id when id == ProjectSocleId  => "review",
        var id when id == ProjectTourBId  => "todo",
        var id when id == ProjectEdfAId   => "done",
        var id when id == ProjectEdfBId   => "prog",
        _ => phase == "APD" ? "todo" : phase == "EXE" ? "review" : "prog",
    };

    /// <summary>
    /// Only Docks and Hélios fall under Résidentiel, and every other Lordador project falls under
    /// Tertiaire. For projects of other organisations the CompanyId is the OrgId itself.
    /// </summary>
    static System.Guid CompanyOf(System.Guid projectId, System.Guid orgId) =>
        orgId != OrgLordadorId ? orgId :
        projectId == ProjectDocksId || projectId == ProjectHeliosId
            ? CompanyResidentielId
            : CompanyTertiaireId;

    /// <summary>
    /// The local helper P sets CompanyId via CompanyOf and StatusKey via StatusOf, and dates
    /// UpdatedAt hoursAgo before now. Progress, DueDate, Discipline and Archived are not set here.
    /// Example: 0.07 hours is about 4 minutes, so SKY TOWER and Tour A appear just updated.
    /// </summary>
    List<SqmProject> BuildProjects()
    {
        var now = Clock.Now;
        var list = new List<SqmProject>();

        SqmProject P(System.Guid id, System.Guid org, System.Guid? parent, string code, string name,
            string client, int models, string phase, double hoursAgo, System.Guid[] team) =>
            new()
            {
                Id = id, OrgId = org, CompanyId = CompanyOf(id, org), ParentId = parent,
                RefCode = code, Name = name, CompanyName = client, ModelCount = models, Phase = phase,
                UpdatedAt = now.AddHours(-hoursAgo), TeamIds = team, StatusKey = StatusOf(id, phase),
            };

        // Example for ProjectSocleId: CompanyOf returns CompanyTertiaireId, since it is an
        // OrgLordadorId project other than Docks or Hélios. StatusOf returns review from its
        // pinned case rather than from the EXE phase.
        list.Add(P(ProjectSkyTowerId, OrgLordadorId, null, "SKY", "SKY TOWER",       "Bouygues C.", 4, "PRO", 0.07,  [MemberCmId, MemberMaId, MemberCdId, MemberLfId]));
        list.Add(P(ProjectTourAId,    OrgLordadorId, ProjectSkyTowerId, "T-A", "Tour A — Bureaux",        "Bouygues C.", 2, "PRO", 0.07,  [MemberCmId, MemberCdId]));
        list.Add(P(ProjectSocleId,    OrgLordadorId, ProjectSkyTowerId, "SCL", "Socle & parkings",        "Bouygues C.", 1, "EXE", 5,     [MemberMaId, MemberLfId]));
        list.Add(P(ProjectTourBId,    OrgLordadorId, ProjectSkyTowerId, "",    "Tour B — Logements",      "Bouygues C.", 1, "APD", 72,    [MemberCdId]));
        list.Add(P(ProjectDocksId,    OrgLordadorId, null, "DCK", "Les Docks — Îlot C",    "Nexity",      6, "DCE", 1,     [MemberMaId, MemberLfId]));
        list.Add(P(ProjectEdfId,      OrgLordadorId, null, "EDF", "Campus EDF Saclay",    "EDF Immo",    9, "EXE", 3,     [MemberCmId, MemberCdId, MemberLfId]));
        list.Add(P(ProjectEdfAId,     OrgLordadorId, ProjectEdfId, "BÂT", "Bâtiment A — Tertiaire",       "EDF Immo",    5, "EXE", 3,     [MemberCmId, MemberCdId]));
        list.Add(P(ProjectEdfBId,     OrgLordadorId, ProjectEdfId, "R&D", "Bâtiment B — Labos R&D",       "EDF Immo",    4, "PRO", 48,    [MemberLfId]));
        list.Add(P(ProjectHeliosId,   OrgLordadorId, null, "HEL", "Résidence Hélios",       "Icade",       2, "APD", 48,    [MemberCdId]));
        // Projects of other organisations get their OrgId as CompanyId. This matches the company
        // that BuildCompanies creates with that same Id.
        list.Add(P(ProjectClinicId,   OrgBimFactoryId,  null, "STR", "Clinique Saint-Roch",    "Vinci Santé", 5, "PRO", 96,    [MemberCmId, MemberMaId]));
        list.Add(P(ProjectOrlyId,     OrgBimFactoryId,  null, "ORL", "Data Center Orly Sud",   "Data4",       3, "DCE", 264,   [MemberLfId, MemberMaId]));
        list.Add(P(ProjectTrinityId,  OrgBouyguesId,    null, "TRN", "Tour Trinity — Lot 02",  "Bouygues C.", 7, "EXE", 24,    [MemberCmId, MemberLfId]));
        list.Add(P(ProjectPasteurId,  OrgBouyguesId,    null, "PST", "Lycée Pasteur — Extension","Région IDF",2, "DCE", 144,   [MemberCdId, MemberMaId]));
        list.Add(P(ProjectHalleId,    OrgSquadSynthId,  null, "HAL", "Halle Fret — Réhabilitation","SNCF Immo",4,"PRO", 48,    [MemberMaId, MemberCmId]));

        return list;
    }

    /// <summary>
    /// Seeds two check-ins with fixed Ids, both by MemberMaId and dated today. They are stamped 5
    /// and 2 hours before now, and Hours and Progress are literal values.
    /// </summary>
    List<CheckIn> BuildCheckIns()
    {
        var today = Clock.Today;
        return
        [
            new()
            {
                Id = new System.Guid("E1000000-0000-0000-0000-000000000001"),
                OrgId = OrgLordadorId, ProjectId = ProjectTourAId, MemberId = MemberMaId,
                System = new CheckInSystemValues { WorkDate = today, WorkKindCode = "coordination", Hours = 2, Progress = 55 },
                CreatedAt = Clock.Now.AddHours(-5),
            },
            new()
            {
                Id = new System.Guid("E1000000-0000-0000-0000-000000000002"),
                OrgId = OrgLordadorId, ProjectId = ProjectSkyTowerId, MemberId = MemberMaId,
                System = new CheckInSystemValues { WorkDate = today, WorkKindCode = "modelling", Hours = 3.5, Progress = 55 },
                CreatedAt = Clock.Now.AddHours(-2),
            },
        ];
    }

    /// <summary>
    /// Overrides a project's progress in place. Unknown projects are ignored.
    /// </summary>
    public void SetProjectProgress(System.Guid projectId, int progress)
    {
        // FindIndex returns -1 for an unknown project, and the next line turns that into a silent
        // return.
        var index = Projects.FindIndex(p => p.Id == projectId);
        if (index < 0) return;
        var p = Projects[index];
        // Builds a new SqmProject from the listed fields, sets Progress and stamps UpdatedAt with
        // Clock.Now, then stores it in the same slot so list order is kept. A field not listed
        // here would reset to its default. The matching entry in Subprojects keeps its own
        // Progress.
        Projects[index] = new SqmProject
        {
            Id = p.Id, OrgId = p.OrgId, CompanyId = p.CompanyId, ParentId = p.ParentId,
            Name = p.Name, RefCode = p.RefCode, StatusKey = p.StatusKey, Progress = progress,
            Phase = p.Phase, Discipline = p.Discipline, DueDate = p.DueDate, Archived = p.Archived,
            UpdatedAt = Clock.Now, CompanyName = p.CompanyName, ModelCount = p.ModelCount,
            TeamIds = p.TeamIds,
        };
    }

    /// <summary>
    /// Child entries reuse the child project IDs and point ProjectId at the parent; SortOrder
    /// restarts at 1 under each parent. Their StatusKey values agree with the pinned cases in
    /// StatusOf. Progress is a literal here and is not set on the matching projects.
    /// </summary>
    static List<SqmSubproject> BuildSubprojects() =>
    [
        new() { Id = ProjectTourAId, OrgId = OrgLordadorId, ProjectId = ProjectSkyTowerId, Name = "Tour A — Bureaux",     StatusKey = "prog",   Progress = 62, SortOrder = 1 },
        new() { Id = ProjectSocleId, OrgId = OrgLordadorId, ProjectId = ProjectSkyTowerId, Name = "Socle & parkings",     StatusKey = "review", Progress = 68, SortOrder = 2 },
        new() { Id = ProjectTourBId, OrgId = OrgLordadorId, ProjectId = ProjectSkyTowerId, Name = "Tour B — Logements",   StatusKey = "todo",   Progress = 18, SortOrder = 3 },
        new() { Id = ProjectEdfAId,  OrgId = OrgLordadorId, ProjectId = ProjectEdfId,      Name = "Bâtiment A — Tertiaire",StatusKey = "done",   Progress = 74, SortOrder = 1 },
        new() { Id = ProjectEdfBId,  OrgId = OrgLordadorId, ProjectId = ProjectEdfId,      Name = "Bâtiment B — Labos R&D",StatusKey = "prog",   Progress = 41, SortOrder = 2 },
    ];

    /// <summary>
    /// Each session takes its OrgId from its project through Projects.First, which throws
    /// InvalidOperationException for a missing project, so this must run after BuildProjects.
    /// TopicsTotal and TopicsOpen are literals, not counts of Topics. Every session gets a
    /// ReviewDate eight days after today.
    /// </summary>
    List<BcfSession> BuildSessions()
    {
        var now = Clock.Now;
        BcfSession S(System.Guid id, System.Guid project, string name, BcfSessionStatus st,
            int total, int open, double hoursAgo, System.Guid[] parts) => new()
        {
            OrgId = Projects.First(p => p.Id == project).OrgId,
            Id = id, ProjectId = project, Name = name, Status = st,
            TopicsTotal = total, TopicsOpen = open,
            LastActivityAt = now.AddHours(-hoursAgo),
            ParticipantIds = parts,
            ReviewDate = Clock.Today.AddDays(8),
        };

        // Archived sessions are seeded with zero open topics. Their hoursAgo values, 744 and 1056,
        // put their last activity 31 and 44 days back.
        return
        [
            S(new System.Guid("F0000000-0000-0000-0000-000000000003"), ProjectSkyTowerId, "Synthèse STR × CVC — N1 à N4",        BcfSessionStatus.Active,   24, 8,  0.07, [MemberCmId, MemberMaId, MemberCdId]),
            S(new System.Guid("F0000000-0000-0000-0000-000000000004"), ProjectSkyTowerId, "Réservations CFA — R+2",              BcfSessionStatus.Active,   12, 3,  2,    [MemberMaId, MemberLfId]),
            S(new System.Guid("F0000000-0000-0000-0000-000000000005"), ProjectSkyTowerId, "Revue OPC — lot 02 gros-œuvre",        BcfSessionStatus.Archived, 31, 0,  744,  [MemberCmId, MemberLfId]),
            S(SessionFacadesId,                                       ProjectTourAId,     "Façades & menuiseries — Tour A",     BcfSessionStatus.Active,   16, 5,  0.07, [MemberCmId, MemberCdId]),
            S(SessionNoyauId,                                         ProjectTourAId,     "Noyau central — réservations",        BcfSessionStatus.Active,   16, 2,  24,    [MemberCdId]),
            S(new System.Guid("F0000000-0000-0000-0000-000000000006"), ProjectSocleId,     "Voiles infra & trémies parking",     BcfSessionStatus.Active,   22, 7,  5,    [MemberMaId, MemberLfId]),
            S(new System.Guid("F0000000-0000-0000-0000-000000000007"), ProjectDocksId,     "Coordination MEP — îlot C",          BcfSessionStatus.Active,   41, 3,  1,    [MemberMaId, MemberLfId]),
            S(new System.Guid("F0000000-0000-0000-0000-000000000008"), ProjectDocksId,     "Visa façades indice B",              BcfSessionStatus.Archived,  9, 0,  1056,  [MemberMaId]),
            S(new System.Guid("F0000000-0000-0000-0000-000000000009"), ProjectEdfId,      "Clash STR / CVC — bâtiment A",       BcfSessionStatus.Active,   52,17,  3,    [MemberCmId, MemberCdId, MemberLfId]),
            S(new System.Guid("F0000000-0000-0000-0000-00000000000A"), ProjectEdfId,      "Réservations plancher haut N2",      BcfSessionStatus.Active,   18, 4,  24,    [MemberCdId]),
            S(new System.Guid("F0000000-0000-0000-0000-00000000000B"), ProjectClinicId,    "Synthèse blocs opératoires",         BcfSessionStatus.Active,   19, 2,  96,    [MemberCmId, MemberMaId]),
            S(new System.Guid("F0000000-0000-0000-0000-00000000000C"), ProjectTrinityId,   "Reprises en sous-œuvre — niv. -2",    BcfSessionStatus.Active,   27, 6,  24,    [MemberCmId, MemberLfId]),
            S(new System.Guid("F0000000-0000-0000-0000-00000000000D"), ProjectPasteurId,   "Percements structure existante",     BcfSessionStatus.Active,   11, 2,  144,   [MemberCdId, MemberMaId]),
        ];
    }

    List<BcfTopic> BuildTopics()
    {
        // t0 is now minus 4 days 10 hours 42 minutes, i.e. 106 h 42 min. Offset 99 therefore gives
        // a creation 7 h 42 min before now, which keeps every façades topic in the past.
        var t0 = Clock.Now - new System.TimeSpan(4, 10, 42, 0);
        const BcfOrigin rv = BcfOrigin.Revit;

        // Each façades topic belongs to ProjectTourAId and SessionFacadesId and uses its id as
        // both Id and Guid. UpdatedAt is one hour after CreatedAt, and the token is computed from
        // that same instant. Ref is the placeholder that RenumberRefs overwrites.
        BcfTopic T(string title, string lot, BcfTopicStatus st, BcfPriority prio,
            System.Guid assignee, int unread, double hoursOffset, System.Guid id, string revitVersion) => new()
        {
            Id = id, OrgId = OrgLordadorId, ProjectId = ProjectTourAId, Guid = id,
            Title = title, TopicType = lot, LotCode = lot,
            TopicStatus = st, Priority = prio, AssignedTo = assignee, UnreadCount = unread,
            CreatedBy = MemberCmId, CreatedAt = t0.AddHours(hoursOffset),
            UpdatedAt = t0.AddHours(hoursOffset + 1), UpdatedAtToken = UpdatedAtTokenFor(t0.AddHours(hoursOffset + 1)), UpdatedBy = MemberMaId,
            Origin = rv, BcfId = SessionFacadesId,
            LevelName = "Niveau 3", ModelName = "SKY TOWER_ARC", RevitVersion = revitVersion,
            Ref = "BCF-000",
        };

        // The noyau central topics first, then the Tour A façades topics.
        var all = BuildNoyauTopics(t0);
        // List order here is not creation order. TopicBcf022Id sits sixth with offset 96, so it is
        // created 10 h 42 min before now.
        all.AddRange([
            T("Famille ELTELOR_OPN_RECT_VER à remplacer par la v2",     "CFA", BcfTopicStatus.Solved,     BcfPriority.Minor,    MemberCdId, 0, 0,    new System.Guid("D0000000-0000-0000-0000-000000000008"), "2025"),
            T("Niveau fini incohérent (+0.075) entre STR et ARC",     "STR", BcfTopicStatus.InProgress, BcfPriority.Major,    MemberMaId, 1, 48,   new System.Guid("D0000000-0000-0000-0000-000000000007"), "2024"),
            T("Collision sprinkler / chemin de câbles au R+1",       "CFO", BcfTopicStatus.Closed,     BcfPriority.Normal,   MemberLfId, 0, 51,   new System.Guid("D0000000-0000-0000-0000-000000000006"), "2023"),
            T("Hauteur sous plafond insuffisante — couloir B (2.28 m)", "PLB", BcfTopicStatus.Open,    BcfPriority.Major,    MemberLfId, 0, 72,   new System.Guid("D0000000-0000-0000-0000-000000000005"), "2026"),
            T("Doublon de réservation SYN-004 sur la file B-C",        "SYN", BcfTopicStatus.Solved,   BcfPriority.Normal,   MemberCmId, 0, 75,   new System.Guid("D0000000-0000-0000-0000-000000000004"), "2024"),
            T("Trémie d’escalier manquante dans le modèle ARC au niveau 3", "STR", BcfTopicStatus.InProgress, BcfPriority.Major, MemberCmId, 5, 96, TopicBcf022Id, "2025"),
            T("Gaine non alignée avec le percement STR côté façade est", "CFA", BcfTopicStatus.Open,  BcfPriority.Normal,   MemberMaId, 0, 98,   new System.Guid("D0000000-0000-0000-0000-000000000002"), "2022"),
            T("Réservation Ø400 en conflit avec la poutre HE-A — niveau 2","CVC", BcfTopicStatus.InProgress, BcfPriority.Critical, MemberCdId, 2, 99, new System.Guid("D0000000-0000-0000-0000-000000000001"), "2027"),
        ]);
        return all;
    }

    /// <summary>
    /// facadesStart is the t0 of BuildTopics. Noyau topics are kept earlier than it, so once
    /// RenumberRefs sorts by CreatedAt they take the lowest references.
    /// </summary>
    List<BcfTopic> BuildNoyauTopics(System.DateTimeOffset facadesStart)
    {
        var now = Clock.Now;
        var data = new (string Title, string Lot, BcfTopicStatus Status, BcfPriority Prio, System.Guid Assignee, double HoursAgo, string RevitVersion)[]
        {
            ("Percement Ø250 non coté sur le voile noyau N1",        "STR", BcfTopicStatus.Open,       BcfPriority.Normal,   MemberMaId,  1.5, "2024"),
            ("Attente de visa STR sur la trémie ascenseur",          "STR", BcfTopicStatus.InProgress, BcfPriority.Major,    MemberCmId,  2.5, "2025"),
            ("Gaine de désenfumage en conflit avec la poutre P12",   "CVC", BcfTopicStatus.Solved,     BcfPriority.Major,    MemberLfId,  3,   "2023"),
            ("Réservation CFA doublée au droit du local TGBT",       "CFA", BcfTopicStatus.Solved,     BcfPriority.Minor,    MemberCdId,  3.5, "2024"),
            ("Niveau de dalle incohérent entre ARC et STR au N2",    "STR", BcfTopicStatus.Open,       BcfPriority.Critical, MemberMaId,  4.5, "2026"),
            ("Chute EU non raccordée dans la gaine technique B",     "PLB", BcfTopicStatus.Solved,     BcfPriority.Normal,   MemberLfId,  5,   "2025"),
            ("Trémie monte-charge absente du modèle ARC",            "STR", BcfTopicStatus.Solved,     BcfPriority.Major,    MemberCmId,  6,   "2023"),
            ("Coffret électrique devant une issue de secours",       "CFO", BcfTopicStatus.Closed,     BcfPriority.Normal,   MemberLfId,  7,   "2024"),
            ("Manchon coupe-feu manquant — traversée de voile N1",   "CFO", BcfTopicStatus.Solved,     BcfPriority.Normal,   MemberCdId,  9,   "2022"),
            ("Hauteur de faux-plafond incompatible avec la CTA",     "CVC", BcfTopicStatus.Solved,     BcfPriority.Major,    MemberLfId,  11,  "2025"),
            ("Poteau non aligné entre les niveaux N1 et N2",         "STR", BcfTopicStatus.Closed,     BcfPriority.Minor,    MemberMaId,  13,  "2024"),
            ("Colonne sèche non positionnée dans l'escalier B",      "PLB", BcfTopicStatus.Solved,     BcfPriority.Normal,   MemberCmId,  18,  "2027"),
            ("Réservation VMC non reprise au plan de coffrage",      "CVC", BcfTopicStatus.Solved,     BcfPriority.Minor,    MemberCdId,  22,  "2023"),
            ("Percement fluide sous la poutre principale file C",    "PLB", BcfTopicStatus.Closed,     BcfPriority.Normal,   MemberLfId,  27,  "2025"),
            ("Incohérence d'altimétrie sur la dalle haute du noyau", "SYN", BcfTopicStatus.Solved,     BcfPriority.Major,    MemberMaId,  34,  "2024"),
            ("Doublon de réservation sur la file A — noyau central", "SYN", BcfTopicStatus.Closed,     BcfPriority.Minor,    MemberCmId,  41,  "2026"),
        };

        var list = new List<BcfTopic>();
        for (var i = 0; i < data.Length; i++)
        {
            var d = data[i];
            // HoursAgo is subtracted as a number of days. The first row, 1.5, gives now minus 1.5
            // days, which is later than facadesStart (about 4.45 days back), so the next line
            // clamps it to 16 hours before facadesStart. Rows 0 to 3 clamp to 16, 15, 14 and 13
            // hours before it and keep their relative order. The 4.5 row lands just before
            // facadesStart and is not clamped.
            var t0 = now.AddDays(-d.HoursAgo);
            // Keep them older than the Tour A façades seed window, which uses +hoursOffset.
            if (t0 >= facadesStart) t0 = facadesStart.AddHours(-(data.Length - i));
            // The :00 format fills the last two characters of the final twelve-digit group, giving
            // IDs ending 01 to 16. A 100th row would make that group 13 characters, and the Guid
            // constructor would throw FormatException.
            var id = new System.Guid($"D1000000-0000-0000-0000-0000000000{i + 1:00}");
            // UpdatedAt is two hours after CreatedAt, and UpdatedAtToken is computed from that
            // same instant so the two stay consistent.
            list.Add(new BcfTopic
            {
                Id = id, OrgId = OrgLordadorId, ProjectId = ProjectTourAId, Guid = id,
                Title = d.Title, TopicType = d.Lot, LotCode = d.Lot,
                TopicStatus = d.Status, Priority = d.Prio, AssignedTo = d.Assignee,
                CreatedBy = MemberCmId, CreatedAt = t0, UpdatedAt = t0.AddHours(2), UpdatedAtToken = UpdatedAtTokenFor(t0.AddHours(2)), UpdatedBy = MemberMaId,
                Origin = BcfOrigin.Revit, BcfId = SessionNoyauId,
                LevelName = "Niveau 1", ModelName = "SKY TOWER_STR",
                RevitVersion = d.RevitVersion,
                Ref = "BCF-000",
            });
        }
        return list;
    }

    List<BcfComment> BuildComments()
    {
        // t0 is now minus 1 day 5 h 18 min, the same instant as the cage viewpoint's CreatedAt and
        // the ViewpointAdded history entry. Offsets are in minutes: 1168 minutes after t0 is 9 h
        // 50 min before now, which matches the coupe viewpoint that the last comment links to.
        var t0 = Clock.Now - new System.TimeSpan(1, 5, 18, 0);

        // Id and Guid come from Guid.NewGuid, so comment IDs change every time MockData is
        // constructed, unlike the fixed IDs elsewhere. Every comment belongs to TopicBcf022Id, and
        // only the fourth one links a viewpoint.
        BcfComment C(System.Guid author, string body, double minutes, System.Guid? viewpoint = null) => new()
        {
            Id = System.Guid.NewGuid(), TopicId = TopicBcf022Id, Guid = System.Guid.NewGuid(),
            AuthorId = author, Body = body,
            ViewpointId = viewpoint, CreatedAt = t0.AddMinutes(minutes), Origin = BcfOrigin.Revit,
        };

        return
        [
            C(MemberCmId, "Au niveau 3, la trémie de l’escalier n’existe pas dans le modèle ARC. Impossible de caler les réservations CFA autour de la cage.", 0),
            C(MemberMaId, "Confirmé de mon côté : la trémie est bien dessinée sur le DWG indice C mais pas modélisée.", 37),
            C(MemberCdId, "Je modélise ça aujourd’hui. On retient quelle dimension finale, 2.40 × 4.10 ?", 1164),
            C(MemberCmId, "2.40 × 4.15 selon le plan indice C. Je te mets la vue avec la cote.", 1168, ViewpointCoupeId),
        ];
    }

    List<BcfViewpoint> BuildViewpoints()
    {
        // SnapshotKey nests the organisation, topic and viewpoint GUIDs in D format (hyphenated)
        // under bcf/, ending in snapshot.png. This perspective camera is set by FieldOfView, while
        // the orthogonal camera below uses ViewToWorldScale instead, matching BCF's two camera
        // kinds.
        var cage = new BcfViewpoint
        {
            Id = ViewpointCageId, TopicId = TopicBcf022Id, Guid = ViewpointCageId,
            Label = "Vue 3D — cage escalier N3", CreatedBy = MemberCmId, SortOrder = 0,
            SnapshotKey = $"bcf/{OrgLordadorId:D}/{TopicBcf022Id:D}/{ViewpointCageId:D}/snapshot.png",
            CreatedAt = Clock.Now - new System.TimeSpan(1, 5, 18, 0),
            Camera = new BcfCamera
            {
                Type = "perspective",
                Position = [3.78, -2.50, 1.86],
                Direction = [-0.52, 0.78, -0.34],
                Up = [0, 0, 1],
                FieldOfView = 60,
            },
            Components = new BcfComponents
            {
                Selected =
                [
                    new BcfComponent { IfcGuid = "2O2Fr$t4X7Zf8NOew3FL9r", RevitUniqueId = "b1a4c2d0-1111-4a55-9c31-0000000000aa-000a1b2c", Name = "Voile béton 200 — N3" },
                    new BcfComponent { IfcGuid = "1Ab3Cd5Ef7Gh9Ij1Kl3Mn5",  RevitUniqueId = "b1a4c2d0-1111-4a55-9c31-0000000000bb-000a1b2d", Name = "Dalle BA 220 — N3" },
                ],
            },
        };

        // Created 9 h 50 min before now, the same instant as the comment that links to it.
        // SortOrder 1 places it after the cage view.
        var coupe = new BcfViewpoint
        {
            Id = ViewpointCoupeId, TopicId = TopicBcf022Id, Guid = ViewpointCoupeId,
            Label = "Coupe A-A — cote trémie", CreatedBy = MemberCmId, SortOrder = 1,
            SnapshotKey = $"bcf/{OrgLordadorId:D}/{TopicBcf022Id:D}/{ViewpointCoupeId:D}/snapshot.png",
            CreatedAt = Clock.Now - new System.TimeSpan(0, 9, 50, 0),
            Camera = new BcfCamera
            {
                Type = "orthogonal",
                Position = [0, -4.27, 0.91],
                Direction = [0, 1, 0],
                Up = [0, 0, 1],
                ViewToWorldScale = 18.5,
            },
            Components = new BcfComponents
            {
                Selected =
                [
                    new BcfComponent { IfcGuid = "3Op5Qr7St9Uv1Wx3Yz5Ab7", RevitUniqueId = "b1a4c2d0-1111-4a55-9c31-0000000000cc-000a1b2e", Name = "Trémie escalier — N3" },
                ],
            },
        };

        return [cage, coupe];
    }

    /// <summary>
    /// Entries are listed newest first: the assignee change 9 h 49 min ago, then the status change,
    /// the viewpoint addition and the creation about 29 hours ago. The assignee payload is the new
    /// assignee's GUID as a string. The status payload is the stored form from BcfEnums.ToStored.
    /// </summary>
    List<BcfHistoryEntry> BuildHistory()
    {
        var now = Clock.Now;
        return
        [
            new() { TopicId = TopicBcf022Id, Kind = BcfHistoryKind.AssigneeChanged, Payload = MemberCdId.ToString(), ActorId = MemberMaId, At = now - new System.TimeSpan(0, 9, 49, 0) },
            new() { TopicId = TopicBcf022Id, Kind = BcfHistoryKind.StatusChanged,  Payload = Models.BcfEnums.ToStored(BcfTopicStatus.InProgress), ActorId = MemberMaId, At = now - new System.TimeSpan(1, 4, 40, 0) },
            new() { TopicId = TopicBcf022Id, Kind = BcfHistoryKind.ViewpointAdded, ActorId = MemberCmId, At = now - new System.TimeSpan(1, 5, 18, 0) },
            new() { TopicId = TopicBcf022Id, Kind = BcfHistoryKind.Created,       ActorId = MemberCmId, At = now - new System.TimeSpan(1, 5, 20, 0) },
        ];
    }

    List<ProductionNotification> BuildNotifications()
    {
        ProductionNotification N(System.Guid actor, System.Guid topicId,
            ProductionNotificationKind kind, string payload, System.TimeSpan ago)
        {
            // FirstOrDefault keeps an unknown topic from throwing: TopicRef falls back to an em
            // dash, and ProjectId and SessionId fall back to Guid.Empty. Every topic ID used below
            // exists in Topics, and their Ref values are final because RenumberRefs has already
            // run.
            var topic = Topics.FirstOrDefault(t => t.Id == topicId);
            // The actor fields come from three separate member lookups and are null for an actor
            // not in Members. Every notification starts unread, and OccurredAt is ago before
            // Clock.Now.
            return new ProductionNotification
            {
                Id              = System.Guid.NewGuid(),
                ActorId         = actor,
                ActorInitials   = Members.FirstOrDefault(m => m.UserId == actor)?.Initials,
                ActorAvatarUrl  = Members.FirstOrDefault(m => m.UserId == actor)?.AvatarUrl,
                TopicId         = topicId,
                TopicRef        = topic?.Ref ?? "—",
                ProjectId       = topic?.ProjectId ?? System.Guid.Empty,
                SessionId       = topic?.BcfId ?? System.Guid.Empty,
                Kind            = kind,
                Payload         = payload,
                ActorName       = Members.FirstOrDefault(m => m.UserId == actor)?.DisplayName,
                OccurredAt      = Clock.Now - ago,
                IsUnread        = true,
            };
        }

        // These locals hold topic IDs seeded by BuildTopics and BuildNoyauTopics. After
        // renumbering, TopicBcf022Id shows as BCF-022 and the topic ending 01 in the D0 series
        // (offset 99) as BCF-024. The D1 topic ending 02 shows as BCF-012, because ten older noyau
        // topics and the clamped first row come before it.
        var topicBcf022 = TopicBcf022Id;
        var noyau1      = new System.Guid("D0000000-0000-0000-0000-000000000001");
        var edf1        = new System.Guid("D0000000-0000-0000-0000-000000000004");
        var facade1     = new System.Guid("D0000000-0000-0000-0000-000000000005");
        var docks1      = new System.Guid("D0000000-0000-0000-0000-000000000008");

        // Listed newest first, from 4 minutes to 40 hours ago. Payload is null for the assignment,
        // mention and resolution notifications.
        return
        [
            N(MemberCdId, topicBcf022, ProductionNotificationKind.CommentReplied,
              "Je modélise ça aujourd’hui. On retient quelle dimension finale ?", System.TimeSpan.FromMinutes(4L)),
            N(MemberMaId, topicBcf022, ProductionNotificationKind.AssignedToYou, null, System.TimeSpan.FromMinutes(12L)),
            N(MemberLfId, noyau1,      ProductionNotificationKind.Mentioned,    null, System.TimeSpan.FromMinutes(38L)),
            N(MemberCmId, noyau1,      ProductionNotificationKind.TopicCreated, "Réservation Ø400 en conflit", System.TimeSpan.FromHours(1)),
            N(MemberMaId, facade1,     ProductionNotificationKind.StatusChanged, Models.BcfEnums.ToStored(Models.BcfTopicStatus.InProgress), System.TimeSpan.FromHours(2)),
            N(MemberCdId, docks1,      ProductionNotificationKind.ViewpointAdded, "ELTELOR_OPN_RECT_VER", System.TimeSpan.FromHours(30)),
            N(MemberLfId, new System.Guid("D1000000-0000-0000-0000-000000000002"), ProductionNotificationKind.Reminder, "Attente de visa STR sur la trémie ascenseur", System.TimeSpan.FromHours(33)),
            N(MemberLfId, edf1,        ProductionNotificationKind.TopicResolved, null, System.TimeSpan.FromHours(40)),
        ];
    }
}
