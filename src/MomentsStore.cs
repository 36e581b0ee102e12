/*
 * Keeps the event gallery's tables and their rows: guests with access codes and optional member
 * binding, photos with status and album, tags linked to photos, comments, hearts, albums and a
 * meta table. Declare sets up the schema, and the store methods read and write it through the
 * nested Table wrapper. Each row is turned into a record by a small mapper. Every write through a
 * tracked wrapper raises the shared static counter behind Version, so callers can compare two
 * readings to tell whether anything changed. Multi-step operations such as deleting a photo or
 * erasing a guest remove dependent rows before the main row.
 */
namespace NorreRo.Plugin.Moments
{
    /// <summary>Die Galerie als Tabellen. <see cref="Version"/> hebt mit jedem
    /// verfolgten Schreibzugriff an.</summary>
    public sealed class MomentsStore(IPluginData data)
    {
        /// <summary>
        /// The data handle every table property draws from; each property asks it for its table
        /// again on every access.
        /// </summary>
        private readonly IPluginData D = data;

        /// <summary>
        /// These table names are used both by Declare and by the table properties, so renaming one
        /// changes both the schema and the lookups.
        /// </summary>
        public const string TGuests = "guests", TPhotos = "photos", TTags = "tags", TPhotoTags = "photo_tags",
                            TComments = "comments", THearts = "hearts", TMeta = "meta", TAlbums = "albums";
        /// <summary>
        /// Status values written to the status columns; SetStatusAsync treats Approved specially,
        /// and PendingCountAsync counts Pending photos.
        /// </summary>
        public const string Pending = "pending", Approved = "approved", Hidden = "hidden", Visible = "visible";
        public const string Person = "person", Topic = "topic";

        /// <summary>Legt die Tabellen der Galerie an.</summary>
        public static void Declare(IDataBuilder b)
        {
            // The unique index on code keeps access codes distinct, which GuestByCodeAsync relies
            // on to find exactly one guest; member_id defaults to 0, the value used throughout for
            // "not bound", and is indexed for GuestsWithMemberAsync.
            b.Table(TGuests, t => t
                .Text("name", true, false, null).Text("people", false, false, null).Text("code", true, false, null)
                .Int("member_id", false, "0").Text("table_name", false, false, null).Text("note", false, false, null)
                .Bool("active", false, "1").Timestamp("created", false).Timestamp("last_seen", false)
                .Int("visits", false, "0").Text("account", false, false, null).Text("login", false, false, null)
                .Text("password", false, false, null)
                .UniqueIndex(["code"]).Index(["member_id"]));
            // The four indexes match the columns that photo queries filter or sort by: status,
            // guest_id, taken and album_id; album_id defaults to 0, meaning no album.
            b.Table(TPhotos, t => t
                .Int("guest_id", false, "0").Text("file", true, false, null).Text("view", false, false, null)
                .Text("thumb", false, false, null).Text("file_name", false, false, null).Int("size", false, "0")
                .Int("width", false, "0").Int("height", false, "0").Text("taken", false, false, null)
                .Text("caption", false, false, null).Text("status", true, false, null).Bool("featured", false, "0")
                .Timestamp("created", false).Timestamp("approved_at", false).Int("album_id", false, "0")
                .Text("kind", false, false, null).Int("duration", false, "0")
                .Index(["status"]).Index(["guest_id"]).Index(["taken"]).Index(["album_id"]));
            b.Table(TTags, t => t
                .Text("name", true, false, null).Text("kind", true, false, null).Timestamp("created", false)
                .Index(["name"]));
            // The unique pair (photo_id, tag_id) lets a tag sit on a photo at most once;
            // AddTagAsync and MergeTagAsync both depend on this rule.
            b.Table(TPhotoTags, t => t
                .Int("photo_id", true, null).Int("tag_id", true, null).Int("by", false, "0").Timestamp("created", false)
                .UniqueIndex(["photo_id", "tag_id"]).Index(["tag_id"]));
            b.Table(TComments, t => t
                .Int("photo_id", true, null).Int("guest_id", false, "0").Text("text", true, false, null)
                .Text("status", true, false, null).Timestamp("created", false)
                .Index(["photo_id"]).Index(["status"]));
            // The unique pair (photo_id, guest_id) allows one heart per guest and photo;
            // ToggleHeartAsync relies on it when two calls race.
            b.Table(THearts, t => t
                .Int("photo_id", true, null).Int("guest_id", true, null).Timestamp("created", false)
                .UniqueIndex(["photo_id", "guest_id"]));
            // Meta rows are keyed by a unique name.
            b.Table(TMeta, t => t
                .Text("name", true, false, null).Text("value", false, false, null)
                .UniqueIndex(["name"]));
            // The album flag column is named with the TGuests constant, so it is literally called
            // "guests"; renaming that constant also renames this column.
            b.Table(TAlbums, t => t
                .Text("name", true, false, null).Int("sort", false, "0").Bool(TGuests, false, "0")
                .Timestamp("created", false));
        }

