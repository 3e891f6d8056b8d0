/*
 * Builds a complete in-memory OpeningModel from fixed sample data: project header, user profiles,
 * lots, reservations, journal and notification log. Create is the entry point. It builds the users
 * first and passes the first one to PermissionService.SetUser, so every call has that side effect.
 * It then builds the reservations once and hands that same list to BuildNotifications, which links
 * notifications to reservations by list position. All dates are day offsets from fixed reference
 * days, so only the Guid-based Uid values differ between runs.
 */
using SynthesisCockpit.Models;

namespace SynthesisCockpit.Services;

/// <summary>
/// The class keeps no state between calls; every builder returns new lists, so two models from
/// Create share no objects.
/// </summary>
public static class MockDataFactory
{
    /// <summary>
    /// Returns a new model on each call. The reservation list goes into Reservations and into
    /// BuildNotifications as the same instance, so each notification's RsvUid matches a reservation
    /// of the same model.
    /// </summary>
    public static OpeningModel Create()
    {
        var users = BuildUsers();
        // users[0] is the first profile in BuildUsers, the only one with Role "SYN"; reordering
        // that list changes which profile is passed here.
        PermissionService.SetUser(users[0]);

        // Kept in a variable because the notifications copy Uids from these exact instances. A
        // second BuildReservations call would draw new Guids that match nothing.
        var rsvs = BuildReservations();

        return new OpeningModel
        {
            OpnVersion = "1.1.0",
            Signature = "SHA256:a4f2b3c9d1e7f0a2b3c4d5e6f7a8b9c0d1e2f3a4",
            LicenseKey = "JALTELIX-2025-TH-0042",
            Project = BuildProject(),
            Users = users,
            Lots = BuildLots(),
            Indices = ["A", "B", "C"],
            Reservations = rsvs,
            Journal = BuildJournal(),
            NotificationsLog = BuildNotifications(rsvs)
        };
    }

    /// <summary>
    /// CurrentIndice "C" is the last entry of Indices in Create and the default indiceLast of every
    /// reservation; these values are set independently and must be kept in step by hand.
    /// </summary>
    private static ProjectBlock BuildProject() => new()
    {
        Name = "Tour Meridia — Lot Technique GO",
        Code = "TH-2025-GC",
        Address = "8 Rue des Ateliers, 99000 Ville-Exemple",
        Zone = "Niveaux SS2 → R+4 · Bâtiment A",
        RevitGuid = "3f2a-bc91-d447-e58a-2b19",
        RevitFilename = "TH-GO-CVC-MEP.rvt",
        ExportedAt = new DateTime(2026, 5, 13, 14, 22, 0),
        ExportedBy = "JJC",
        CurrentIndice = "C",
        PouringDate = new DateTime(2026, 6, 20)
    };

    /// <summary>
    /// Six profiles, each with Id equal to Initials. Only the three "CET" rows carry a Lot. The Id
    /// strings are what the journal and notifications use as senders and recipients.
    /// </summary>
    private static List<UserProfile> BuildUsers() => new()
    {
        new UserProfile { Id="JJC", Name="Julien Ferrand",         Initials="JJC", Email="j.ferrand@nordis.example",     Role="SYN",  Company="Nordis Ingénierie", AvatarColor="#A855F7" },
        new UserProfile { Id="SM",  Name="Claire Dumont",          Initials="SM",  Email="c.dumont@thermia.example",     Role="CET",  Lot="CVC", Company="Thermia Conseil", AvatarColor="#00C9A7" },
        new UserProfile { Id="PD",  Name="Luc Moreau",             Initials="PD",  Email="l.moreau@aquaflux.example",    Role="CET",  Lot="PLB", Company="Aquaflux",        AvatarColor="#4A9EFF" },
        new UserProfile { Id="AK",  Name="Nadir Samet",            Initials="AK",  Email="n.samet@structa.example",      Role="STR",  Company="Structa Calcul",       AvatarColor="#EF9F27" },
        new UserProfile { Id="ML",  Name="Anne Roussel",           Initials="ML",  Email="a.roussel@amperix.example",    Role="CET",  Lot="CFO", Company="Ampérix",         AvatarColor="#E85A8B" },
        new UserProfile { Id="TB",  Name="Hugo Lambert",           Initials="TB",  Email="h.lambert@batirouest.example", Role="SITE", Company="Batir Ouest",          AvatarColor="#8DC44E" },
    };

