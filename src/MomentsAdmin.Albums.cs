/*
 * Serves the album admin route: a POST runs the action named in the request and answers with a
 * redirect back to this route, adding a message and an error flag when it refuses. Any other
 * request, or a POST whose action or id is not accepted, renders the page instead. One
 * MomentsStore over the context's data serves both paths. The page lists albums in store order
 * with photo counts and row controls, then offers a form that creates an album and can make it the
 * guest album.
 */
using System.Globalization;

namespace NorreRo.Plugin.Moments;

public static partial class MomentsAdmin
{
    /// <summary>Route /admin/p/moments/albums.</summary>
    public static async Task<PluginResult> AlbumsAsync(IPluginContext ctx, CancellationToken ct)
    {
        var store = new MomentsStore(ctx.Data);

        if (ctx.Request.IsPost)
        {
            // The id must be plain digits. A sign, spaces or text fail under NumberStyles.None and
            // give 0, so "-3" becomes 0, which the id-based cases below treat as no selection.
            long id = long.TryParse(ctx.Request.F("id"), NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 0;
            switch (ctx.Request.Action)
            {
                case "up": case "down":
                    if (id > 0) { await store.MoveAlbumAsync(id, ctx.Request.Action == "up" ? -1 : 1, ct); return PluginResult.Redirect("/admin/p/moments/albums"); }
                    break;
                case "guests":
                    if (id > 0)
                    {
                        // The returned count is added to the confirmation only when it is above
                        // zero.
                        int moved = await store.SetGuestAlbumAsync(id, ct);
                        return PluginResult.Redirect("/admin/p/moments/albums", $"{ctx.T("moments.albums.guestsHere")}{(moved > 0 ? " " + M.Count(ctx, moved, "moments.albums.adoptedLoose.") : "")}");
                    }
                    break;
                case "noguests":
                    // Id 0 selects no album here, and the returned count is not used.
                    await store.SetGuestAlbumAsync(0, ct);
                    return PluginResult.Redirect("/admin/p/moments/albums", ctx.T("moments.albums.guestsNowhere"));
                case "add":
                    var name = M.Line(ctx.Request.F("name"), 60);
                    if (name.Length == 0) return PluginResult.Redirect("/admin/p/moments/albums", ctx.T("moments.err.name"), true);
                    // Names are compared ignoring case under the current culture, so "Summer" is
                    // refused when "summer" already exists.
                    if ((await store.AlbumsAsync(ct)).Any(a => a.Name.Equals(name, StringComparison.CurrentCultureIgnoreCase)))
                        return PluginResult.Redirect("/admin/p/moments/albums", ctx.T("moments.albums.exists"), true);
                    long newId = await store.AddAlbumAsync(name, ct);
                    // Only these three values count as checked, and an absent field means no.
                    bool wantGuests = ctx.Request.F("guests") is "true" or "on" or "1";
                    int adopted = wantGuests ? await store.SetGuestAlbumAsync(newId, ct) : 0;
                    return PluginResult.Redirect("/admin/p/moments/albums", $"{ctx.T("moments.albums.created", name)}{(adopted > 0 ? " " + M.Count(ctx, adopted, "moments.albums.adoptedGuest.") : "")}");
            }
        }

        var albums = await store.AlbumsAsync(ct);
        var photos = await store.PhotosAsync(null, ct);
        // AlbumId 0 marks photos with no album. For example, photos in albums 0, 0 and 5 give
        // {0:2, 5:1}, so loose is 2 and any album missing from the map shows 0.
        var count = photos.GroupBy(p => p.AlbumId).ToDictionary(g => g.Key, g => g.Count());
        int loose = count.TryGetValue(0, out var n0) ? n0 : 0;

        // Row i gets up only when i > 0 and down only before the last row, so with three albums
        // the first row shows only down and the last only up. A guest album gets a change link
        // when other albums exist, or the only-guest note when it is alone, and every other row
        // gets make-guest. The new-album checkbox starts checked only when albums exist and none
        // of them is the guest album.
        var body = Ui.Stack(new UiNode[]
        {
            Ui.PageHead(ctx.T("moments.albums.intro"), ctx.T("moments.albums"), new[] { Ui.Button(ctx.T("moments.uploadPhotos"), "/moments/hochladen", UiButtonKind.Primary, "ti-camera-plus") with { NewTab = true } }),
            Ui.Table(new[] { Ui.Column(ctx.T("moments.album")), Ui.Column(ctx.T("moments.photos"), numeric: true), Ui.Column(ctx.T("moments.albums.guestPhotos")), Ui.Column("", false, true) },
                albums.Select((a, i) => Ui.RowFor(a.Name, Ui.Link(a.Name, "/admin/p/moments/albums/" + a.Id),
                    count.TryGetValue(a.Id, out var c) ? c.ToString() : "0",
                    a.Guests ? Ui.Muted(ctx.T("moments.albums.landHere")) : "",
                    Ui.Inline(
                        i > 0 ? Act(ctx.T("moments.albums.up"), new() { ["action"] = "up", ["id"] = a.Id.ToString() }, UiButtonKind.Secondary, null, "ti-arrow-up") : null,
                        i < albums.Count - 1 ? Act(ctx.T("moments.albums.down"), new() { ["action"] = "down", ["id"] = a.Id.ToString() }, UiButtonKind.Secondary, null, "ti-arrow-down") : null,
                        (a.Guests && albums.Count > 1) ? Ui.Button(ctx.T("moments.albums.changeGuest"), $"/admin/p/moments/albums#adopt-{a.Id}", UiButtonKind.Secondary, "ti-camera-share") : null,
                        !a.Guests ? Act(ctx.T("moments.albums.guestAlbum"), new() { ["action"] = "guests", ["id"] = a.Id.ToString() }, UiButtonKind.Secondary) : null,
                        (albums.Count == 1 && a.Guests) ? Ui.Muted(ctx.T("moments.albums.onlyGuest")) : null))),
                empty: ctx.T("moments.albums.empty")),
            loose > 0 && albums.Count > 0 ? Ui.Muted(M.Count(ctx, loose, "moments.albums.loose.")) : null,
            // If no album was marked as the guest album (not typical, but possible), that is now an explicit action.
            albums.Any(a => a.Guests) ? Ui.Inline(Act(ctx.T("moments.albums.noGuestAlbum"), new() { ["action"] = "noguests" }, UiButtonKind.Secondary, null, "ti-users-minus")) : null,
            Ui.Card(ctx.T("moments.albums.new"), Ui.Form(
                Ui.Hidden("action", "add"),
                Ui.Input("name", ctx.T("moments.name"), "") with { Required = true, MaxLength = 60, Placeholder = ctx.T("moments.albums.namePlaceholder") },
                Ui.Checkbox("guests", ctx.T("moments.albums.guestsBox"), albums.Count > 0 && albums.All(a => !a.Guests)),
                Ui.FormActions(Ui.Submit(ctx.T("moments.create"), UiButtonKind.Primary)))),
        });

        return PluginResult.Page(body, ctx.T("moments.albums"));
    }
}