        /// <summary>
        /// Each property builds a fresh Table wrapper around the data handle; the wrapper is a
        /// struct and holds no state beyond the table and its tracked flag.
        /// </summary>
        public Table Guests => new(D.Table(TGuests));
        public Table Photos => new(D.Table(TPhotos));
        public Table Tags => new(D.Table(TTags));
        public Table PhotoTags => new(D.Table(TPhotoTags));
        public Table Comments => new(D.Table(TComments));
        public Table Hearts => new(D.Table(THearts));
        /// <summary>
        /// Meta is the only untracked table, so writes to it never raise Version.
        /// </summary>
        public Table Meta => new(D.Table(TMeta), false);
        public Table Albums => new(D.Table(TAlbums));

        /// <summary>
        /// Static, so every MomentsStore instance in the process shares one counter, and a write
        /// through any of them is visible to all; it is only touched through Interlocked.
        /// </summary>
        private static long _version;

        /// <summary>Der Zähler, an dem sich messen lässt, ob sich etwas geändert
        /// hat. Jede verfolgte Änderung hebt ihn an.</summary>
        public static long Version => Interlocked.Read(ref _version);

        /// <summary>Die Zeilenzahlen von Bildern, Markierungen, Herzen,
        /// Kommentaren, Marken und Gästen, jede mit '/' abgeschlossen.</summary>
        public async Task<string> CountsAsync(CancellationToken ct = default)
        {
            // Builds one slash-terminated string, e.g. 12 photos, 30 tag links, 5 hearts, 2
            // comments, 8 tags and 4 guests give "12/30/5/2/8/4/".
            var sb = new System.Text.StringBuilder();
            // The order is fixed and callers depend on it; the counts are taken one after another,
            // so a write in between can make them inconsistent with each other.
            foreach (var t in new Table[] { Photos, PhotoTags, Hearts, Comments, Tags, Guests })
                sb.Append(await t.CountAsync(ct: ct)).Append('/');
            return sb.ToString();
        }

        /// <summary>
        /// Maps a guest row to a Guest positionally; the argument order must match the Guest
        /// constructor.
        /// </summary>
        private static Guest G(DataRow r)
            => new(r.Id, r.Text("name"), r.Text("people"), r.Text("code"), r.Int("member_id"), r.Text("table_name"),
                r.Text("note"), r.Bool("active"), r.Timestamp("created"), r.Timestamp("last_seen"), r.Int("visits"),
                r.Text("account"), r.Text("login"), r.Text("password"));

        /// <summary>
        /// Width, height and duration are stored as integers of the row's Int type and narrowed to
        /// int here.
        /// </summary>
        private static Photo P(DataRow r)
            => new(r.Id, r.Int("guest_id"), r.Text("file"), r.Text("view"), r.Text("thumb"), r.Text("file_name"),
                r.Int("size"), (int)r.Int("width"), (int)r.Int("height"), r.Text("taken"), r.Text("caption"),
                r.Text("status"), r.Bool("featured"), r.Timestamp("created"), r.Timestamp("approved_at"),
                r.Int("album_id"), r.Text("kind"), (int)r.Int("duration"));

        /// <summary>
        /// Maps a tag row to its id, name and kind.
        /// </summary>
        private static Tag T(DataRow r) => new(r.Id, r.Text("name"), r.Text("kind"));

        /// <summary>
        /// Maps a link row; "by" is the guest who set the tag, and 0 once that guest is erased.
        /// </summary>
        private static PhotoTag PT(DataRow r) => new(r.Id, r.Int("photo_id"), r.Int("tag_id"), r.Int("by"));

        /// <summary>
        /// Maps a comment row including its status and creation time.
        /// </summary>
        private static Comment C(DataRow r)
            => new(r.Id, r.Int("photo_id"), r.Int("guest_id"), r.Text("text"), r.Text("status"), r.Timestamp("created"));