    /// <summary>
    /// Five lots whose Code values are exactly the Lot strings passed to R in BuildReservations.
    /// MajorationPct is 15 for CVC, 0 for SYN and 10 for the rest.
    /// </summary>
    private static List<LotEntry> BuildLots() => new()
    {
        new LotEntry { Code="CVC", Label="Génie Climatique",    Company="Thermia Conseil",   ContactEmail="c.dumont@thermia.example",     ColorHex="#4A9EFF", MajorationPct=15 },
        new LotEntry { Code="PLB", Label="Plomberie / SSI",     Company="Aquaflux",          ContactEmail="l.moreau@aquaflux.example",    ColorHex="#E85A8B", MajorationPct=10 },
        new LotEntry { Code="CFO", Label="Courants Forts",      Company="Ampérix",           ContactEmail="a.roussel@amperix.example",    ColorHex="#8DC44E", MajorationPct=10 },
        new LotEntry { Code="CUI", Label="Courants Faibles / IT", Company="Réseaunet",       ContactEmail="contact@reseaunet.example",    ColorHex="#F59E0B", MajorationPct=10 },
        new LotEntry { Code="SYN", Label="Synthèse BIM",        Company="Nordis Ingénierie", ContactEmail="j.ferrand@nordis.example",     ColorHex="#A855F7", MajorationPct=0  },
    };

