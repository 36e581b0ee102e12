/*
 * Exposes gallery administration as named operations: each PluginOperationSpec is paired with a
 * handler in Configure. Every handler builds a MomentsStore over ctx.Data and reads its arguments
 * from a JSON object through the lenient Str, Long, Bool and Ids readers. It replies through
 * Answer with the status applied, skipped, skipped-exists or failed. Every applied change also
 * returns an undo step built by Undo, which names one of the internalOnly operations and holds the
 * values the change overwrote, so the undo handlers work only from those recorded arguments and
 * the current store. The undo handlers check the store again before writing and answer skipped
 * when the target is gone or was changed in a way they must not overwrite. Guest answers and guest
 * undo steps carry no access code, login name or password, only the has_login and has_password
 * flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NorreRo.Plugin.Admin;
using NorreRo.Plugin.Json;

namespace NorreRo.Plugin.Moments;

/// <summary>
/// Was der Betreiber in Moments sonst nur im Admin oder im Gestaltungsmodus tut – als Sprache.
///
/// Code und Passwort werden nie gezeigt, was es schon gibt, wird nicht doppelt angelegt, und jede
/// Änderung sagt, wie sie rückgängig geht.
///
/// Die Sprache spricht von Personen, nicht von Haushalten – der Haushalt heißt in der Oberfläche
/// „Gast“, die Operationen heißen aber guest.*, weil sie an dataset=guests hängen.
/// </summary>
public static class MomentsOps
{
    /// <summary>
    /// Allowed photo statuses, compared exactly after trimming by PhotoListAsync and
    /// PhotoValuesAsync, so "Approved" with a capital letter is refused.
    /// </summary>
    static readonly string[] Statuses = ["approved", "pending", "hidden"];
    /// <summary>
    /// Allowed comment statuses. CommentRestoreAsync accepts all three, while CommentUpdateAsync
    /// only sets visible or hidden, so a comment reaches pending here only by an undo.
    /// </summary>
    static readonly string[] CommentStatuses = ["visible", "pending", "hidden"];

    /// <summary>
    /// A public operation carries its name, a description for the assistant and an argument
    /// example; the specs flagged internalOnly further down are the undo operations whose names
    /// Undo writes into the undo step of a change.
    /// </summary>
    public static readonly PluginOperationSpec AlbumList = new(
        "album.list",
        "Alben der Galerie in ihrer Reihenfolge (Fotograf, Gästebilder, Fotobox …): id, Name, Platz, ob die Fotos der Gäste von selbst hinein kommen (guests), Zahl der Fotos.",
        "{}");

    public static readonly PluginOperationSpec AlbumRead = new(
        "album.read",
        "Ein Album lesen: Name, Platz, Gäste-Album ja/nein, Fotos nach Status (sichtbar, wartend, ausgeblendet), Videos, Adresse in der Galerie.",
        "{\"id\": 2}");

    public static readonly PluginOperationSpec AlbumCreate = new(
        "album.create",
        "Neues Album am Ende der Reihenfolge anlegen. " +
        "guests: true = die Fotos, die Gäste hochladen, landen von selbst darin (nur ein Album kann das; die Gästefotos ohne Album kommen gleich mit).",
        "{\"name\": \"Fotobox\", \"guests\"?: false}", mutates: true);

    public static readonly PluginOperationSpec AlbumUpdate = new(
        "album.update",
        "Ein Album ändern: name umbenennen; guests: true = ab jetzt landen die Gästefotos hier (und die ohne Album kommen mit), false = in keinem Album mehr von selbst.",
        "{\"id\": 2, \"name\"?: \"Gästebilder\", \"guests\"?: true}", mutates: true);

    public static readonly PluginOperationSpec AlbumDelete = new(
        "album.delete",
        "Ein Album löschen. Seine Fotos bleiben (ohne Album, unter „Alle Fotos“).",
        "{\"id\": 2}", mutates: true);

    /// <summary>
    /// Undo of album.create; it reads id, guest_album and adopted exactly as AlbumCreateAsync
    /// recorded them.
    /// </summary>
    public static readonly PluginOperationSpec AlbumRemove = new(
        "album.remove", "Entfernt ein eben angelegtes Album (Rückgängig).", "{}", mutates: true, internalOnly: true);

    /// <summary>
    /// Undo of album.update, fed with the name before the change, the guest album before the change
    /// and the adopted photo ids.
    /// </summary>
    public static readonly PluginOperationSpec AlbumRestore = new(
        "album.restore", "Stellt ein geändertes Album wieder her (Rückgängig).", "{}", mutates: true, internalOnly: true);

    /// <summary>
    /// Undo of album.delete; the album comes back as a new row with a new id.
    /// </summary>
    public static readonly PluginOperationSpec AlbumRecreate = new(
        "album.recreate", "Legt ein gelöschtes Album mit seinen Fotos wieder an (Rückgängig).", "{}", mutates: true, internalOnly: true);

    public static readonly PluginOperationSpec GuestList = new(
        "guest.list",
        "Haushalte der Gäste (personenbezogen): id, Name zur Begrüßung, Personen, Tisch, aktiv, Besuche, zuletzt da, Fotos, ob ein Passwort gesetzt ist. " +
        "Zugangscodes, Benutzernamen und Passwörter stehen nie in der Antwort. " +
        "active: nur aktive (true) bzw. gesperrte (false); search: Name, Personen, Tisch.",
        "{\"active\"?: true, \"search\"?: \"text\", \"table\"?: \"Tisch 3\", \"limit\"?: 200}", personal: true);

    public static readonly PluginOperationSpec GuestRead = new(
        "guest.read",
        "Einen Haushalt lesen (personenbezogen): Name, Personen, Tisch, Notiz, aktiv, Besuche, Fotos und Kommentare. " +
        "Ohne Code und Passwort – die Zugangskarte steht im Admin (admin_url, cards_url).",
        "{\"id\": 5}", personal: true);

    public static readonly PluginOperationSpec GuestCreate = new(
        "guest.create",
        "Neuen Haushalt anlegen (personenbezogen). " +
        "name: wie er begrüßt wird („Zoe & Fabian“, ohne Komma), people: die Vornamen, durch Komma getrennt (für „Wer ist drauf?“; ohne Angabe = name), table: Tisch. " +
        "Der Zugangscode wird erzeugt, steht aber NICHT in der Antwort; Benutzername/Passwort und die Zugangskarte vergeben die Gastgeber im Admin. Keine E-Mail.",
        "{\"name\": \"Zoe & Fabian\", \"people\"?: \"Zoe, Fabian\", \"table\"?: \"Tisch 3\", \"note\"?: \"…\"}", mutates: true, personal: true);

    public static readonly PluginOperationSpec GuestUpdate = new(
        "guest.update",
        "Einen Haushalt ändern (personenbezogen); nicht genannte Felder bleiben. " +
        "active: false = gesperrt (kommt nicht mehr hinein – das „Ausschalten“), true = wieder offen. " +
        "Code, Benutzername und Passwort ändern nur die Gastgeber im Admin.",
        "{\"id\": 5, \"name\"?, \"people\"?, \"table\"?, \"note\"?, \"active\"?: false}", mutates: true, personal: true);

    /// <summary>
    /// Undo of guest.create; it only needs the id and decides at undo time whether the household
    /// may still go.
    /// </summary>
    public static readonly PluginOperationSpec GuestRemove = new(
        "guest.remove", "Entfernt einen eben angelegten, noch nie benutzten Haushalt (Rückgängig).", "{}", mutates: true, personal: true, internalOnly: true);

    /// <summary>
    /// Undo of guest.update, fed by GuestSnapshot, so it only ever writes name, people, table, note
    /// and active.
    /// </summary>
    public static readonly PluginOperationSpec GuestRestore = new(
        "guest.restore", "Stellt einen Haushalt aus einer Rückgängig-Aufzeichnung wieder her.", "{}", mutates: true, personal: true, internalOnly: true);

    public static readonly PluginOperationSpec PhotoList = new(
        "photo.list",
        "Fotos und Videos der Galerie (personenbezogen – Bilder der Gäste): id, von wem, Album, Status (approved = sichtbar, pending = wartet auf Freigabe, hidden = ausgeblendet), " +
        "Highlight, Bildunterschrift, Aufnahmezeit, Video. Neueste zuerst.",
        "{\"status\"?: \"pending\", \"album_id\"?: 2, \"guest_id\"?: 5, \"featured\"?: true, \"limit\"?: 100}", personal: true);

    public static readonly PluginOperationSpec PhotoRead = new(
        "photo.read", "Ein Foto lesen (personenbezogen): wie photo.list, dazu Stichworte und Personen, Herzen, Kommentare (Zahl) und die Adresse in der Galerie.",
        "{\"id\": 31}", personal: true);

    public static readonly PluginOperationSpec PhotoUpdate = new(
        "photo.update",
        "Ein Foto freigeben, ausblenden oder einordnen (personenbezogen). status: approved (für alle Gäste sichtbar), hidden (ausgeblendet – das „Ausschalten“), pending. " +
        "featured: Highlight. album_id: Album (0 = keins). caption: Bildunterschrift. Löschen nur im Admin.",
        "{\"id\": 31, \"status\"?: \"approved\", \"featured\"?: true, \"album_id\"?: 2, \"caption\"?: \"Der erste Tanz\"}", mutates: true, personal: true);

    /// <summary>
    /// Undo of photo.update; besides the four editable fields its args carry approved_at, so the
    /// approval time comes back too.
    /// </summary>
    public static readonly PluginOperationSpec PhotoRestore = new(
        "photo.restore", "Stellt Status, Highlight, Album und Bildunterschrift eines Fotos wieder her (Rückgängig).", "{}", mutates: true, personal: true, internalOnly: true);

    public static readonly PluginOperationSpec PhotoTag = new(
        "photo.tag",
        "Ein Foto markieren (personenbezogen): wer drauf ist oder ein Stichwort. Ein Name aus den Personen der Haushalte wird eine Person, alles andere ein Stichwort; eins, das es schon gibt, wird wiederverwendet " +
        "(ohne Komma, 2–40 Zeichen).",
        "{\"id\": 31, \"name\": \"Zoe\"}", mutates: true, personal: true);

    public static readonly PluginOperationSpec PhotoUntag = new(
        "photo.untag", "Eine Markierung (Person oder Stichwort) von einem Foto nehmen (personenbezogen).", "{\"id\": 31, \"name\": \"Zoe\"}", mutates: true, personal: true);

    /// <summary>
    /// Undo of photo.tag; its only argument is the id of the mark row that photo.tag created.
    /// </summary>
    public static readonly PluginOperationSpec MarkRemove = new(
        "mark.remove", "Nimmt eine eben gesetzte Markierung wieder ab (Rückgängig).", "{}", mutates: true, personal: true, internalOnly: true);

    /// <summary>
    /// Undo of photo.untag; the mark is set again from photo, tag and who set it, so it gets a new
    /// row id.
    /// </summary>
    public static readonly PluginOperationSpec MarkRestore = new(
        "mark.restore", "Setzt eine abgenommene Markierung wieder (Rückgängig).", "{}", mutates: true, personal: true, internalOnly: true);

    public static readonly PluginOperationSpec CommentList = new(
        "comment.list",
        "Kommentare unter den Fotos (personenbezogen – Worte der Gäste): id, Foto, von wem, Text, Status (visible = sichtbar, pending = wartet auf Freigabe, hidden = ausgeblendet), wann. Neueste zuerst.",
        "{\"status\"?: \"pending\", \"photo_id\"?: 31, \"guest_id\"?: 5, \"limit\"?: 100}", personal: true);

    public static readonly PluginOperationSpec CommentUpdate = new(
        "comment.update",
        "Einen Kommentar freigeben oder ausblenden (personenbezogen). status: visible (für alle sichtbar) oder hidden (ausgeblendet – das „Ausschalten“). Löschen nur im Admin.",
        "{\"id\": 12, \"status\": \"hidden\"}", mutates: true, personal: true);

    /// <summary>
    /// Undo of comment.update, carrying the status the comment had before.
    /// </summary>
    public static readonly PluginOperationSpec CommentRestore = new(
        "comment.restore", "Stellt den Status eines Kommentars wieder her (Rückgängig).", "{}", mutates: true, personal: true, internalOnly: true);

    public static readonly PluginOperationSpec TagList = new(
        "tag.list",
        "Personen und Stichworte, mit denen Fotos markiert sind (personenbezogen – Vornamen der Gäste): id, Name, kind (person oder topic), Zahl der Fotos. " +
        "kind: nur Personen bzw. nur Stichworte.",
        "{\"kind\"?: \"person\"}", personal: true);

    public static readonly PluginOperationSpec TagUpdate = new(
        "tag.update", "Eine Person oder ein Stichwort umbenennen (personenbezogen) – auf allen Fotos zugleich. Zusammenführen und Löschen nur im Admin.", "{\"id\": 7, \"name\": \"Zoe\"}", mutates: true, personal: true);

    /// <summary>
    /// Undo of tag.update, carrying the former name.
    /// </summary>
    public static readonly PluginOperationSpec TagRestore = new(
        "tag.restore", "Gibt einer Person oder einem Stichwort den alten Namen zurück (Rückgängig).", "{}", mutates: true, personal: true, internalOnly: true);

    /// <summary>
    /// Prefix of the admin pages returned as admin_url; GuestUpdateAsync also writes this path as a
    /// literal in its refusal message.
    /// </summary>
    const string AdminRoot = "/admin/p/moments/";
    /// <summary>
    /// Gallery path prefix for gallery_url and cards_url: albums add ?album=, photos /foto/ and
    /// access cards /karten?ids=.
    /// </summary>
    const string B = "/moments";

    /// <summary>
    /// Registers every spec with its handler. The undo specs are registered like the public ones
    /// because the undo steps returned by the handlers name them; internalOnly is a property of the
    /// spec, not of the registration.
    /// </summary>
    public static void Configure(IPluginBuilder b)
    {
        b.Operation(AlbumList, AlbumListAsync);
        b.Operation(AlbumRead, AlbumReadAsync);
        b.Operation(AlbumCreate, AlbumCreateAsync);
        b.Operation(AlbumUpdate, AlbumUpdateAsync);
        b.Operation(AlbumDelete, AlbumDeleteAsync);
        b.Operation(AlbumRemove, AlbumRemoveAsync);
        b.Operation(AlbumRestore, AlbumRestoreAsync);
        b.Operation(AlbumRecreate, AlbumRecreateAsync);

        b.Operation(GuestList, GuestListAsync);
        b.Operation(GuestRead, GuestReadAsync);
        b.Operation(GuestCreate, GuestCreateAsync);
        b.Operation(GuestUpdate, GuestUpdateAsync);
        b.Operation(GuestRemove, GuestRemoveAsync);
        b.Operation(GuestRestore, GuestRestoreAsync);

        b.Operation(PhotoList, PhotoListAsync);
        b.Operation(PhotoRead, PhotoReadAsync);
        b.Operation(PhotoUpdate, PhotoUpdateAsync);
        b.Operation(PhotoRestore, PhotoRestoreAsync);
        b.Operation(PhotoTag, PhotoTagAsync);
        b.Operation(PhotoUntag, PhotoUntagAsync);
        b.Operation(MarkRemove, MarkRemoveAsync);
        b.Operation(MarkRestore, MarkRestoreAsync);

        b.Operation(CommentList, CommentListAsync);
        b.Operation(CommentUpdate, CommentUpdateAsync);
        b.Operation(CommentRestore, CommentRestoreAsync);

        b.Operation(TagList, TagListAsync);
        b.Operation(TagUpdate, TagUpdateAsync);
        b.Operation(TagRestore, TagRestoreAsync);
    }

    // Antwort, Undo-Helfer und Zahlen

    internal static System.Text.Json.Nodes.JsonObject Answer(
        string status, string message, System.Text.Json.Nodes.JsonNode? data = null, System.Text.Json.Nodes.JsonNode? undo = null)
    {
        // Uniform reply of every handler: data and undo are left out entirely when null, so an
        // undoable change can be recognised by the presence of the undo key.
        var result = new System.Text.Json.Nodes.JsonObject { ["status"] = status, ["message"] = message };
        if (data is not null)
        {
            result["data"] = data;
        }

        if (undo is not null)
        {
            result["undo"] = undo;
        }

        return result;
    }

    /// <summary>
    /// An undo step pairs the name of an internalOnly spec with exactly the arguments its handler
    /// in this class reads back.
    /// </summary>
    static System.Text.Json.Nodes.JsonObject Undo(PluginOperationSpec op, System.Text.Json.Nodes.JsonObject args) =>
        new() { ["name"] = op.Name, ["args"] = args };

    static string? Str(System.Text.Json.Nodes.JsonObject o, string key)
    {
        // A missing key gives null (leave the field alone). A string gives itself, and any other
        // scalar such as 5 or true gives its JSON text, e.g. "5". An object or array under the key
        // gives null as well.
        if (o[key] is not System.Text.Json.Nodes.JsonValue v)
        {
            // ein vorhandener null-Wert leert das Feld
            return o.ContainsKey(key) && o[key] is null ? string.Empty : null;
        }

        // TryGetValue<string> fails for numbers and booleans, so ToString supplies their text
        // instead of dropping them.
        return v.TryGetValue<string>(out var s) ? s : v.ToString();
    }

    static long Long(System.Text.Json.Nodes.JsonNode? o, string key)
    {
        // Null args, a non-object or a missing key all give 0, and every handler here treats 0 as
        // "no id", since stored ids are positive.
        if (o is not System.Text.Json.Nodes.JsonObject obj || obj[key] is not System.Text.Json.Nodes.JsonValue v)
        {
            return 0;
        }

        // The numeric types are tried in turn: long first, then int, then a whole-valued double,
        // so 7.0 gives 7 while 7.5 and anything beyond 1e15 fall through to the string test and
        // end as 0.
        if (v.TryGetValue<long>(out var l))
        {
            return l;
        }
        if (v.TryGetValue<int>(out var i))
        {
            return i;
        }
        if (v.TryGetValue<double>(out var d) && d == Math.Floor(d) && Math.Abs(d) < 1e15)
        {
            return (long)d;
        }

        // A string is parsed with the invariant culture and only a leading sign allowed, so "12"
        // gives 12 and "-3" gives -3, while "12.0", " 12" or "1e3" give 0.
        return v.TryGetValue<string>(out var s) && long.TryParse(s, System.Globalization.NumberStyles.AllowLeadingSign,
            System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : 0;
    }

    /// <summary>Ja/Nein – ein echtes JSON-true/false ebenso wie „ja“/„nein“ und 1/0.</summary>
    static bool? Bool(System.Text.Json.Nodes.JsonObject o, string key)
    {
        // A missing key, a JSON null, an object or an array all give null, which callers read as
        // "not given". Strings are trimmed and lowercased, so " JA " gives true, while
        // "vielleicht" gives null rather than false.
        if (o[key] is not System.Text.Json.Nodes.JsonValue v)
        {
            return null;
        }

        if (v.TryGetValue<bool>(out var b))
        {
            return b;
        }

        return v.TryGetValue<string>(out var s) ? s.Trim().ToLowerInvariant() switch
        {
            "true" or "ja" or "yes" or "1" => true,
            "false" or "nein" or "no" or "0" => false,
            _ => null,
        } : null;
    }

    /// <summary>Zahlenlisten – nur ganze positive Zahlen, jede einmal.</summary>
    static List<long> Ids(System.Text.Json.Nodes.JsonObject o, string key)
    {
        // Anything but an array gives an empty list. An element counts only if it reads as a long
        // or int, so [3, 3, "4", -1, 2.5] gives [3], keeping first-seen order.
        if (o[key] is not System.Text.Json.Nodes.JsonArray a)
        {
            return [];
        }

        return a.Select(x => x is System.Text.Json.Nodes.JsonValue v ? (v.TryGetValue<long>(out var l) ? l : v.TryGetValue<int>(out var i) ? i : 0) : 0)
            .Where(x => x > 0).Distinct().ToList();
    }

    /// <summary>
    /// Missing, zero or negative limits fall back to def, and the rest are clamped to 1…max before
    /// the cast. With def 100 and max 1000, limit 5000 gives 1000 and limit -2 gives 100.
    /// </summary>
    static int Limit(System.Text.Json.Nodes.JsonNode? args, int def, int max)
    {
        var n = Long(args, "limit");
        return (int)Math.Clamp(n <= 0 ? def : n, 1, max);
    }

    /// <summary>guests hat immer höchstens einen wahren Wert (ein Album kommt von selbst hinein) – das Setzen räumt die anderen aus.</summary>
    static async Task SetGuestFlagAsync(MomentsStore store, long albumId, CancellationToken ct)
    {
        // Every album is visited, but only those whose flag differs are written. With album 1
        // flagged and albumId 3, album 1 is set to false and album 3 to true. albumId 0 matches no
        // album and so clears the flag everywhere. Only the flag is touched, never any photo.
        foreach (var other in await store.AlbumsAsync(ct))
        {
            var should = other.Id == albumId;
            if (other.Guests != should)
            {
                await store.Albums.UpdateAsync(other.Id, new Dictionary<string, object?> { ["guests"] = should }, ct);
            }
        }
    }

    /// <summary>Das Gäste-Album nimmt auf einen Schlag die Fotos mit, die schon im Haus herumliegen.</summary>
    static async Task<List<long>> MakeGuestAlbumAsync(MomentsStore store, long albumId, CancellationToken ct)
    {
        // The guest photos without an album (GuestId > 0, AlbumId 0) are listed before
        // SetGuestAlbumAsync runs, so the list shows which ones had no album beforehand. The undo
        // steps store it as adopted to tell these apart from photos that were already filed.
        var loose = (await store.PhotosAsync(null, ct))
            .Where(p => p.GuestId > 0 && p.AlbumId == 0).Select(p => p.Id).ToList();
        await store.SetGuestAlbumAsync(albumId, ct);
        return loose;
    }

    // ---------- Alben

    static async Task<System.Text.Json.Nodes.JsonNode?> AlbumListAsync(IPluginContext ctx, System.Text.Json.Nodes.JsonNode? args, CancellationToken ct)
    {
        // A single pass over all photos counts them per AlbumId. Key 0 collects the photos without
        // an album, which appear only in the message, not as an entry.
        var store = new MomentsStore(ctx.Data);
        var counts = (await store.PhotosAsync(null, ct)).GroupBy(p => p.AlbumId).ToDictionary(g => g.Key, g => g.Count());

        var arr = new System.Text.Json.Nodes.JsonArray();
        // position is 1-based in the order AlbumsAsync returns, not the stored sort value.
        var place = 0;
        foreach (var a in await store.AlbumsAsync(ct))
        {
            arr.Add(new System.Text.Json.Nodes.JsonObject
            {
                ["id"] = a.Id, ["name"] = a.Name, ["position"] = ++place, ["guests"] = a.Guests,
                ["photos"] = counts.TryGetValue(a.Id, out var n) ? n : 0,
            });
        }

        // The count of photos without an album is added only when there are some, e.g. "3
        // Album/Alben, 5 Foto(s) ohne Album.".
        return Answer("applied",
            arr.Count + " Album/Alben" + (counts.TryGetValue(0, out var loose) && loose > 0 ? $", {loose} Foto(s) ohne Album." : "."),
            arr);
    }

    static async Task<System.Text.Json.Nodes.JsonNode?> AlbumReadAsync(IPluginContext ctx, System.Text.Json.Nodes.JsonNode? args, CancellationToken ct)
    {
        var store = new MomentsStore(ctx.Data);
        var id = Long(args, "id");
        if (await store.AlbumAsync(id, ct) is not { } a)
        {
            return Answer("failed", "Album nicht gefunden.");
        }

        // Counts are computed in memory from all photos. approved and pending come from the Photo
        // properties, hidden from the raw status string, and videos count across every status.
        var photos = (await store.PhotosAsync(null, ct)).Where(p => p.AlbumId == a.Id).ToList();
        var albums = await store.AlbumsAsync(ct);
        return Answer("applied", $"Album „{a.Name}“.", new System.Text.Json.Nodes.JsonObject
        {
            ["id"] = a.Id, ["name"] = a.Name, ["position"] = albums.ToList().FindIndex(x => x.Id == a.Id) + 1, ["guests"] = a.Guests,
            ["approved"] = photos.Count(p => p.Approved), ["pending"] = photos.Count(p => p.Pending),
            ["hidden"] = photos.Count(p => p.Status == "hidden"), ["videos"] = photos.Count(p => p.IsVideo),
            ["gallery_url"] = B + "?album=" + a.Id.N(), ["admin_url"] = AdminRoot + "albums/" + a.Id.N(),
        });
    }

    static async Task<System.Text.Json.Nodes.JsonNode?> AlbumCreateAsync(IPluginContext ctx, System.Text.Json.Nodes.JsonNode? args, CancellationToken ct)
    {
        if (args is not System.Text.Json.Nodes.JsonObject o)
        {
            return Answer("failed", "Argumente fehlen.");
        }

        // The name is required after M.Line with 60 as its second argument.
        var name = M.Line(Str(o, "name"), 60);
        if (name.Length == 0)
        {
            return Answer("failed", "Bitte einen Namen angeben.");
        }

        var store = new MomentsStore(ctx.Data);
        // Names compare ignoring case, so "fotobox" meets "Fotobox". The existing id comes back
        // with skipped-exists, and there is no undo step because nothing changed.
        if ((await store.AlbumsAsync(ct)).FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase)) is { } taken)
        {
            return Answer("skipped-exists", $"Das Album „{name}“ gibt es schon.",
                new System.Text.Json.Nodes.JsonObject { ["id"] = taken.Id });
        }

        // The current guest album is read before anything is written, so the undo step can hand
        // the flag back to it.
        var before = await store.GuestAlbumAsync(ct);
        var id = await store.AddAlbumAsync(name, ct);
        // Only a true guests value makes the new album the guest album; false or a missing flag
        // leaves the current guest album as it is, and adopted stays empty.
        var adopted = Bool(o, "guests") == true ? await MakeGuestAlbumAsync(store, id, ct) : [];

        // The undo step carries the new id, the previous guest album and the adopted photo ids,
        // which are the three things AlbumRemoveAsync reverses.
        return Answer("applied",
            $"Album „{name}“ angelegt" + (Bool(o, "guests") == true
                ? " – die Gästefotos landen darin" + (adopted.Count > 0 ? $", {adopted.Count} kamen gleich mit." : ".")
                : "."),
            new System.Text.Json.Nodes.JsonObject { ["id"] = id, ["admin_url"] = AdminRoot + "albums/" + id.N() },
            Undo(AlbumRemove, new System.Text.Json.Nodes.JsonObject
            {
                ["id"] = id, ["guest_album"] = before, ["adopted"] = new System.Text.Json.Nodes.JsonArray(adopted.Select(x => (System.Text.Json.Nodes.JsonNode)x).ToArray()),
            }));
    }

    static async Task<System.Text.Json.Nodes.JsonNode?> AlbumUpdateAsync(IPluginContext ctx, System.Text.Json.Nodes.JsonNode? args, CancellationToken ct)
    {
        // id is read before the type check because Long tolerates null args; missing args and a
        // missing or non-positive id get the same message.
        var id = Long(args, "id");
        if (args is not System.Text.Json.Nodes.JsonObject o || id <= 0)
        {
            return Answer("failed", "Bitte die id des Albums angeben (album.list).");
        }

        var store = new MomentsStore(ctx.Data);
        if (await store.AlbumAsync(id, ct) is not { } a)
        {
            return Answer("failed", "Album nicht gefunden.");
        }

        // name stays null when the key is absent, so only a given name is checked. A given name
        // whose cleaned form is empty is refused below.
        var name = Str(o, "name") is { } rawName ? M.Line(rawName, 60) : null;
        if (name is { Length: 0 })
        {
            return Answer("failed", "Ein Album braucht einen Namen.");
        }
        // Uniqueness ignores case and skips the album itself, so renaming "Fotobox" to "FotoBox"
        // is allowed.
        if (name is not null && (await store.AlbumsAsync(ct)).Any(x => x.Id != a.Id && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            return Answer("failed", $"Ein anderes Album heißt schon „{name}“.");
        }

        var guests = Bool(o, "guests");
        // Leaving both fields out is the only way to get skipped. A given name equal to the
        // current one, or a guests value equal to the current flag, still leads to an applied
        // answer whose undo step writes back the same values.
        if (name is null && guests is null)
        {
            return Answer("skipped", "Nichts zu ändern.");
        }

        // The guest album is read before any write, so the undo step records the state before this
        // call.
        var before = await store.GuestAlbumAsync(ct);
        // The row is written only when the cleaned name really differs.
        if (name is not null && name != a.Name)
        {
            await store.Albums.UpdateAsync(a.Id, new Dictionary<string, object?> { ["name"] = name }, ct);
        }
        var adopted = new List<long>();
        // Only a real change of the flag acts: true on the album that already has it, or false on
        // an album that lacks it, writes nothing.
        if (guests == true && !a.Guests)
        {
            adopted = await MakeGuestAlbumAsync(store, a.Id, ct);
        }
        if (guests == false && a.Guests)
        {
            // Passing 0 to SetGuestAlbumAsync is how no album at all becomes the guest album.
            await store.SetGuestAlbumAsync(0, ct);
        }

        // The undo step stores the name before the change, not the new one, together with the
        // earlier guest album and the adopted ids for AlbumRestoreAsync.
        return Answer("applied", $"Album „{name ?? a.Name}“ geändert" + (adopted.Count > 0 ? $", {adopted.Count} Gästefoto(s) kamen hinzu." : "."),
            new System.Text.Json.Nodes.JsonObject { ["id"] = a.Id },
            Undo(AlbumRestore, new System.Text.Json.Nodes.JsonObject
            {
                ["id"] = a.Id, ["name"] = a.Name, ["guest_album"] = before,
                ["adopted"] = new System.Text.Json.Nodes.JsonArray(adopted.Select(x => (System.Text.Json.Nodes.JsonNode)x).ToArray()),
            }));
    }

    static async Task<System.Text.Json.Nodes.JsonNode?> AlbumDeleteAsync(IPluginContext ctx, System.Text.Json.Nodes.JsonNode? args, CancellationToken ct)
    {
        var store = new MomentsStore(ctx.Data);
        if (await store.AlbumAsync(Long(args, "id"), ct) is not { } a)
        {
            return Answer("failed", "Album nicht gefunden.");
        }

        // Die Fotos bleiben in der Galerie (ohne Album).
        var photos = (await store.PhotosAsync(null, ct)).Where(p => p.AlbumId == a.Id).Select(p => p.Id).ToList();
        // The photo ids are collected before DeleteAlbumAsync, so the undo step knows exactly
        // which photos lived in the album.
        await store.DeleteAlbumAsync(a.Id, ct);
        ctx.Log($"Album „{a.Name}“ gelöscht über eine Operation ({photos.Count} Fotos bleiben ohne Album)");

        // The undo step keeps name, sort position and guest flag. The id cannot be kept because
        // AlbumRecreateAsync inserts a new row.
        return Answer("applied", $"Album „{a.Name}“ gelöscht; {photos.Count} Foto(s) bleiben ohne Album.", null,
            Undo(AlbumRecreate, new System.Text.Json.Nodes.JsonObject
            {
                ["name"] = a.Name, ["sort"] = a.Sort, ["guests"] = a.Guests,
                ["photos"] = new System.Text.Json.Nodes.JsonArray(photos.Select(x => (System.Text.Json.Nodes.JsonNode)x).ToArray()),
            }));
    }

    static async Task<System.Text.Json.Nodes.JsonNode?> AlbumRemoveAsync(IPluginContext ctx, System.Text.Json.Nodes.JsonNode? args, CancellationToken ct)
    {
        var store = new MomentsStore(ctx.Data);
        // A vanished album is answered with skipped rather than failed, since the undo may run
        // after other changes.
        if (await store.AlbumAsync(Long(args, "id"), ct) is not { } a)
        {
            return Answer("skipped", "Das Album gibt es nicht mehr.");
        }

        // adopted comes from the create step, and non-object args give an empty set. A photo
        // counts as the album's own unless it was adopted, or unless this is the guest album and
        // the photo is a guest upload. One photo filed here by hand keeps the album, while fresh
        // guest uploads do not.
        var adopted = args is System.Text.Json.Nodes.JsonObject o ? Ids(o, "adopted").ToHashSet() : [];
        // Hat es inzwischen eigene Fotos, bleibt es.
        if ((await store.Photos.QueryAsync(DataQuery.Everything.Eq("album_id", a.Id), ct))
            .Any(r => !adopted.Contains(r.Id) && !(a.Guests && r.Int("guest_id") > 0)))
        {
            // Keeping the album protects photos filed there after creation; album.delete remains
            // available and its undo keeps those photos.
            return Answer("skipped", $"Das Album „{a.Name}“ hat inzwischen eigene Fotos – es bleibt (löschen im Admin oder mit album.delete).");
        }

        // before is the guest album from the create step. It gets the flag back only if this album
        // holds the flag now and the earlier album still exists.
        var before = Long(args, "guest_album");
        var back = a.Guests && before > 0 && (await store.AlbumAsync(before, ct)) is not null;
        if (back)
        {
            // Guest photos that arrived in this album since creation move to the earlier guest
            // album. Adopted ones are left here, since they had no album before the create.
            foreach (var r in await store.Photos.QueryAsync(DataQuery.Everything.Eq("album_id", a.Id).Where("guest_id", DataOp.Gt, 0L), ct))
            {
                if (!adopted.Contains(r.Id))
                {
                    await store.Photos.UpdateAsync(r.Id, new Dictionary<string, object?> { ["album_id"] = before }, ct);
                }
            }
        }

        // The album is deleted before the flag is handed back, so SetGuestFlagAsync no longer
        // finds it among the albums.
        await store.DeleteAlbumAsync(a.Id, ct);
        if (back)
        {
            await SetGuestFlagAsync(store, before, ct);
        }

        return Answer("applied", $"Album „{a.Name}“ entfernt.");
    }

    static async Task<System.Text.Json.Nodes.JsonNode?> AlbumRestoreAsync(IPluginContext ctx, System.Text.Json.Nodes.JsonNode? args, CancellationToken ct)
    {
        if (args is not System.Text.Json.Nodes.JsonObject o)
        {
            return Answer("failed", "Argumente fehlen.");
        }

        var store = new MomentsStore(ctx.Data);
        if (await store.AlbumAsync(Long(o, "id"), ct) is not { } a)
        {
            return Answer("skipped", "Das Album gibt es nicht mehr.");
        }

        // An empty recorded name leaves the current name. A recorded name now held by another
        // album (any case) is not written; the message reports it instead of failing the whole
        // restore.
        var name = M.Line(Str(o, "name"), 60);
        var nameTaken = name.Length > 0 && name != a.Name
            && (await store.AlbumsAsync(ct)).Any(x => x.Id != a.Id && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
        if (name.Length > 0 && name != a.Name && !nameTaken)
        {
            await store.Albums.UpdateAsync(a.Id, new Dictionary<string, object?> { ["name"] = name }, ct);
        }

        // ContainsKey rather than a value test, because 0 is a valid recorded state meaning no
        // guest album, and it must still clear the flag.
        if (o.ContainsKey("guest_album"))
        {
            var before = Long(o, "guest_album");
            // If the recorded guest album was deleted meanwhile, 0 is passed, so no album keeps
            // the flag.
            await SetGuestFlagAsync(store, before > 0 && (await store.AlbumAsync(before, ct)) is not null ? before : 0, ct);
        }
        // Adopted photos return to no album only if they still sit in this album; photos filed
        // elsewhere meanwhile stay where they are.
        foreach (var photoId in Ids(o, "adopted"))
        {
            if (await store.PhotoAsync(photoId, ct) is { } p && p.AlbumId == a.Id)
            {
                await store.Photos.UpdateAsync(p.Id, new Dictionary<string, object?> { ["album_id"] = 0L }, ct);
            }
        }

        return Answer("applied", nameTaken ? $"Album wiederhergestellt – nur der alte Name nicht: „{name}“ heißt inzwischen ein anderes Album." : "Album wiederhergestellt.");
    }

    /// <summary>Das gelöschte Album, seine Fotos und das Gäste-Häkchen kommen zurück (mit neuer id);
    /// zurück wandern nur die Fotos, die noch ohne Album sind.</summary>
    static async Task<System.Text.Json.Nodes.JsonNode?> AlbumRecreateAsync(IPluginContext ctx, System.Text.Json.Nodes.JsonNode? args, CancellationToken ct)
    {
        // Nothing is written when the args are not an object or carry no name.
        if (args is not System.Text.Json.Nodes.JsonObject o)
        {
            return Answer("failed", "Argumente fehlen.");
        }

        var name = M.Line(Str(o, "name"), 60);
        if (name.Length == 0)
        {
            return Answer("failed", "Name fehlt.");
        }

        var store = new MomentsStore(ctx.Data);
        // Recreation is refused while an album of the same name (any case) exists, so running the
        // undo twice does not create twins.
        if ((await store.AlbumsAsync(ct)).Any(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            return Answer("skipped", $"Ein Album „{name}“ gibt es inzwischen wieder.");
        }

        var guests = Bool(o, "guests") == true;
        // The row is inserted with guests false, and the flag is set afterwards through
        // SetGuestFlagAsync, which also clears it on whichever album holds it now; sort falls back
        // to 0 when missing.
        var id = await store.Albums.InsertAsync(new Dictionary<string, object?>
        {
            ["name"] = name, ["sort"] = Long(o, "sort"), ["guests"] = false, ["created"] = DateTime.UtcNow,
        }, ct);
        if (guests)
        {
            await SetGuestFlagAsync(store, id, ct);
        }

        var back = 0;
        // Only photos still without an album come back, and back counts them for the message, so a
        // photo filed into another album meanwhile stays there.
        foreach (var photoId in Ids(o, "photos"))
        {
            if (await store.PhotoAsync(photoId, ct) is { } p && p.AlbumId == 0)
            {
                await store.Photos.UpdateAsync(p.Id, new Dictionary<string, object?> { ["album_id"] = id }, ct);
                back++;
            }
        }

        return Answer("applied", $"Album „{name}“ wieder angelegt (neue id {id}), {back} Foto(s) wieder darin.",
            new System.Text.Json.Nodes.JsonObject { ["id"] = id });
    }

    // ---------- Gäste (hier Haushalte)

    /// <summary>Der Haushalt ohne Code, Login-Name und Passwort – die stehen nur auf der Zugangskarte.</summary>
    static System.Text.Json.Nodes.JsonObject GuestData(Guest g, int photos) => new()
    {
        ["id"] = g.Id, ["name"] = g.Name,
        ["people"] = new System.Text.Json.Nodes.JsonArray(g.PeopleList.Select(x => (System.Text.Json.Nodes.JsonNode)x).ToArray()),
        ["table"] = g.Table, ["active"] = g.Active, ["visits"] = g.Visits, ["last_seen"] = g.LastSeen?.ToString("o"),
        ["photos"] = photos, ["has_login"] = g.Login.Length > 0, ["has_password"] = g.HasPassword,
    };

    /// <summary>Der Haushalt ohne Zugangsdaten – für das Rückgängig-Zurückschreiben.</summary>
    static System.Text.Json.Nodes.JsonObject GuestSnapshot(Guest g) => new()
    {
        ["id"] = g.Id, ["name"] = g.Name, ["people"] = g.People, ["table"] = g.Table,
        ["note"] = g.Note, ["active"] = g.Active,
    };

    /// <summary>
    /// Every field is null when its key is absent, so callers can tell "not given" from "given
    /// empty". people is split with MomentsStore.SplitPeople and joined again with ", " before
    /// M.Clip.
    /// </summary>
    static (string? name, string? people, string? table, string? note, bool? active) GuestValues(System.Text.Json.Nodes.JsonObject o) =>
        (Str(o, "name") is { } rawName ? M.Name(rawName, 120) : null,
            Str(o, "people") is { } rawPeople ? M.Clip(string.Join(", ", MomentsStore.SplitPeople(rawPeople)), 400) : null,
            Str(o, "table") is { } rawTable ? M.Line(rawTable, 60) : null,
            Str(o, "note") is { } rawNote ? M.Clip(rawNote, 2000) : null,
            Bool(o, "active"));

    static async Task<System.Text.Json.Nodes.JsonNode?> GuestListAsync(IPluginContext ctx, System.Text.Json.Nodes.JsonNode? args, CancellationToken ct)
    {
        // Non-object args become an empty object, so every filter reads as absent.
        var o = (args as System.Text.Json.Nodes.JsonObject) ?? [];
        var active = Bool(o, "active");
        // search is lowercased and matched as a substring of name, people and table together.
        // table must match the whole value, ignoring case, so "tisch 3" finds "Tisch 3" but "3"
        // does not.
        var search = (Str(o, "search") ?? "").Trim().ToLowerInvariant();
        var table = (Str(o, "table") ?? "").Trim();

        var store = new MomentsStore(ctx.Data);
        // Photos are grouped by GuestId once for all households instead of one query per
        // household.
        var count = (await store.PhotosAsync(null, ct)).GroupBy(p => p.GuestId).ToDictionary(g => g.Key, g => g.Count());
        var list = (await store.GuestsAsync(ct))
            .Where(g => { if (active is { } want) { return g.Active == want; } return true; })
            .Where(g => table.Length == 0 || string.Equals(g.Table, table, StringComparison.OrdinalIgnoreCase))
            .Where(g => search.Length == 0 || (g.Name + " " + g.People + " " + g.Table).ToLowerInvariant().Contains(search))
            .ToList();

        var arr = new System.Text.Json.Nodes.JsonArray();
        // The message counts every match and how many of them have visited, while the data holds
        // at most limit entries (default 200, up to 1000).
        foreach (var g in list.Take(Limit(args, 200, 1000)))
        {
            arr.Add(GuestData(g, count.TryGetValue(g.Id, out var n) ? n : 0));
        }

        return Answer("applied", $"{list.Count} Haushalt(e), {list.Count(g => g.Visits > 0)} davon schon da gewesen.", arr);
    }

    static async Task<System.Text.Json.Nodes.JsonNode?> GuestReadAsync(IPluginContext ctx, System.Text.Json.Nodes.JsonNode? args, CancellationToken ct)
    {
        var store = new MomentsStore(ctx.Data);
        if (await store.GuestAsync(Long(args, "id"), ct) is not { } g)
        {
            return Answer("failed", "Haushalt nicht gefunden.");
        }

        // Adds the fields shown only for a single household: note, creation time, comment count,
        // whether an account is linked (MemberId > 0), and the admin and card links. Code, login
        // and password stay out, as in GuestData.
        var photos = await store.PhotosOfGuestAsync(g.Id, ct);
        var data = GuestData(g, photos.Count);
        data["note"] = g.Note;
        data["created"] = g.Created?.ToString("o");
        data["comments"] = await store.Comments.CountAsync(DataQuery.Everything.Eq("guest_id", g.Id), ct);
        data["signed_in"] = g.MemberId > 0;
        data["admin_url"] = AdminRoot + "guests/" + g.Id.N();
        data["cards_url"] = B + "/karten?ids=" + g.Id.N();
        return Answer("applied", $"Haushalt „{g.Name}“ (Code und Passwort stehen nur im Admin).", data);
    }

    static async Task<System.Text.Json.Nodes.JsonNode?> GuestCreateAsync(IPluginContext ctx, System.Text.Json.Nodes.JsonNode? args, CancellationToken ct)
    {
        if (args is not System.Text.Json.Nodes.JsonObject o)
        {
            return Answer("failed", "Argumente fehlen.");
        }

        // The active value is ignored, since a new household always starts active.
        var (name, people, table, note, _) = GuestValues(o);
        if (string.IsNullOrEmpty(name))
        {
            return Answer("failed", "Bitte einen Namen angeben (so wird der Haushalt begrüßt).");
        }

        var store = new MomentsStore(ctx.Data);
        // Names are unique ignoring case, so "zoe & fabian" meets "Zoe & Fabian" and returns that
        // id with skipped-exists and no undo step.
        if ((await store.GuestsAsync(ct)).FirstOrDefault(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase)) is { } taken)
        {
            return Answer("skipped-exists", $"Den Haushalt „{name}“ gibt es schon.", new System.Text.Json.Nodes.JsonObject { ["id"] = taken.Id });
        }

        // Called with 0 as id, and its result is used as the new id. Without people, the list is
        // derived from name through SplitPeople, so a people value is always stored.
        var id = await store.SaveGuestAsync(0,
            name: name!,
            people: string.IsNullOrEmpty(people) ? M.Clip(string.Join(", ", MomentsStore.SplitPeople(name!)), 400) : people!,
            table: table ?? "", note: note ?? "", active: true, codeFormat: MomentsSettings.CodeFormat(ctx), ct: ct);

        ctx.Log($"Haushalt „{name}“ angelegt über eine Operation");
        // The undo step holds only the id; GuestRemoveAsync decides at undo time whether removal
        // is still allowed.
        return Answer("applied", $"Haushalt „{name}“ angelegt. Der Zugangscode ist erzeugt – er steht auf der Zugangskarte im Admin, nicht hier.",
            new System.Text.Json.Nodes.JsonObject { ["id"] = id, ["admin_url"] = AdminRoot + "guests/" + id.N(), ["cards_url"] = B + "/karten?ids=" + id.N() },
            Undo(GuestRemove, new System.Text.Json.Nodes.JsonObject { ["id"] = id }));
    }

    static async Task<System.Text.Json.Nodes.JsonNode?> GuestUpdateAsync(IPluginContext ctx, System.Text.Json.Nodes.JsonNode? args, CancellationToken ct)
    {
        // Same order as album.update: Long tolerates null args, so id is read before the type
        // check.
        var id = Long(args, "id");
        if (args is not System.Text.Json.Nodes.JsonObject o || id <= 0)
        {
            return Answer("failed", "Bitte die id des Haushalts angeben (guest.list).");
        }

        var store = new MomentsStore(ctx.Data);
        if (await store.GuestAsync(id, ct) is not { } g)
        {
            return Answer("failed", "Haushalt nicht gefunden.");
        }

        // Die Zugangsdaten kommen ausschließlich von den Gastgebern – wer sie über das Plugin-Protokoll setzen soll, kriegt eine klare Antwort.
        foreach (var forbidden in new[] { "code", "login", "password" })
        {
            // Presence alone refuses, even with a null value. The check runs before any write, so
            // nothing is half-applied.
            if (o.ContainsKey(forbidden))
            {
                return Answer("failed", $"Code, Benutzername und Passwort ändern nur die Gastgeber im Admin (/admin/p/moments/guests/{g.Id.N()}).");
            }
        }

        var (name, people, table, note, active) = GuestValues(o);
        // An explicit empty name is refused, while an absent one keeps the current name.
        if (name is { Length: 0 })
        {
            return Answer("failed", "Ein Haushalt braucht einen Namen.");
        }
        if (name is null && people is null && table is null && note is null && active is null)
        {
            return Answer("skipped", "Nichts zu ändern.");
        }

        // A non-empty people value is taken as is. A present but empty one rebuilds the list by
        // splitting the new or current name, so renaming to "Anna & Ben" with people "" stores
        // names split from "Anna & Ben". An absent one keeps the current list.
        await store.SaveGuestAsync(g.Id,
            name: name ?? g.Name,
            people: people is { Length: > 0 } ? people : people is not null ? M.Clip(string.Join(", ", MomentsStore.SplitPeople(name ?? g.Name)), 400) : g.People,
            table: table ?? g.Table, note: note ?? g.Note, active: active ?? g.Active,
            codeFormat: MomentsSettings.CodeFormat(ctx), ct: ct);

        // Locking a household that has a linked account also drops that account through
        // ctx.Members. g still holds the values from before the save, so MemberId is the link it
        // had.
        if (active == false && g.MemberId > 0)
        {
            await store.DropAccountAsync(ctx.Members, g, ct);
        }

        // The message mentions locking or reopening only when active really flips, judged against
        // g before the save. The undo snapshot is also taken from g, the state before this update.
        return Answer("applied",
            $"Haushalt „{name ?? g.Name}“ geändert" + (active == false && g.Active ? " – gesperrt." : active == true && !g.Active ? " – wieder offen." : "."),
            new System.Text.Json.Nodes.JsonObject { ["id"] = g.Id }, Undo(GuestRestore, GuestSnapshot(g)));
    }

    static async Task<System.Text.Json.Nodes.JsonNode?> GuestRemoveAsync(IPluginContext ctx, System.Text.Json.Nodes.JsonNode? args, CancellationToken ct)
    {
        var store = new MomentsStore(ctx.Data);
        if (await store.GuestAsync(Long(args, "id"), ct) is not { } g)
        {
            return Answer("skipped", "Den Haushalt gibt es nicht mehr.");
        }

        // Ist er erst einmal benutzt worden, fasst die Operation ihn nicht an.
        var touched = g.Visits > 0 || g.MemberId > 0
            || (await store.PhotosOfGuestAsync(g.Id, ct)).Count > 0
            || await store.Comments.CountAsync(DataQuery.Everything.Eq("guest_id", g.Id), ct) > 0;
        // Any visit, linked account, photo or comment counts as use. The conditions are chained
        // with ||, so the store queries stop at the first hit.
        if (touched)
        {
            return Answer("skipped", $"„{g.Name}“ war schon im Gästebereich – entfernen nur im Admin.");
        }

        // EraseGuestAsync runs with photosToo false, and only then is the household row itself
        // deleted.
        await store.EraseGuestAsync(ctx.Files, g.Id, photosToo: false, ct: ct);
        await store.Guests.DeleteAsync(g.Id, ct);
        return Answer("applied", $"Haushalt „{g.Name}“ entfernt.");
    }

    static async Task<System.Text.Json.Nodes.JsonNode?> GuestRestoreAsync(IPluginContext ctx, System.Text.Json.Nodes.JsonNode? args, CancellationToken ct)
    {
        if (args is not System.Text.Json.Nodes.JsonObject o)
        {
            return Answer("failed", "Argumente fehlen.");
        }

        var store = new MomentsStore(ctx.Data);
        if (await store.GuestAsync(Long(o, "id"), ct) is not { } g)
        {
            return Answer("skipped", "Den Haushalt gibt es nicht mehr.");
        }

        // The snapshot passes through GuestValues like any input, so the values are cleaned again.
        // An empty recorded name keeps the current name, and absent fields keep their current
        // values.
        var (name, people, table, note, active) = GuestValues(o);
        await store.SaveGuestAsync(g.Id,
            name: string.IsNullOrEmpty(name) ? g.Name : name,
            people: people ?? g.People, table: table ?? g.Table, note: note ?? g.Note, active: active ?? g.Active,
            codeFormat: MomentsSettings.CodeFormat(ctx), ct: ct);

        // Restoring to inactive drops a linked account the same way guest.update does; nothing
        // here brings a dropped account back.
        if (active == false && g.MemberId > 0)
        {
            await store.DropAccountAsync(ctx.Members, g, ct);
        }

        return Answer("applied", "Haushalt wiederhergestellt.");
    }

    // ---------- Fotos

    static System.Text.Json.Nodes.JsonObject PhotoData(IPluginContext ctx, Photo p, IReadOnlyDictionary<long, Guest> guests) =>
        new()
        {
            ["id"] = p.Id, ["from"] = MomentsPublic.AuthorName(ctx, p.GuestId, guests), ["guest_id"] = p.GuestId > 0 ? p.GuestId : 0,
            ["album_id"] = p.AlbumId, ["status"] = p.Status, ["featured"] = p.Featured, ["caption"] = p.Caption,
            ["taken"] = p.Taken, ["video"] = p.IsVideo, ["file_name"] = p.FileName, ["created"] = p.Created?.ToString("o"),
        };

    static async Task<System.Text.Json.Nodes.JsonNode?> PhotoListAsync(IPluginContext ctx, System.Text.Json.Nodes.JsonNode? args, CancellationToken ct)
    {
        var o = (args as System.Text.Json.Nodes.JsonObject) ?? [];
        // A blank status means no filter; a non-blank one must match Statuses exactly.
        var status = Str(o, "status") is { Length: > 0 } s ? s.Trim() : null;
        if (status != null && !Statuses.Contains(status))
        {
            return Answer("failed", "status ist approved, pending oder hidden.");
        }

        // -1 marks an absent album_id, so album_id 0 can select the photos without an album; a
        // guest_id of 0 or less means any guest.
        var album = o.ContainsKey("album_id") ? Long(o, "album_id") : -1;
        var guest = Long(o, "guest_id");
        var featured = Bool(o, "featured");

        var store = new MomentsStore(ctx.Data);
        var guests = (await store.GuestsAsync(ct)).ToDictionary(g => g.Id);

        // status is filtered by PhotosAsync itself and the other filters run in memory. Order is
        // newest Created first, with the higher id breaking ties.
        var photos = (await store.PhotosAsync(status, ct))
            .Where(p => album < 0 || p.AlbumId == album)
            .Where(p => guest <= 0 || p.GuestId == guest)
            .Where(p => featured is not { } want || p.Featured == want)
            .OrderByDescending(p => p.Created).ThenByDescending(p => p.Id).ToList();

        var arr = new System.Text.Json.Nodes.JsonArray();
        foreach (var p in photos.Take(Limit(args, 100, 1000)))
        {
            arr.Add(PhotoData(ctx, p, guests));
        }

        // When limit cut the list, the message says that only the newest are included.
        return Answer("applied", $"{photos.Count} Foto(s)" + (arr.Count < photos.Count ? $", die neuesten {arr.Count}." : "."), arr);
    }

    static async Task<System.Text.Json.Nodes.JsonNode?> PhotoReadAsync(IPluginContext ctx, System.Text.Json.Nodes.JsonNode? args, CancellationToken ct)
    {
        var store = new MomentsStore(ctx.Data);
        if (await store.PhotoAsync(Long(args, "id"), ct) is not { } p)
        {
            return Answer("failed", "Foto nicht gefunden.");
        }

        var guests = (await store.GuestsAsync(ct)).ToDictionary(g => g.Id);
        var tags = (await store.TagsAsync(ct)).ToDictionary(t => t.Id);
        var data = PhotoData(ctx, p, guests);
        // Marks whose tag no longer exists in TagsAsync are left out instead of breaking the
        // dictionary lookup.
        data["tags"] = new System.Text.Json.Nodes.JsonArray((await store.TagsOfPhotoAsync(p.Id, ct))
            .Where(m => tags.ContainsKey(m.TagId))
            .Select(m => (System.Text.Json.Nodes.JsonNode)new System.Text.Json.Nodes.JsonObject { ["name"] = tags[m.TagId].Name, ["kind"] = tags[m.TagId].Kind }).ToArray());
        // HeartsAsync returns the hearts of all photos keyed by photo id; a photo without an entry
        // has 0.
        data["hearts"] = (await store.HeartsAsync(ct)).TryGetValue(p.Id, out var hearts) ? hearts.Count : 0;
        data["comments"] = (await store.CommentsOfPhotoAsync(p.Id, ct)).Count;
        data["gallery_url"] = B + "/foto/" + p.Id.N();
        data["admin_url"] = AdminRoot + "photos/" + p.Id.N();
        return Answer("applied", "Foto " + p.Id + ".", data);
    }

    static async Task<string?> PhotoValuesAsync(MomentsStore store, System.Text.Json.Nodes.JsonObject o, Dictionary<string, object?> v, CancellationToken ct)
    {
        // Fills v only with keys present in o and returns the first problem as text, or null when
        // every given value is valid. v may already hold status when a later problem is returned,
        // so callers must discard it then. A given status, even an explicit null that Str turns
        // into "", must be valid.
        if (Str(o, "status") is { } status)
        {
            if (!Statuses.Contains(status.Trim()))
            {
                return "status ist approved, pending oder hidden.";
            }
            v["status"] = status.Trim();
        }
        if (Bool(o, "featured") is { } featured)
        {
            v["featured"] = featured;
        }
        // album_id 0 means no album and is accepted without a lookup. A negative id or an unknown
        // album is refused. Because Long reads unreadable values as 0, album_id "x" also clears
        // the album.
        if (o.ContainsKey("album_id"))
        {
            var album = Long(o, "album_id");
            if (album < 0 || (album > 0 && await store.AlbumAsync(album, ct) is null))
            {
                return $"Album {album} gibt es nicht (album.list; 0 = keins).";
            }
            v["album_id"] = album;
        }
        // caption is only written when present; an explicit null reaches M.Line as an empty
        // string.
        if (Str(o, "caption") is { } caption)
        {
            v["caption"] = M.Line(caption, 200);
        }
        return null;
    }

    static async Task ApplyPhotoAsync(MomentsStore store, Photo p, Dictionary<string, object?> v, CancellationToken ct)
    {
        // status is taken out of v because it goes through SetStatusAsync, not the plain row
        // update, and only when it differs from the current status. The other fields are written
        // first in one update. Removing status also changes the caller's dictionary.
        var status = v.Remove("status", out var s) ? (string?)s : null;
        if (v.Count > 0)
        {
            await store.Photos.UpdateAsync(p.Id, v, ct);
        }
        if (status is not null && status != p.Status)
        {
            await store.SetStatusAsync(p, status, ct);
        }
    }

    static async Task<System.Text.Json.Nodes.JsonNode?> PhotoUpdateAsync(IPluginContext ctx, System.Text.Json.Nodes.JsonNode? args, CancellationToken ct)
    {
        var id = Long(args, "id");
        if (args is not System.Text.Json.Nodes.JsonObject o || id <= 0)
        {
            return Answer("failed", "Bitte die id des Fotos angeben (photo.list).");
        }

        var store = new MomentsStore(ctx.Data);
        if (await store.PhotoAsync(id, ct) is not { } p)
        {
            return Answer("failed", "Foto nicht gefunden.");
        }

        var v = new Dictionary<string, object?>();
        if (await PhotoValuesAsync(store, o, v, ct) is { } problem)
        {
            return Answer("failed", problem);
        }
        // No valid value given means no write and no undo step.
        if (v.Count == 0)
        {
            return Answer("skipped", "Nichts zu ändern.");
        }

        await ApplyPhotoAsync(store, p, v, ct);
        // The undo step records all four editable fields, not only the changed ones, because p
        // still holds the values from before ApplyPhotoAsync. approved_at is kept as ISO text, or
        // as an empty string when the photo has no approval time.
        return Answer("applied", $"Foto {p.Id} geändert.", new System.Text.Json.Nodes.JsonObject { ["id"] = p.Id },
            Undo(PhotoRestore, new System.Text.Json.Nodes.JsonObject
            {
                ["id"] = p.Id, ["status"] = p.Status, ["featured"] = p.Featured, ["album_id"] = p.AlbumId, ["caption"] = p.Caption,
                ["approved_at"] = p.ApprovedAt?.ToString("o", System.Globalization.CultureInfo.InvariantCulture) ?? "",
            }));
    }

    static async Task<System.Text.Json.Nodes.JsonNode?> PhotoRestoreAsync(IPluginContext ctx, System.Text.Json.Nodes.JsonNode? args, CancellationToken ct)
    {
        if (args is not System.Text.Json.Nodes.JsonObject o)
        {
            return Answer("failed", "Argumente fehlen.");
        }

        var store = new MomentsStore(ctx.Data);
        if (await store.PhotoAsync(Long(o, "id"), ct) is not { } p)
        {
            return Answer("skipped", "Das Foto gibt es nicht mehr.");
        }

        // Ist das alte Album inzwischen weg, kommt das Foto ohne Album zurück.
        var v = new Dictionary<string, object?>();
        // Any problem in the recorded values leads to a second pass. It drops album_id from the
        // args object itself, reads the rest again and then sets album 0 explicitly.
        if (await PhotoValuesAsync(store, o, v, ct) is not null)
        {
            v.Clear();
            o.Remove("album_id");
            await PhotoValuesAsync(store, o, v, ct);
            v["album_id"] = 0L;
        }
        await ApplyPhotoAsync(store, p, v, ct);

        // approved_at is written after ApplyPhotoAsync, so whatever the status change did to it,
        // the recorded value is written last. The empty string stored for a photo without an
        // approval time fails to parse and writes null.
        if (Str(o, "approved_at") is { } approvedAt)
        {
            // Parsing is invariant and treats a time without an offset as UTC, matching the "o"
            // format in which PhotoUpdateAsync recorded it.
            var parsed = DateTime.TryParse(approvedAt, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var at);
            await store.Photos.UpdateAsync(p.Id, new Dictionary<string, object?> { ["approved_at"] = parsed ? at : null }, ct);
        }
        return Answer("applied", "Foto wiederhergestellt.");
    }

    static async Task<System.Text.Json.Nodes.JsonNode?> PhotoTagAsync(IPluginContext ctx, System.Text.Json.Nodes.JsonNode? args, CancellationToken ct)
    {
        if (args is not System.Text.Json.Nodes.JsonObject o)
        {
            return Answer("failed", "Argumente fehlen.");
        }

        var store = new MomentsStore(ctx.Data);
        if (await store.PhotoAsync(Long(o, "id"), ct) is not { } p)
        {
            return Answer("failed", "Foto nicht gefunden (photo.list).");
        }

        var name = M.Name(Str(o, "name"), 40);
        if (name.Length < 2)
        {
            return Answer("failed", "Bitte einen Namen oder ein Stichwort angeben (2–40 Zeichen, ohne Komma).");
        }

        // An existing tag of either kind is reused by name first; only a new name is compared with
        // the people of all households.
        var tag = await store.TagByNameAsync(name, ct);
        if (tag is null)
        {
            // The match ignores case, but the household's spelling is stored, so "zoe" becomes the
            // person "Zoe" when a household lists Zoe. Without a match the name becomes a topic.
            var person = (await store.GuestsAsync(ct)).SelectMany(g => g.PeopleList)
                .FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            tag = await store.EnsureTagAsync(person ?? name, person is null ? "topic" : "person", ct);
        }

        var marks = await store.TagsOfPhotoAsync(p.Id, ct);
        // Tagging twice returns skipped-exists, with no second mark and no undo step.
        if (marks.Any(m => m.TagId == tag.Id))
        {
            return Answer("skipped-exists", $"Foto {p.Id} ist schon mit „{tag.Name}“ markiert.");
        }
        // A photo holds at most 30 marks, so the 31st is refused before anything is written.
        if (marks.Count >= 30)
        {
            return Answer("failed", "Das Foto hat schon 30 Markierungen.");
        }

        await store.AddTagAsync(p.Id, tag.Id, 0, ct);
        // The marks are read again to learn the id of the new mark row, which the undo step needs
        // in order to remove exactly that mark.
        var mark = (await store.TagsOfPhotoAsync(p.Id, ct)).First(m => m.TagId == tag.Id);
        return Answer("applied", $"Foto {p.Id} mit „{tag.Name}“ markiert ({(tag.Kind == "person" ? "Person" : "Stichwort")}).",
            new System.Text.Json.Nodes.JsonObject { ["id"] = p.Id, ["tag_id"] = tag.Id },
            Undo(MarkRemove, new System.Text.Json.Nodes.JsonObject { ["mark"] = mark.Id }));
    }

    static async Task<System.Text.Json.Nodes.JsonNode?> PhotoUntagAsync(IPluginContext ctx, System.Text.Json.Nodes.JsonNode? args, CancellationToken ct)
    {
        if (args is not System.Text.Json.Nodes.JsonObject o)
        {
            return Answer("failed", "Argumente fehlen.");
        }

        var store = new MomentsStore(ctx.Data);
        if (await store.PhotoAsync(Long(o, "id"), ct) is not { } p)
        {
            return Answer("failed", "Foto nicht gefunden (photo.list).");
        }

        var name = M.Name(Str(o, "name"), 40);
        // A name with no tag is answered with skipped rather than failed, like a photo that does
        // not carry the tag.
        if (await store.TagByNameAsync(name, ct) is not { } tag)
        {
            return Answer("skipped", "Diese Person bzw. dieses Stichwort gibt es nicht (tag.list).");
        }

        var marks = await store.TagsOfPhotoAsync(p.Id, ct);
        if (marks.FirstOrDefault(m => m.TagId == tag.Id) is not { } mark)
        {
            return Answer("skipped", $"Foto {p.Id} ist nicht mit „{tag.Name}“ markiert.");
        }

        await store.PhotoTags.DeleteAsync(mark.Id, ct);
        // The undo step stores photo, tag and the mark's By value, since the mark row is deleted
        // and comes back with a new id.
        return Answer("applied", $"„{tag.Name}“ von Foto {p.Id} genommen.",
            new System.Text.Json.Nodes.JsonObject { ["id"] = p.Id },
            Undo(MarkRestore, new System.Text.Json.Nodes.JsonObject { ["photo_id"] = p.Id, ["tag_id"] = tag.Id, ["by"] = mark.By }));
    }

    static async Task<System.Text.Json.Nodes.JsonNode?> MarkRemoveAsync(IPluginContext ctx, System.Text.Json.Nodes.JsonNode? args, CancellationToken ct)
    {
        var store = new MomentsStore(ctx.Data);
        // A result of 0 from DeleteAsync is reported as an already removed mark.
        return await store.PhotoTags.DeleteAsync(Long(args, "mark"), ct) > 0
            ? Answer("applied", "Markierung entfernt.") : Answer("skipped", "Die Markierung gibt es nicht mehr.");
    }

    static async Task<System.Text.Json.Nodes.JsonNode?> MarkRestoreAsync(IPluginContext ctx, System.Text.Json.Nodes.JsonNode? args, CancellationToken ct)
    {
        var store = new MomentsStore(ctx.Data);
        // Both the photo and the tag must still exist; tag_id or photo_id read as 0 when missing,
        // which no lookup here is meant to find.
        if (await store.PhotoAsync(Long(args, "photo_id"), ct) is not { } p ||
            await store.TagAsync(Long(args, "tag_id"), ct) is not { } tag)
        {
            return Answer("skipped", "Foto oder Stichwort gibt es nicht mehr.");
        }
        // A false result from AddTagAsync is answered as "already there", and the recorded By
        // value is passed on unchanged.
        return await store.AddTagAsync(p.Id, tag.Id, Long(args, "by"), ct)
            ? Answer("applied", "Markierung wieder gesetzt.") : Answer("skipped", "Die Markierung ist schon da.");
    }

    // ---------- Kommentare

    static async Task<System.Text.Json.Nodes.JsonNode?> CommentListAsync(IPluginContext ctx, System.Text.Json.Nodes.JsonNode? args, CancellationToken ct)
    {
        var o = (args as System.Text.Json.Nodes.JsonObject) ?? [];
        var status = Str(o, "status") is { Length: > 0 } s ? s.Trim() : null;
        if (status != null && !CommentStatuses.Contains(status))
        {
            return Answer("failed", "status ist visible, pending oder hidden.");
        }

        // Unlike photo.list, filtering and ordering run in the store query: newest created first,
        // ties broken by the higher id, then optional equality filters for status, photo and
        // guest.
        var query = DataQuery.Everything.OrderBy("created", descending: true).OrderBy("id", descending: true);
        if (status != null)
        {
            query = query.Eq("status", status);
        }
        // A photo_id or guest_id of 0 or less, or an unreadable one, adds no filter.
        if (Long(o, "photo_id") is var pid && pid > 0)
        {
            query = query.Eq("photo_id", pid);
        }
        if (Long(o, "guest_id") is var gid && gid > 0)
        {
            query = query.Eq("guest_id", gid);
        }

        var store = new MomentsStore(ctx.Data);
        var guests = (await store.GuestsAsync(ct)).ToDictionary(g => g.Id);
        var rows = await store.Comments.QueryAsync(query, ct);
        var arr = new System.Text.Json.Nodes.JsonArray();
        foreach (var c in rows.Take(Limit(args, 100, 1000)))
        {
            // guest_id is never reported below 0, while from comes from MomentsPublic.AuthorName
            // with the raw id.
            arr.Add(new System.Text.Json.Nodes.JsonObject
            {
                ["id"] = c.Id, ["photo_id"] = c.Int("photo_id"), ["from"] = MomentsPublic.AuthorName(ctx, c.Int("guest_id"), guests),
                ["guest_id"] = Math.Max(0, c.Int("guest_id")), ["text"] = c.Text("text"), ["status"] = c.Text("status"),
                ["created"] = c.Timestamp("created")?.ToString("o"),
            });
        }

        return Answer("applied", $"{rows.Count} Kommentar(e)" + (arr.Count < rows.Count ? $", die neuesten {arr.Count}." : "."), arr);
    }

    static async Task<System.Text.Json.Nodes.JsonNode?> CommentUpdateAsync(IPluginContext ctx, System.Text.Json.Nodes.JsonNode? args, CancellationToken ct)
    {
        if (args is not System.Text.Json.Nodes.JsonObject o)
        {
            return Answer("failed", "Argumente fehlen.");
        }

        var store = new MomentsStore(ctx.Data);
        if (await store.CommentAsync(Long(o, "id"), ct) is not { } c)
        {
            return Answer("failed", "Kommentar nicht gefunden (comment.list).");
        }

        // Only visible and hidden are accepted, so pending cannot be set here; a missing status
        // reads as "" and fails.
        var status = (Str(o, "status") ?? "").Trim();
        if (status is not ("visible" or "hidden"))
        {
            return Answer("failed", "status ist visible oder hidden.");
        }
        // An unchanged status is skipped, and no undo step is returned.
        if (status == c.Status)
        {
            return Answer("skipped", "Der Kommentar ist schon " + (status == "visible" ? "sichtbar." : "ausgeblendet."));
        }

        await store.Comments.UpdateAsync(c.Id, new Dictionary<string, object?> { ["status"] = status }, ct);
        // The undo step keeps the old status, which may be pending, so comment.restore can put a
        // comment back into the queue.
        return Answer("applied", $"Kommentar {c.Id}" + (status == "visible" ? " ist sichtbar." : " ist ausgeblendet."),
            new System.Text.Json.Nodes.JsonObject { ["id"] = c.Id }, Undo(CommentRestore, new System.Text.Json.Nodes.JsonObject { ["id"] = c.Id, ["status"] = c.Status }));
    }

    static async Task<System.Text.Json.Nodes.JsonNode?> CommentRestoreAsync(IPluginContext ctx, System.Text.Json.Nodes.JsonNode? args, CancellationToken ct)
    {
        if (args is not System.Text.Json.Nodes.JsonObject o)
        {
            return Answer("failed", "Argumente fehlen.");
        }

        var store = new MomentsStore(ctx.Data);
        if (await store.CommentAsync(Long(o, "id"), ct) is not { } c)
        {
            return Answer("skipped", "Den Kommentar gibt es nicht mehr.");
        }

        // All three statuses are accepted, so a recorded pending comes back as pending.
        var status = (Str(o, "status") ?? "").Trim();
        if (!CommentStatuses.Contains(status))
        {
            return Answer("failed", "status fehlt.");
        }

        await store.Comments.UpdateAsync(c.Id, new Dictionary<string, object?> { ["status"] = status }, ct);
        return Answer("applied", "Kommentar wiederhergestellt.");
    }

    // ---------- Markierungen

    static async Task<System.Text.Json.Nodes.JsonNode?> TagListAsync(IPluginContext ctx, System.Text.Json.Nodes.JsonNode? args, CancellationToken ct)
    {
        // args may be null or not an object here; kind must be person, topic, or absent or blank.
        var o = args as System.Text.Json.Nodes.JsonObject;
        var kind = o is not null && Str(o, "kind") is { Length: > 0 } s ? s.Trim() : null;
        if (kind is not (null or "person" or "topic"))
        {
            return Answer("failed", "kind ist person oder topic.");
        }

        var store = new MomentsStore(ctx.Data);
        // Photo counts come from all mark rows grouped by tag id, so a tag without marks shows 0.
        var counts = (await store.PhotoTagsAsync(ct)).GroupBy(m => m.TagId).ToDictionary(g => g.Key, g => g.Count());
        var arr = new System.Text.Json.Nodes.JsonArray();
        foreach (var t in (await store.TagsAsync(ct)).Where(t => kind == null || t.Kind == kind))
        {
            arr.Add(new System.Text.Json.Nodes.JsonObject
                { ["id"] = t.Id, ["name"] = t.Name, ["kind"] = t.Kind, ["photos"] = counts.TryGetValue(t.Id, out var n) ? n : 0 });
        }

        return Answer("applied", $"{arr.Count} Person(en)/Stichwort(e).", arr);
    }

    static async Task<System.Text.Json.Nodes.JsonNode?> TagUpdateAsync(IPluginContext ctx, System.Text.Json.Nodes.JsonNode? args, CancellationToken ct)
    {
        if (args is not System.Text.Json.Nodes.JsonObject o)
        {
            return Answer("failed", "Argumente fehlen.");
        }

        var store = new MomentsStore(ctx.Data);
        if (await store.TagAsync(Long(o, "id"), ct) is not { } t)
        {
            return Answer("failed", "Nicht gefunden (tag.list).");
        }

        var name = M.Name(Str(o, "name"), 40);
        if (name.Length < 2)
        {
            return Answer("failed", "Bitte einen Namen angeben (2–40 Zeichen, ohne Komma).");
        }
        // Names are compared exactly, so a change only in case, e.g. "zoe" to "Zoe", is not
        // skipped; TagByNameAsync may then return this same tag, which the id test below lets
        // through.
        if (name == t.Name)
        {
            return Answer("skipped", "Heißt schon so.");
        }
        // Another tag already carrying the new name blocks the rename, since merging two tags is
        // left to the admin.
        if (await store.TagByNameAsync(name, ct) is { } other && other.Id != t.Id)
        {
            return Answer("failed", $"„{other.Name}“ gibt es schon (id {other.Id}) – zusammenführen nur im Admin.");
        }

        // Only the tag row changes; marks refer to it by TagId, so every photo carrying it shows
        // the new name at once.
        await store.Tags.UpdateAsync(t.Id, new Dictionary<string, object?> { ["name"] = name }, ct);
        return Answer("applied", $"„{t.Name}“ heißt jetzt „{name}“.",
            new System.Text.Json.Nodes.JsonObject { ["id"] = t.Id }, Undo(TagRestore, new System.Text.Json.Nodes.JsonObject { ["id"] = t.Id, ["name"] = t.Name }));
    }

    static async Task<System.Text.Json.Nodes.JsonNode?> TagRestoreAsync(IPluginContext ctx, System.Text.Json.Nodes.JsonNode? args, CancellationToken ct)
    {
        if (args is not System.Text.Json.Nodes.JsonObject o)
        {
            return Answer("failed", "Argumente fehlen.");
        }

        var store = new MomentsStore(ctx.Data);
        if (await store.TagAsync(Long(o, "id"), ct) is not { } t)
        {
            return Answer("skipped", "Gibt es nicht mehr.");
        }

        // The old name is cleaned again through M.Name. If it is empty or now belongs to another
        // tag, the restore is skipped and the current name stays.
        var name = M.Name(Str(o, "name"), 40);
        if (name.Length == 0 || (await store.TagByNameAsync(name, ct) is { } other && other.Id != t.Id))
        {
            return Answer("skipped", "Der alte Name ist inzwischen vergeben.");
        }
        await store.Tags.UpdateAsync(t.Id, new Dictionary<string, object?> { ["name"] = name }, ct);
        return Answer("applied", "Alter Name wiederhergestellt.");
    }
}