        /// <summary>
        /// Loads every guest sorted by name; GuestByLoginAsync scans this whole list.
        /// </summary>
        public async Task<IReadOnlyList<Guest>> GuestsAsync(CancellationToken ct = default)
            => (await Guests.QueryAsync(DataQuery.Everything.OrderBy("name", false), ct)).Select(G).ToList();

        public async Task<Guest?> GuestAsync(long id, CancellationToken ct = default)
        {
            // Ids of zero or below skip the lookup and yield null.
            var r = id > 0 ? await Guests.GetAsync(id, ct) : null;
            return r is null ? null : G(r);
        }

        /// <summary>Der Gast hinter einem Zugangscode.</summary>
        public async Task<Guest?> GuestByCodeAsync(string code, CancellationToken ct = default)
        {
            // Ein leerer Code sucht gar nicht erst.
            if (code.Length == 0) return null;
            // The unique index on code means at most one row can match.
            var r = await Guests.FindAsync(DataQuery.Everything.Eq("code", code), ct);
            return r is null ? null : G(r);
        }

        /// <summary>Der Gast, der an diesem Mitgliedskonto hängt und dessen
        /// Konto-Adresse zur angegebenen passt.</summary>
        public async Task<Guest?> GuestOfMemberAsync(long memberId, string email, CancellationToken ct = default)
        {
            // A non-positive member id or a null or empty address returns null without a query.
            if (memberId <= 0 || string.IsNullOrEmpty(email)) return null;
            // Among the member's guests, the first one whose non-empty account equals the address,
            // ignoring case, is returned.
            return (await GuestsWithMemberAsync(memberId, ct))
                .FirstOrDefault(g => g.Account.Length > 0 && string.Equals(g.Account, email, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Alle Gäste eines Mitglieds.</summary>
        public async Task<IReadOnlyList<Guest>> GuestsWithMemberAsync(long memberId, CancellationToken ct = default)
        {
            // The guard matters because unbound guests carry member_id 0; querying 0 would return
            // all of them.
            if (memberId <= 0) return [];
            return (await Guests.QueryAsync(DataQuery.Everything.Eq("member_id", memberId), ct)).Select(G).ToList();
        }

        /// <summary>Bindet einen Gast an ein Mitgliedskonto; andere Gäste desselben
        /// Mitglieds verlieren ihre Bindung.</summary>
        public async Task BindAsync(long guestId, long memberId, string email, CancellationToken ct = default)
        {
            // Every other guest bound to this member is set back to 0 first, so after the call
            // only guestId stays bound to the member through this path; each update raises
            // Version.
            foreach (var g in (await GuestsWithMemberAsync(memberId, ct)).Where(x => x.Id != guestId))
                await Guests.UpdateAsync(g.Id, new Dictionary<string, object?> { ["member_id"] = 0 }, ct);
            // The target guest takes the member id and the address, which GuestOfMemberAsync later
            // compares against.
            await Guests.UpdateAsync(guestId,
                new Dictionary<string, object?> { ["member_id"] = memberId, ["account"] = email }, ct);
        }

        /// <summary>Löst den Kontozugang eines Gastes und löscht das Mitgliedskonto,
        /// sofern dessen Adresse noch zum Gast passt.</summary>
        public async Task DropAccountAsync(IPluginMembers members, Guest g, CancellationToken ct = default)
        {
            // The binding is cleared first; the later checks read the passed-in Guest, so they
            // still see the old member id and account.
            await Guests.UpdateAsync(g.Id, new Dictionary<string, object?> { ["member_id"] = 0, ["account"] = "" }, ct);
            // The member is deleted only when the guest was bound, had an account, the member
            // still exists and its address matches the guest's account, ignoring case; otherwise
            // only the binding is dropped.
            if (g.MemberId > 0 && g.Account.Length > 0 && await members.FindAsync(g.MemberId, ct) is { } m
                && string.Equals(m.Email, g.Account, StringComparison.OrdinalIgnoreCase))
                await members.DeleteAsync(m.Id, ct);
        }

        /// <summary>Den Gast über sein Login suchen, ohne Rücksicht auf Groß- und
        /// Kleinschreibung.</summary>
        public async Task<Guest?> GuestByLoginAsync(string login, CancellationToken ct = default)
        {
            // An empty login returns null; guests with an empty login never match, and every call
            // loads all guests for a linear scan.
            if (login.Length == 0) return null;
            return (await GuestsAsync(ct)).FirstOrDefault(g =>
                g.Login.Length > 0 && string.Equals(g.Login, login, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Teilt eine frei geschriebene Personenliste in Namen auf: an Komma,
        /// Zeilenumbruch, <c>&amp;</c>, <c>+</c>, <c>;</c> und dem Bindewort
        /// <c>und</c>. Höchstens 20 Namen, je bis 60 Zeichen, ohne Doppelte.</summary>
        public static IReadOnlyList<string> SplitPeople(string? s)
            => (s ?? "").Replace(" und ", ",").Replace("+", ",").Replace("&", ",").Replace(";", ",")
                .Replace("\n", ",").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Where(x => x.Length is > 0 and <= 60 && x != "???")
                .Distinct(StringComparer.OrdinalIgnoreCase).Take(20).ToList();

        /// <summary>Ein Zugangscode, der noch niemandem gehört – nach
        /// <paramref name="format"/> (Länge und Alphabet, der Vertrag von
        /// <see cref="Codes"/>). Nach 50 vergeblichen Versuchen gibt es auf.</summary>
        public async Task<string> NewCodeAsync((int Length, string Alphabet) format, CancellationToken ct = default)
        {
            // At most 50 candidates are tried, each checked with its own lookup before it is
            // returned.
            for (int i = 0; i < 50; i++)
            {
                // A candidate of the requested length from the requested alphabet.
                var c = Codes.New(format.Length, format.Alphabet);
                // Only a code that no guest has yet is returned.
                if (await Guests.FindAsync(DataQuery.Everything.Eq("code", c), ct) is null)
                    return c;
            }
            // Thrown when all 50 tries collide; the message asks the operator to configure longer
            // codes.
            throw new InvalidOperationException("Kein freier Zugangscode gefunden – stellt in den Einstellungen längere Codes ein.");
        }

        /// <summary>Legt einen Gast an (mit frischem Code) oder ändert einen.</summary>
        public async Task<long> SaveGuestAsync(long id, string name, string people, string table, string note, bool active,
            (int Length, string Alphabet) codeFormat, CancellationToken ct = default)
        {
            // Fields shared by creating and updating a guest.
            var v = new Dictionary<string, object?>
                { ["name"] = name, ["people"] = people, ["table_name"] = table, ["note"] = note, ["active"] = active };
            // An update leaves code, created, member binding, account, login and password as they
            // are, and returns the same id.
            if (id > 0) { await Guests.UpdateAsync(id, v, ct); return id; }
            // A new guest gets a fresh code and a UTC creation time; if NewCodeAsync throws,
            // nothing is inserted.
            v["code"] = await NewCodeAsync(codeFormat, ct); v["created"] = DateTime.UtcNow;
            // Der Kontozugang des Gastes beginnt leer.
            v["login"] = ""; v["password"] = "";
            // Returns the id of the inserted row.
            return await Guests.InsertAsync(v, ct);
        }

        public async Task<IReadOnlyList<Photo>> PhotosAsync(string? status = null, CancellationToken ct = default)
        {
            // Sorts by taken, then id, so photos with equal taken values keep a fixed order.
            var where = DataQuery.Everything.OrderBy("taken", false).OrderBy("id", false);
            // A null status returns photos of every status; otherwise only rows whose status
            // equals the given value.
            if (status is not null) where = where.Eq("status", status);
            // Each row is mapped to a Photo before returning.
            return (await Photos.QueryAsync(where, ct)).Select(P).ToList();
        }

        /// <summary>
        /// Loads one photo by id.
        /// </summary>
        public async Task<Photo?> PhotoAsync(long id, CancellationToken ct = default)
        {
            // As with guests, non-positive ids return null without a lookup.
            var r = id > 0 ? await Photos.GetAsync(id, ct) : null;
            return r is null ? null : P(r);
        }

        /// <summary>
        /// No id guard here; EraseGuestAsync uses this list to delete a guest's photos one by one.
        /// </summary>
        public async Task<IReadOnlyList<Photo>> PhotosOfGuestAsync(long guestId, CancellationToken ct = default)
            => (await Photos.QueryAsync(DataQuery.Everything.Eq("guest_id", guestId)
                .OrderBy("created", true), ct)).Select(P).ToList();

        /// <summary>
        /// Counts only photos whose status is Pending.
        /// </summary>
        public Task<long> PendingCountAsync(CancellationToken ct = default)
            => Photos.CountAsync(DataQuery.Everything.Eq("status", Pending), ct);

        /// <summary>Freigeben setzt <c>approved_at</c> erst beim ersten Mal – eine
        /// mehrfache Freigabe schiebt den Beitrag nicht ein zweites Mal nach vorn.</summary>
        public Task SetStatusAsync(Photo p, string status, CancellationToken ct = default)
            => Photos.UpdateAsync(p.Id, new Dictionary<string, object?>
                { ["status"] = status, ["approved_at"] = status == Approved ? p.ApprovedAt ?? DateTime.UtcNow : p.ApprovedAt }, ct);

        /// <summary>Entfernt das Bild samt seinen Dateien (Original, Ansicht,
        /// Vorschau), Markierungen, Kommentaren und Herzen.</summary>
        public async Task DeletePhotoAsync(IPluginFiles files, Photo p, CancellationToken ct = default)
        {
            // Empty paths are skipped and Distinct removes repeats, so a view or thumb that names
            // the same file as the original is deleted once; files go before any rows, so a
            // failing file delete leaves the rows in place.
            foreach (var f in new[] { p.File, p.View, p.Thumb }.Where(f => f.Length > 0).Distinct())
                await files.DeleteAsync(f, ct);
            // Tag links, comments and hearts of the photo are removed before the photo row itself.
            await PhotoTags.DeleteWhereAsync(DataQuery.Everything.Eq("photo_id", p.Id), ct);
            await Comments.DeleteWhereAsync(DataQuery.Everything.Eq("photo_id", p.Id), ct);
            await Hearts.DeleteWhereAsync(DataQuery.Everything.Eq("photo_id", p.Id), ct);
            // The photo row goes last, after every row that points to it.
            await Photos.DeleteAsync(p.Id, ct);
        }

        // --- Alben -------------------------------------------------------

        private static Album A(DataRow r) => new(r.Id, r.Text("name"), (int)r.Int("sort"), r.Bool(TGuests));

        /// <summary>Die Alben in ihrer Reihenfolge.</summary>
        public async Task<IReadOnlyList<Album>> AlbumsAsync(CancellationToken ct = default)
            => (await Albums.QueryAsync(DataQuery.Everything
                .OrderBy("sort", false).OrderBy("id", false), ct)).Select(A).ToList();

        /// <summary>
        /// Non-positive ids return null without a lookup.
        /// </summary>
        public async Task<Album?> AlbumAsync(long id, CancellationToken ct = default)
            => id > 0 && await Albums.GetAsync(id, ct) is { } r ? A(r) : null;

        /// <summary>Das Gästealbum (0, wenn keines da ist).</summary>
        public async Task<long> GuestAlbumAsync(CancellationToken ct = default)
            => (await AlbumsAsync(ct)).FirstOrDefault(a => a.Guests)?.Id ?? 0;

        /// <summary>Ein neues Album ans Ende der Reihenfolge.</summary>
        public async Task<long> AddAlbumAsync(string name, CancellationToken ct = default)
        {
            // The new album sorts after the current highest, e.g. sorts 1 and 4 give 5; with no
            // albums it starts at 1.
            var all = await AlbumsAsync(ct);
            // New albums are never the guest album; SetGuestAlbumAsync sets that flag.
            return await Albums.InsertAsync(new Dictionary<string, object?>
            {
                ["name"] = name, ["sort"] = all.Count == 0 ? 1 : all.Max(a => a.Sort) + 1,
                [TGuests] = false, ["created"] = DateTime.UtcNow,
            }, ct);
        }

        /// <summary>Ein Album in der Reihenfolge um einen Platz versetzen. Alle
        /// Sortwerte werden dabei neu vergeben (1.., lückenlos).</summary>
        public async Task MoveAlbumAsync(long id, int step, CancellationToken ct = default)
        {
            // Albums in their shown order, sorted by sort and then id.
            var all = (await AlbumsAsync(ct)).ToList();
            // FindIndex yields -1 for an unknown id, which the guard below rejects.
            var at = all.FindIndex(a => a.Id == id);
            // Only the sign of step counts, so 5 moves one place like 1, and 0 swaps an album with
            // itself and merely renumbers.
            var to = at + Math.Sign(step);
            // Unknown ids and moves past either end do nothing.
            if (at < 0 || to < 0 || to >= all.Count) return;
            (all[at], all[to]) = (all[to], all[at]);
            // All albums are renumbered 1..n in the new order, e.g. sorts 1, 4, 5 with the third
            // moved up become 1, 2, 3 for A, C, B; each album gets an update, so Version rises
            // once per album.
            for (int i = 0; i < all.Count; i++)
                await Albums.UpdateAsync(all[i].Id, new Dictionary<string, object?> { ["sort"] = i + 1 }, ct);
        }

        /// <summary>Das Gästealbum festlegen. Gibt die Zahl der Gastbilder ohne
        /// Album zurück, die dabei ins Gästealbum ziehen.</summary>
        public async Task<int> SetGuestAlbumAsync(long id, CancellationToken ct = default)
        {
            // Only albums whose flag differs from the wanted state are written, so at most one
            // album ends up flagged; an id that matches no album clears every flag.
            foreach (var a in await AlbumsAsync(ct))
                if (a.Guests != (a.Id == id))
                    await Albums.UpdateAsync(a.Id, new Dictionary<string, object?> { [TGuests] = a.Id == id }, ct);
            // A non-positive id only clears the flags and reports 0.
            if (id <= 0) return 0;
            // Nur Gastbilder ohne Album (album_id = 0); Bilder mit Album bleiben,
            // wo sie sind.
            return await Photos.UpdateWhereAsync(DataQuery.Everything
                .Where("guest_id", DataOp.Greater, 0L).Eq("album_id", 0L),
                new Dictionary<string, object?> { ["album_id"] = id }, ct);
        }

        /// <summary>Ein Album aufheben. Was drin liegt, zieht zu den
        /// Ungeordneten (album_id = 0).</summary>
        public async Task DeleteAlbumAsync(long id, CancellationToken ct = default)
        {
            // Photos in the album move to album_id 0 before the album row is deleted; if it was
            // the guest album, GuestAlbumAsync then finds another flagged album or returns 0.
            await Photos.UpdateWhereAsync(DataQuery.Everything.Eq("album_id", id),
                new Dictionary<string, object?> { ["album_id"] = 0 }, ct);
            // Removes the album row after its photos have been moved out.
            await Albums.DeleteAsync(id, ct);
        }

        // --- Marken ------------------------------------------------------

        public async Task<IReadOnlyList<Tag>> TagsAsync(CancellationToken ct = default)
            => (await Tags.QueryAsync(DataQuery.Everything.OrderBy("name", false), ct)).Select(T).ToList();

        /// <summary>
        /// Non-positive ids return null without a lookup.
        /// </summary>
        public async Task<Tag?> TagAsync(long id, CancellationToken ct = default)
        {
            var r = id > 0 ? await Tags.GetAsync(id, ct) : null;
            return r is null ? null : T(r);
        }

        /// <summary>Alle Markierungszeilen der Sammlung, in einem Zug.</summary>
        public async Task<IReadOnlyList<PhotoTag>> PhotoTagsAsync(CancellationToken ct = default)
            => (await PhotoTags.QueryAsync(DataQuery.Everything, ct)).Select(PT).ToList();

        /// <summary>
        /// The link rows of one photo, with their tag ids and authors.
        /// </summary>
        public async Task<IReadOnlyList<PhotoTag>> TagsOfPhotoAsync(long photoId, CancellationToken ct = default)
            => (await PhotoTags.QueryAsync(DataQuery.Everything.Eq("photo_id", photoId), ct)).Select(PT).ToList();

        /// <summary>Die Marke dieses Namens – Groß- und Kleinschreibung zählen
        /// nicht, sonst hätte die Seite <c>Tag</c> und <c>tag</c> nebeneinander.</summary>
        public async Task<Tag?> TagByNameAsync(string name, CancellationToken ct = default)
            => (await TagsAsync(ct)).FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>Die Marke dieses Namens – und legt sie an, wenn es sie noch nicht gibt.</summary>
        public async Task<Tag> EnsureTagAsync(string name, string kind, CancellationToken ct = default)
            => await TagByNameAsync(name, ct) is { } have ? have
                : new Tag(await Tags.InsertAsync(new Dictionary<string, object?>
                {
                    ["name"] = name, ["kind"] = kind,
                    ["created"] = DateTime.UtcNow
                }, ct), name, kind);

        /// <summary>Hängt eine Marke an ein Bild an. <c>false</c>, wenn sie schon dran
        /// hängt.</summary>
        public async Task<bool> AddTagAsync(long photoId, long tagId, long by, CancellationToken ct = default)
        {
            // The same query serves the early check and the recheck after a failed insert.
            var mark = DataQuery.Everything.Eq("photo_id", photoId).Eq("tag_id", tagId);
            // An existing link returns false without writing.
            if (await PhotoTags.FindAsync(mark, ct) is not null) return false;
            // Der eindeutige Index (photo_id, tag_id) lässt einen gleichzeitigen
            // zweiten Eintrag scheitern; dann hängt die Marke schon.
            try { await PhotoTags.InsertAsync(new Dictionary<string, object?>
                { ["photo_id"] = photoId, ["tag_id"] = tagId, ["by"] = by, ["created"] = DateTime.UtcNow }, ct); }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                // The insert failed; if the link now exists, another call added it, otherwise the
                // failure is rethrown. Cancellation is not caught because of the filter above.
                if (await PhotoTags.FindAsync(mark, ct) is null) throw;   // ein echter Fehler
                // The link exists through another call, so this call reports it as already
                // attached.
                return false;
            }
            // Reached only after this call inserted the link itself.
            return true;
        }

        /// <summary>Eine Marke ganz löschen – von allen Bildern.</summary>
        public async Task DeleteTagAsync(long tagId, CancellationToken ct = default)
        {
            // Links go before the tag so none is left pointing to a deleted tag.
            await PhotoTags.DeleteWhereAsync(DataQuery.Everything.Eq("tag_id", tagId), ct);
            // Deletes the tag row itself.
            await Tags.DeleteAsync(tagId, ct);
        }

        /// <summary>Zwei Marken zusammenlegen: die Markierungen von
        /// <paramref name="from"/> gehen auf <paramref name="into"/> über, danach
        /// gibt es die erste nicht mehr.</summary>
        public async Task MergeTagAsync(long from, long into, CancellationToken ct = default)
        {
            // Merging a tag into itself would end by deleting it, so equal ids return at once.
            if (from == into) return;
            // The photos that already carry the target tag.
            var keep = (await PhotoTags.QueryAsync(DataQuery.Everything.Eq("tag_id", into), ct))
                .Select(r => r.Int("photo_id")).ToHashSet();
            // A link whose photo already has the target is deleted, since retargeting it would
            // break the unique (photo_id, tag_id) pair; others are moved, e.g. from on photos 1
            // and 2, into on photo 2, leaves into on 1 and 2.
            foreach (var r in await PhotoTags.QueryAsync(DataQuery.Everything.Eq("tag_id", from), ct))
                if (keep.Contains(r.Int("photo_id")))
                    await PhotoTags.DeleteAsync(r.Id, ct);          // doppelt markiert wird's nicht
                else
                    await PhotoTags.UpdateAsync(r.Id, new Dictionary<string, object?>
                        { ["tag_id"] = into }, ct);
            // The emptied source tag is deleted last.
            await Tags.DeleteAsync(from, ct);
        }

        // --- Kommentare --------------------------------------------------

        public async Task<IReadOnlyList<Comment>> CommentsOfPhotoAsync(long photoId, CancellationToken ct = default)
            => (await Comments.QueryAsync(DataQuery.Everything.Eq("photo_id", photoId)
                .OrderBy("created", false).OrderBy("id", false), ct)).Select(C).ToList();

        /// <summary>Alle Kommentare, Neueste zuerst.</summary>
        public async Task<IReadOnlyList<Comment>> CommentsAsync(CancellationToken ct = default)
            => (await Comments.QueryAsync(DataQuery.Everything
                .OrderBy("created", true).OrderBy("id", true), ct)).Select(C).ToList();

        /// <summary>
        /// Non-positive ids return null without a lookup.
        /// </summary>
        public async Task<Comment?> CommentAsync(long id, CancellationToken ct = default)
            => id > 0 && await Comments.GetAsync(id, ct) is { } r ? C(r) : null;

        // --- Herzchen ----------------------------------------------------

        /// <summary>Die Herzen aller Bilder in einer Abfrage: je Bild die Gäste,
        /// die ihm ein Herz gegeben haben.</summary>
        public async Task<Dictionary<long, List<long>>> HeartsAsync(CancellationToken ct = default)
            => (await Hearts.QueryAsync(DataQuery.Everything, ct)).GroupBy(r => r.Int("photo_id"))
                .ToDictionary(g => g.Key, g => g.Select(r => r.Int("guest_id")).ToList());

        /// <summary>Setzt oder nimmt das Herzchen – gibt den Stand danach zurück.</summary>
        public async Task<bool> ToggleHeartAsync(long photoId, long guestId, CancellationToken ct = default)
        {
            // One heart is identified by photo and guest together.
            var heart = DataQuery.Everything.Eq("photo_id", photoId).Eq("guest_id", guestId);
            // Schon gesetzt: nehmen.
            if (await Hearts.FindAsync(heart, ct) is { } have)
            { await Hearts.DeleteAsync(have.Id, ct); return false; }

            // Sonst setzen. Scheitert das am eindeutigen Index (photo_id, guest_id),
            // weil ein gleichzeitiger Aufruf das Herz schon gesetzt hat, steht es
            // trotzdem – so wie der Gast es wollte.
            try { await Hearts.InsertAsync(new Dictionary<string, object?>
                { ["photo_id"] = photoId, ["guest_id"] = guestId, ["created"] = DateTime.UtcNow }, ct); }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                // The insert failed; if the heart now exists, a concurrent call set it and the
                // result stands, otherwise the error is rethrown.
                if (await Hearts.FindAsync(heart, ct) is null) throw;   // ein echter Fehler
            }
            // True means the heart is set after this call.
            return true;
        }

        /// <summary>Entfernt die Spuren eines Gastes: seine Kommentare und Herzen
        /// gehen, seine Markierungen verlieren den Urheber; seine Bilder werden
        /// mitgelöscht oder keinem Gast mehr zugeordnet (guest_id = -1).</summary>
        public async Task EraseGuestAsync(IPluginFiles files, long guestId, bool photosToo, CancellationToken ct = default)
        {
            // Comments and hearts the guest left on any photo are deleted.
            await Comments.DeleteWhereAsync(DataQuery.Everything.Eq("guest_id", guestId), ct);
            // Deletes every heart the guest gave.
            await Hearts.DeleteWhereAsync(DataQuery.Everything.Eq("guest_id", guestId), ct);
            // Tag links the guest set are kept; only their author becomes 0.
            await PhotoTags.UpdateWhereAsync(DataQuery.Everything.Eq("by", guestId),
                new Dictionary<string, object?> { ["by"] = 0 }, ct);
            // With photosToo, each photo goes through DeletePhotoAsync, taking its files and other
            // guests' comments, hearts and tags with it; otherwise photos get guest_id -1, which
            // SetGuestAlbumAsync's guest_id > 0 filter skips. The guest row itself stays.
            if (photosToo) foreach (var p in await PhotosOfGuestAsync(guestId, ct)) await DeletePhotoAsync(files, p, ct);
            else await Photos.UpdateWhereAsync(DataQuery.Everything.Eq("guest_id", guestId),
                new Dictionary<string, object?> { ["guest_id"] = -1 }, ct);
        }

        /// <summary>Eine Tabelle als verfolgter Zugriff: jede Änderung hebt
        /// <see cref="MomentsStore.Version"/> an, es sei denn, <c>tracked</c> ist
        /// <c>false</c>.</summary>
        public readonly struct Table(IDataTable t, bool tracked = true)
        {
            /// <summary>
            /// Runs only after the awaited write returned, so a throwing write never raises
            /// Version; a write that changed zero rows still does.
            /// </summary>
            private T Wrote<T>(T result)
            {
                // Untracked tables skip the increment.
                if (tracked) Interlocked.Increment(ref _version);
                return result;
            }

            /// <summary>
            /// Every write method passes its result through Wrote, so each call counts once
            /// regardless of how many rows it touched.
            /// </summary>
            public async Task<long> InsertAsync(Dictionary<string, object?> values, CancellationToken ct = default) => Wrote(await t.InsertAsync(values, ct));
            public async Task<int> UpdateAsync(long id, Dictionary<string, object?> values, CancellationToken ct = default) => Wrote(await t.UpdateAsync(id, values, ct));
            public async Task<int> UpdateWhereAsync(DataQuery where, Dictionary<string, object?> values, CancellationToken ct = default) => Wrote(await t.UpdateWhereAsync(where, values, ct));
            public async Task<long?> IncrementAsync(long id, string column, long delta, long? atLeast = null, CancellationToken ct = default) => Wrote(await t.IncrementAsync(id, column, delta, atLeast, ct));
            public async Task<int> DeleteAsync(long id, CancellationToken ct = default) => Wrote(await t.DeleteAsync(id, ct));
            public async Task<int> DeleteWhereAsync(DataQuery where, CancellationToken ct = default) => Wrote(await t.DeleteWhereAsync(where, ct));

            /// <summary>
            /// Reads pass straight through and never change Version.
            /// </summary>
            public Task<DataRow?> GetAsync(long id, CancellationToken ct = default) => t.GetAsync(id, ct);
            public Task<DataRow?> FindAsync(DataQuery query, CancellationToken ct = default) => t.FindAsync(query, ct);
            public Task<IReadOnlyList<DataRow>> QueryAsync(DataQuery query, CancellationToken ct = default) => t.QueryAsync(query, ct);
            public Task<long> CountAsync(DataQuery? query = null, CancellationToken ct = default) => t.CountAsync(query, ct);
        }
    }
}