    /// <summary>
    /// Produces 45 reservations through the local function R: 16 CVC, 10 PLB, 9 CFO, 6 CUI and 4
    /// SYN. Much of each row is derived from its position in the list rather than from its
    /// arguments.
    /// </summary>
    private static List<ReservationEntry> BuildReservations()
    {
        // Every CreatedAt, ModifiedAt, ValidatedAt, change date and field-check date below is this
        // day minus a number of days.
        var today = new DateTime(2026, 5, 15);
        // The counter is captured by R and advances once per call. List initializer elements are
        // evaluated in order, so the k-th row gets n = k. That n then drives Number, elevation,
        // validation status, element ids and field-check offsets.
        int n = 0;

        // Widths and heights are in centimetres and diameters in millimetres. Calls mix positional
        // and named arguments, so a positional value lands on the parameter at the same position,
        // e.g. the fifteenth argument is commentStr.
        ReservationEntry R(string lot, string level, string host, string shape,
            double? w, double? h, double? diam,
            bool mod = false, bool del = false, bool add = false,
            string appStr = "pending", string appCet = "pending",
            bool fop = false, string? commentStr = null, string? commentSyn = null,
            string createdBy = "JJC", int daysAgo = 30,
            string? modBy = null, int modDaysAgo = 3,
            string indiceFirst = "A", string indiceLast = "C",
            string fieldStatus = "none", string? checkedBy = null, int fieldDaysAgo = 0)
        {
            // Incremented before use, so the first row is n = 1 and Number "001".
            n++;
            // Cycles through 1.2, 1.5, 1.8, 2.1 and 2.4 m with period five: n = 1 gives 1.5 and n
            // = 5 gives 1.2.
            double elev = 1.2 + (n % 5) * 0.3;
            // A cylinder takes half its diameter from millimetres, so 200 mm gives 0.1 m. Any
            // other shape takes half its height from centimetres, so 60 cm gives 0.3 m. The
            // result is in metres. It is null when the needed dimension is missing.
            double? halfSizeM = shape == "cylinder" && diam.HasValue ? diam.Value / 1000.0 / 2 :
                          h.HasValue ? h.Value / 100.0 / 2 : null;
            // Elevation minus half the opening size, rounded to 4 decimals to absorb
            // floating-point noise. Row 1 (h 60): 1.5 − 0.3 = 1.2. Row 4 (cylinder, Ø200, n % 5 =
            // 4): 2.4 − 0.1 = 2.3. A cylinder without a diameter falls through to the height
            // branch and gets null when that is missing too.
            double? aiSol = halfSizeM.HasValue ? Math.Round(elev - halfSizeM.Value, 4) : null;

            // A structural rejection wins, then added rows stay "pending", then every third row is
            // "validated" and the rest "to_review". Row 10 is "rejected" from its appStr. Row 15
            // is added, so it is "pending" although 15 % 3 == 0. Row 3 is "validated".
            string validStatus = appStr == "rejected" ? "rejected"
                               : add ? "pending"
                               : n % 3 == 0 ? "validated" : "to_review";

            // A validator is recorded only for a final decision; "pending" and "to_review" rows
            // get null, which also leaves ValidatedAt null below.
            string? validBy = validStatus is "validated" or "rejected" ? "JJC" : null;

            // Empty unless the row is modified. Every reservation gets its own collection
            // instance.
            var changeLog = new System.Collections.ObjectModel.ObservableCollection<ChangeLogEntry>();
            // The old width is rebuilt as the current width plus 20 and both are printed with no
            // decimals, so w = 100 logs "120" → "100". Cylinders have no width, so a modified
            // cylinder would get no entry.
            if (mod && w.HasValue)
                changeLog.Add(new ChangeLogEntry
                {
                    Parameter = "ELTELOR_OPENING_WIDTH",
                    OldValue = $"{w.Value + 20:F0}",
                    NewValue = $"{w.Value:F0}",
                    ChangedAt = today.AddDays(-modDaysAgo),
                    ChangedBy = modBy ?? "JJC",
                    Source = "plugin"
                });

            // Maps the level code to a level elevation in metres. Every level used here has an
            // arm; any other code would quietly get 0.0, the same value as "RDC".
            double? niveauElev = level switch
            {
                "SS2" => -7.7, "SS1" => -3.85, "RDC" => 0.0, "R+1" => 4.2, "R+2" => 7.8, _ => 0.0
            };

            // Every reservation gets a FieldCheck. Without a checker only Status is set, so a row
            // can carry a status such as "none" with no date or measures.
            var fc = new FieldCheck { Status = fieldStatus };
            if (checkedBy != null)
            {
                fc.CheckedBy = checkedBy;
                // Only "TB" is treated as the site role; any other checker id is recorded as
                // "SYN".
                fc.CheckedRole = checkedBy == "TB" ? "SITE" : "SYN";
                fc.CheckedAt = today.AddDays(-fieldDaysAgo);
                // Measured sizes are the planned ones, plus 1.5 cm in width when n is a multiple
                // of 3 and minus 1 cm in height when n is a multiple of 5. The rows checked here
                // are n = 1, 2, 4, 17, 19 and 26, so neither offset applies and measured equals
                // planned. A cylinder, lacking w and h, gets null for both.
                fc.WidthRealCm  = w.HasValue ? Math.Round(w.Value + (n % 3 == 0 ? 1.5 : 0), 1) : null;
                fc.HeightRealCm = h.HasValue ? Math.Round(h.Value + (n % 5 == 0 ? -1.0 : 0), 1) : null;
            }

            // CoordStatus gives deletion precedence over addition, and addition over modification;
            // untouched rows read "reviewed". AiNgf and LevelElevation both take the level
            // elevation. Element ids step by 17 and 13 from fixed bases, so row 1 gets 3000017 and
            // 2000013. ValidatedAt falls one day before the modification offset, which defaults to
            // 3 days.
            return new ReservationEntry
            {
                Uid = Guid.NewGuid().ToString(),
                Number = n.ToString("000"),
                Lot = lot,
                Level = level,
                HostType = host,
                Shape = shape,
                WidthCm = w,
                HeightCm = h,
                DiameterMm = diam,
                AiSolM = aiSol,
                ElevationFromLevel = elev,
                AiNgf = niveauElev,
                LevelElevation = niveauElev,
                CoordStatus = del ? "deleted" : add ? "new" : mod ? "active" : "reviewed",
                ApprovalStr = appStr,
                ApprovalCet = appCet,
                FopRequired = fop,
                CommentStr = commentStr,
                CommentSyn = commentSyn,
                CreatedAt = today.AddDays(-daysAgo),
                CreatedBy = createdBy,
                ModifiedAt = mod ? today.AddDays(-modDaysAgo) : null,
                ModifiedBy = mod ? (modBy ?? "JJC") : null,
                IndiceFirst = indiceFirst,
                IndiceLast = indiceLast,
                RevitElementId = 3000000L + (long)n * 17,
                HostElementId = 2000000L + (long)n * 13,
                ValidationStatus = validStatus,
                ValidatedBy = validBy,
                ValidatedAt = validBy != null ? today.AddDays(-modDaysAgo - 1) : null,
                ChangeLog = changeLog,
                FieldCheck = fc
            };
        }

        // Row order is significant: it fixes each Number and the zero-based indexes
        // BuildNotifications reads, e.g. rsvs[9] is the tenth row with Number "010". Inserting a
        // row shifts every later number and link.
        return new List<ReservationEntry>
        {
            // ── CVC — Génie Climatique (16 rsv) ─────────────────────────────
            //             lot   level  host            shape         w    h    diam   mod   del   add   appS        appC        fop    commS       commSyn    by    ago  modBy  modD  iFirst iLast fieldS  fieldBy  fieldDays
            R("CVC","SS2","Voile BA","rectangle",100,  60, null,false,false,false,"approved","approved",false,null,null,"SM",78,null,3,"A","C","exec","TB",12),
            R("CVC","SS2","Voile BA","rectangle",120,  80, null,false,false,false,"approved","approved",false,null,null,"SM",75,null,3,"A","C","exec","TB",10),
            R("CVC","SS2","Dalle BA","rectangle",150,  50, null,false,false,false,"approved","approved",true,"Acrotère >3 m — FOP requise avant coulage",null,"SM",72,null,3),
            R("CVC","SS2","Voile BA","cylinder", null, null, 200,false,false,false,"approved","approved",false,null,null,"SM",70,null,3,"A","C","exec","TB",8),
            R("CVC","SS1","Voile BA","rectangle", 80,  50, null,false,false,false,"approved","approved",false,null,null,"SM",65,null,3),
            R("CVC","SS1","Dalle BA","rectangle",200,  60, null,false,false,false,"pending", "approved",false,null,"Vérifier distance bord ≥ 10d — voile EP 30 cm","SM",40,null,3),
            R("CVC","SS1","Voile BA","rectangle",100,  60, null,false,false,false,"pending", "approved",false,null,null,"SM",38,null,3),
            R("CVC","SS1","Voile BA","cylinder", null, null, 160,false,false,false,"pending", "approved",false,null,null,"SM",35,null,3),
            R("CVC","RDC","Voile BA","rectangle",120,  70, null,false,false,false,"approved","approved",false,null,null,"SM",30,null,3),
            R("CVC","RDC","Dalle BA","rectangle",250,  80, null,false,false,false,"rejected","approved",false,"Traversée non autorisée — zone ferraillage dense. Proposer déviation ≥ 80 cm",null,"SM",28,null,3),
            R("CVC","RDC","Voile BA","rectangle",100,  60, null,mod:true,appStr:"approved",appCet:"approved",commentSyn:"Dimensions corrigées suite coordination Ind.C — largeur 120→100",createdBy:"SM",daysAgo:25,modBy:"JJC",modDaysAgo:7),
            R("CVC","R+1","Voile BA","rectangle", 80,  50, null,false,false,false,"approved","approved",false,null,null,"SM",22,null,3),
            R("CVC","R+1","Dalle BA","rectangle",180,  60, null,false,false,false,"pending", "approved",true,"FOP nécessaire — traversée neutre proche appui rive",null,"SM",18,null,3),
            R("CVC","R+2","Voile BA","rectangle",100,  60, null,false,false,add:true,appStr:"pending",appCet:"pending",createdBy:"SM",daysAgo:5),
            R("CVC","R+2","Voile BA","cylinder", null, null, 200,false,false,add:true,appStr:"pending",appCet:"pending",createdBy:"SM",daysAgo:4),
            R("CVC","SS2","Poutre BA","rectangle",60,  40, null,false,false,false,"rejected","approved",false,"Trop près appui — refus ferme. Revoir position +50 cm vers travée",null,"SM",60,null,3),

            // ── PLB — Plomberie / SSI (10 rsv) ──────────────────────────────
            R("PLB","SS2","Voile BA","cylinder",null,null,160,false,false,false,"approved","approved",false,null,null,"PD",80,null,3,"A","C","exec","TB",14),
            R("PLB","SS2","Dalle BA","cylinder",null,null,200,false,false,false,"approved","approved",false,null,null,"PD",75,null,3),
            R("PLB","SS2","Voile BA","rectangle",80,  50, null,false,false,false,"approved","approved",false,null,null,"PD",70,null,3,"A","C","ecart","TB",6),
            R("PLB","SS1","Voile BA","cylinder",null,null,160,false,false,false,"approved","approved",false,null,null,"PD",55,null,3),
            R("PLB","SS1","Dalle BA","rectangle",100,  60, null,false,false,false,"pending", "approved",false,null,null,"PD",30,null,3),
            R("PLB","RDC","Voile BA","cylinder",null,null,200,false,false,false,"pending", "approved",false,null,null,"PD",22,null,3),
            R("PLB","RDC","Voile BA","rectangle", 80,  50, null,mod:true,appStr:"approved",appCet:"approved",commentSyn:"Dim. réduites suite remarque STR Ind.B — largeur 100→80 cm",createdBy:"PD",daysAgo:20,modBy:"JJC",modDaysAgo:5,fieldStatus:"none"),
            R("PLB","R+1","Dalle BA","rectangle",100,  60, null,false,false,appStr:"pending",appCet:"pending",createdBy:"PD",daysAgo:12),
            R("PLB","R+2","Voile BA","cylinder",null,null,160,false,false,add:true,appStr:"pending",appCet:"pending",createdBy:"PD",daysAgo:3),
            R("PLB","SS2","Radier",  "rectangle", 80,  30, null,false,false,false,"approved","approved",false,"OK — sous radier, ferraillage non impacté",null,"JJC",85,null,3),

            // ── CFO — Courants Forts (9 rsv) ─────────────────────────────────
            R("CFO","SS2","Voile BA","rectangle",60,  40, null,false,false,false,"approved","approved",false,null,null,"ML",78,null,3,"A","C","exec","TB",11),
            R("CFO","SS2","Dalle BA","rectangle",120,  40, null,false,false,false,"approved","approved",false,null,null,"ML",72,null,3),
            R("CFO","SS1","Voile BA","rectangle", 80,  40, null,false,false,false,"approved","approved",false,null,null,"ML",60,null,3),
            R("CFO","SS1","Voile BA","rectangle", 60,  40, null,mod:true,appStr:"approved",appCet:"approved",commentSyn:"Largeur réduite 80→60 cm après coordination MEP — clash CVC évité",createdBy:"ML",daysAgo:55,modBy:"ML",modDaysAgo:9),
            R("CFO","RDC","Dalle BA","rectangle",150,  50, null,false,false,false,"pending", "approved",false,null,null,"ML",25,null,3),
            R("CFO","RDC","Voile BA","rectangle", 80,  40, null,false,false,false,"pending", "approved",false,null,null,"ML",20,null,3),
            R("CFO","R+1","Voile BA","rectangle", 60,  40, null,false,false,false,"approved","approved",false,null,null,"ML",15,null,3),
            R("CFO","R+2","Voile BA","rectangle", 80,  40, null,false,del:true,appStr:"approved",appCet:"approved",commentSyn:"RSV doublonnée avec CFO-034 — supprimée Ind.C",createdBy:"ML",daysAgo:50),
            R("CFO","SS2","Poutre BA","rectangle", 50,  30, null,false,false,false,"rejected","approved",false,"Poutre non traversable — voir plan STR rev.3 page 14",null,"ML",45,null,3),

            // ── CUI — Courants Faibles / IT (6 rsv) ─────────────────────────
            R("CUI","SS2","Voile BA","rectangle",50,  30, null,false,false,false,"approved","approved",false,null,null,"JJC",70,null,3),
            R("CUI","SS1","Dalle BA","rectangle",80,  30, null,false,false,false,"approved","approved",false,null,null,"JJC",65,null,3),
            R("CUI","RDC","Voile BA","rectangle",50,  30, null,false,false,false,"approved","approved",false,null,null,"JJC",40,null,3),
            R("CUI","R+1","Voile BA","rectangle",60,  30, null,false,false,false,"pending", "approved",false,null,null,"JJC",18,null,3),
            R("CUI","R+2","Voile BA","rectangle",50,  30, null,false,false,add:true,appStr:"pending",appCet:"pending",createdBy:"JJC",daysAgo:6),
            R("CUI","SS1","Dalle BA","rectangle",80,  30, null,false,del:true,appStr:"approved",appCet:"approved",commentSyn:"Supprimée — câblage rerouté en goulottes plafond",createdBy:"JJC",daysAgo:50),

            // ── SYN — Synthèse BIM (4 rsv) ──────────────────────────────────
            R("SYN","SS2","Voile BA","rectangle",150,  60, null,false,false,false,"approved","approved",false,null,"Réservation coordination multi-lots — CVC+PLB groupée sur voile R2-V14","JJC",80,null,3),
            R("SYN","SS1","Dalle BA","rectangle",200,  60, null,mod:true,appStr:"approved",appCet:"approved",commentSyn:null,createdBy:"JJC",daysAgo:60,modBy:"JJC",modDaysAgo:12),
            R("SYN","RDC","Voile BA","rectangle",120,  50, null,false,del:true,appStr:"approved",appCet:"approved",commentSyn:"Coordination réorganisée — RSV individuelle remplacée Ind.C",createdBy:"JJC",daysAgo:55),
            R("SYN","R+1","Voile BA","rectangle",100,  60, null,false,false,false,"pending", "approved",false,null,null,"JJC",10,null,3),
        };
    }

    /// <summary>
    /// Seven journal entries, listed newest first, each built by J from a day offset relative to
    /// the reference day.
    /// </summary>
    private static List<JournalEntry> BuildJournal()
    {
        // Same reference day as the other builders. Each builder holds its own copy, so changing
        // one without the others moves the journal relative to the reservations.
        var today = new DateTime(2026, 5, 15);
        return new List<JournalEntry>
        {
            J(today,  0, "JJC","Joël Carrel","JC","project","OPN_OPENED",  null,"Projet ouvert par Joël Carrel"),
            J(today, -1, "JJC","Joël Carrel","JC","lot","LOT_MODIFIED","CVC","Lot « CVC » modifié par Joël Carrel"),
            J(today,-13, "JJC","Joël Carrel","JC","project","OPN_SAVED", null,"Projet sauvegardé par Joël Carrel"),
            J(today,-25, "SM", "Sarah Mercier",          "SM","user","USER_ADDED", "Nadir Samet","Utilisateur Nadir Samet ajouté par Sarah Mercier"),
            J(today,-30, "JJC","Joël Carrel","JC","project","OPN_SAVED", null,"Projet sauvegardé par Joël Carrel"),
            J(today,-40, "JJC","Joël Carrel","JC","lot","LOT_ADDED", "MEP","Lot « MEP » ajouté par Joël Carrel"),
            J(today,-78, "JJC","Joël Carrel","JC","project","OPN_CREATED",null,"Projet créé par Joël Carrel"),
        };
    }

    /// <summary>
    /// The timestamp is the reference day plus the offset, then shifted by −8 + |offset| % 10
    /// hours. This often lands on the previous calendar day: offset 0 gives 16:00 the day before,
    /// and offset −13 gives −5 hours, i.e. 19:00 on day −14.
    /// </summary>
    private static JournalEntry J(DateTime today, int daysOffset, string userId, string userName, string initials,
        string category, string action, string? target, string message) => new()
    {
        Timestamp = today.AddDays(daysOffset).AddHours(-8 + Math.Abs(daysOffset) % 10),
        UserId = userId, UserDisplayName = userName, UserInitials = initials,
        Category = category, Action = action, Target = target, Message = message
    };

    /// <summary>
    /// Seventeen notifications, newest first. Those tied to a reservation copy its Uid from rsvs by
    /// zero-based index, so the list must be the one stored in the model and must hold at least 35
    /// rows.
    /// </summary>
    private static List<NotificationRecord> BuildNotifications(List<ReservationEntry> rsvs)
    {
        // Independent copy of the reference day used by BuildReservations and BuildJournal.
        var today = new DateTime(2026, 5, 15);

        var notifs = new List<NotificationRecord>();

        // SentAt is the reference day plus the offset plus 9 + |offset| % 8 hours, so offset −10
        // gives 11:00 and offset −12 gives 13:00 on that day. Recipient and channel arrays are
        // copied into new lists, so the record owns its collections.
        NotificationRecord N(int daysOffset, string sentBy, string eventType, string title,
            string body, string[] recipients, string[] channels, string? rsvUid, bool urgent, bool read)
            => new()
            {
                Uid = Guid.NewGuid().ToString(),
                EventType = eventType,
                Title = title,
                Body = body,
                SentAt = today.AddDays(daysOffset).AddHours(9 + Math.Abs(daysOffset) % 8),
                SentBy = sentBy,
                Recipients = new List<string>(recipients),
                Channels = new List<string>(channels),
                RsvUid = rsvUid,
                IsUrgent = urgent,
                IsRead = read
            };

        // rsvs[k] is the reservation numbered k + 1, so rsvs[0] is row "001".
        notifs.Add(N(0,  "JJC","INDICE_PUBLISHED",     "Indice C publié — 45 RSV",
            "L'indice C a été publié sur le projet Tour Meridia GO. 45 réservations actives dont 17 en attente de validation STR.",
            new[]{"SM","PD","ML","AK"}, new[]{"email","in-app"}, rsvs[0].Uid, false, false));
        notifs.Add(N(0,  "AK", "APPROVAL_STR_REJECTED","RSV rejetée par STR — CVC-010",
            "La réservation CVC-010 (Dalle BA, RDC, 250×80 cm) a été rejetée par Nadir Samet (Structa). Commentaire : Traversée non autorisée — ferraillage dense. Proposer déviation ≥ 80 cm.",
            new[]{"SM","JJC"}, new[]{"email","in-app"}, rsvs[9].Uid, true, false));
        notifs.Add(N(-1, "AK", "APPROVAL_STR_REJECTED","RSV rejetée par STR — CVC-016",
            "La réservation CVC-016 (Poutre BA, SS2, 60×40 cm) a été rejetée. Commentaire : Trop près appui — refus ferme. Revoir position +50 cm.",
            new[]{"SM","JJC"}, new[]{"email","in-app"}, rsvs[15].Uid, true, false));
        notifs.Add(N(-2, "TB", "FIELD_CHECK_SAVED",    "Contrôle terrain — CVC-001/002/004 conformes",
            "Hugo Lambert (Batir Ouest) a validé les réservations CVC-001, CVC-002 et CVC-004 sur site. Cotes exécutées conformes au plan Ind.C. Aucun écart constaté.",
            new[]{"JJC","SM","AK"}, new[]{"in-app"}, rsvs[0].Uid, false, false));
        notifs.Add(N(-3, "PD", "RSV_CREATED",          "Nouvelle RSV — PLB-025 (Ind. C)",
            "Luc Moreau (Aquaflux) a créé la réservation PLB-025 : Voile BA · R+2 · Ø160 mm. En attente de validation SYN.",
            new[]{"JJC"}, new[]{"in-app"}, rsvs[24].Uid, false, true));
        // RsvUid is null for announcements that are not tied to a single reservation.
        notifs.Add(N(-4, "JJC","INDICE_PUBLISHED",     "Mise à jour disponible — 3 nouvelles RSV",
            "3 nouvelles réservations ajoutées depuis votre dernière synchronisation : CVC-014, CVC-015, PLB-025.",
            new[]{"SM","PD","ML"}, new[]{"in-app"}, null, false, true));
        notifs.Add(N(-5, "JJC","STATUS_SYN_CHANGED",   "Synchronisation Ind.C terminée — 12 modifications",
            "La synchronisation avec TH-GO-CVC-MEP.rvt est terminée. 12 réservations modifiées, 2 supprimées, 3 ajoutées.",
            new[]{"SM","PD","ML","AK"}, new[]{"email","in-app"}, null, false, true));
        notifs.Add(N(-6, "SM", "RSV_MODIFIED",         "RSV modifiée — CVC-011 dimensions ajustées",
            "Claire Dumont a réduit la largeur de CVC-011 de 120 à 100 cm suite à la remarque de coordination Ind.C.",
            new[]{"JJC","AK"}, new[]{"in-app"}, rsvs[10].Uid, false, true));
        notifs.Add(N(-8, "AK", "APPROVAL_STR_GRANTED", "Validation STR — 6 RSV approuvées",
            "Nadir Samet (Structa) a approuvé 6 réservations : CVC-009, PLB-017, PLB-018, CFO-027, CFO-028, CUI-037. Indice courant : C.",
            new[]{"SM","PD","ML","JJC"}, new[]{"email","in-app"}, rsvs[8].Uid, false, true));
        // Urgency and read state are independent flags: this record is urgent yet already read.
        notifs.Add(N(-9, "TB", "FIELD_CHECK_SAVED",    "Écart constaté — PLB-019 (SS2, Voile R3-V22)",
            "Écart de position constaté sur PLB-019 : réservation exécutée décalée de +3 cm horizontal. Contrôle photographique joint. Avis STR requis.",
            new[]{"JJC","AK","PD"}, new[]{"email","in-app"}, rsvs[18].Uid, true, true));
        notifs.Add(N(-10,"JJC","NOTIFICATION_SENT",    "Rappel — 8 RSV en attente STR depuis >15 jours",
            "Les réservations suivantes n'ont pas reçu de décision STR depuis plus de 15 jours : CVC-006, CVC-007, CVC-008, PLB-021, PLB-022, CFO-031, CFO-032, CUI-040. Relance envoyée à Nadir Samet (Structa).",
            new[]{"AK","JJC"}, new[]{"email"}, null, false, true));
        notifs.Add(N(-12,"ML", "RSV_CREATED",          "Nouvelle RSV — CFO-033 (Ind. C)",
            "Anne Roussel (Ampérix) a créé la réservation CFO-033 : Dalle BA · RDC · 150×50 cm. En attente de validation SYN.",
            new[]{"JJC"}, new[]{"in-app"}, rsvs[30].Uid, false, true));
        notifs.Add(N(-14,"JJC","COLOR_OVERRIDE_APPLIED","Color Override appliqué — vue Plan SS2",
            "Surcharge couleur appliquée sur la vue active Plan SS2 : 12 RSV approuvées en vert, 4 en attente en orange, 2 rejetées en rouge.",
            new[]{"SM","PD"}, new[]{"in-app"}, null, false, true));
        notifs.Add(N(-20,"JJC","INDICE_PUBLISHED",     "Indice B publié — envoi équipes",
            "L'indice B a été publié. Export Excel + rapport PDF envoyés à Thermia, Aquaflux, Ampérix, Structa.",
            new[]{"SM","PD","ML","AK","TB"}, new[]{"email","in-app"}, null, false, true));
        notifs.Add(N(-25,"JJC","RSV_DELETED",          "RSV supprimée — CFO-034 (doublonnée)",
            "La réservation CFO-034 a été supprimée car doublonnée avec CFO-028. Annotation de coordination ajoutée dans le journal.",
            new[]{"ML"}, new[]{"in-app"}, rsvs[31].Uid, false, true));
        notifs.Add(N(-30,"AK", "APPROVAL_STR_REJECTED","RSV rejetée STR — CFO-035 (Poutre BA)",
            "Nadir Samet a rejeté CFO-035 : poutre non traversable selon plan STR rev.3 page 14.",
            new[]{"ML","JJC"}, new[]{"email","in-app"}, rsvs[34].Uid, false, true));
        notifs.Add(N(-40,"JJC","INDICE_PUBLISHED",     "Indice A publié — lancement coordination",
            "Indice A publié. 32 réservations transmises aux entreprises pour première validation.",
            new[]{"SM","PD","ML","AK","TB"}, new[]{"email"}, null, false, true));

        // Returned in insertion order, newest first; nothing here sorts by SentAt.
        return notifs;
    }
}
