/*
 * Shows and handles the admin page for a single album, looked up from the request. A POST runs one
 * action and always ends in a redirect back to a page: "save" renames the album, "adopt" moves
 * photos with AlbumId 0 into it, and "delete" removes it. Any other request, including a POST with
 * an unknown action, falls through to render the page. The page lists this album's photos and
 * offers adopt buttons based on the photos that have no album.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace NorreRo.Plugin.Moments;

/// <summary>One album's admin page: rename it, adopt photos without an album, delete it.</summary>
public static partial class MomentsAdmin
{
    public static async Task<PluginResult> AlbumAsync(IPluginContext ctx, CancellationToken ct)
    {
        var store = new MomentsStore(ctx.Data);
        var album = await store.AlbumAsync(Id(ctx), ct);
        // A missing album stops both the actions and the page.
        if (album == null) return PluginResult.NotFound();
        var back = "/admin/p/moments/albums/" + album.Id;

        // Each handled case returns, so an unrecognised action falls out of the switch and renders
        // the page as a GET would.
        if (ctx.Request.IsPost)
            switch (ctx.Request.Action)
            {
                case "save":
                    var name = M.Line(ctx.Request.F("name"), 60);
                    // Trimming and limiting by M.Line can leave nothing, so a blank name is
                    // rejected before the duplicate check.
                    if (name.Length == 0) return PluginResult.Redirect(back, ctx.T("moments.err.name"), true);
                    // The album itself is skipped, so changing only the case of its own name
                    // passes, while "party" is refused if another album is named "Party".
                    if ((await store.AlbumsAsync(ct)).Any(a => a.Id != album.Id && string.Equals(a.Name, name,
                            StringComparison.OrdinalIgnoreCase)))
                        return PluginResult.Redirect(back, ctx.T("moments.albums.exists"), true);
                    await store.Albums.UpdateAsync(album.Id, new() { ["name"] = name }, ct);
                    return PluginResult.Redirect(back, ctx.T("moments.saved"));
                case "adopt":
                    var who = ctx.Request.F("who");
                    // AlbumId 0 marks a photo with no album. "gaeste" keeps photos with GuestId >
                    // 0, "gastgeber" keeps GuestId 0, and any other value, including the empty
                    // string from the adopt-all button, keeps them all.
                    var adopted = (await store.PhotosAsync(null, ct)).Where(p => p.AlbumId == 0)
                        .Where(p => who == "gaeste" ? p.GuestId > 0 : who == "gastgeber" ? p.GuestId == 0 : true).ToList();
                    // Each photo is updated on its own. If cancellation stops the loop partway,
                    // the photos already updated stay moved.
                    foreach (var p in adopted) await store.Photos.UpdateAsync(p.Id, new() { ["album_id"] = album.Id }, ct);
                    return PluginResult.Redirect(back, M.Count(ctx, adopted.Count, "moments.album.adopted."));
                case "delete":
                    await store.DeleteAlbumAsync(album.Id, ct);
                    return PluginResult.Redirect("/admin/p/moments/albums", ctx.T("moments.album.deleted", album.Name));
            }

        // One fetch serves both this album's list and the list of photos without an album.
        var all = await store.PhotosAsync(null, ct);
        // Taken is compared as a string with ordinal order, not as a parsed date.
        var photos = all.Where(p => p.AlbumId == album.Id).OrderBy(p => p.Taken, StringComparer.Ordinal).ToList();
        var loose = all.Where(p => p.AlbumId == 0).ToList();

        return PluginResult.Page(Ui.Stack(
                Ui.PageHead(M.Count(ctx, photos.Count, "moments.count.photo.")
                        + (album.Guests ? " · " + ctx.T("moments.album.guestsLand") : ""),
                    album.Name,
                    Ui.Button(ctx.T("moments.album.viewInGallery"), "/moments?album=" + album.Id, UiButtonKind.Soft,
                        "ti-external-link") with { NewTab = true },
                    Ui.Button(ctx.T("moments.album.uploadHere"), "/moments/hochladen?album=" + album.Id,
                        UiButtonKind.Primary, "ti-camera-plus") with { NewTab = true }),
                Ui.Columns(new UiNode[] {
                        Ui.Card(ctx.T("moments.album"), Ui.Form(Ui.Hidden("action", "save"),
                            Ui.Input("name", ctx.T("moments.name"), album.Name) with { Required = true, MaxLength = 60 },
                            Ui.FormActions(Ui.Submit(ctx.T("moments.save"))))),
                        Ui.Card(ctx.T("moments.photos") + " (" + photos.Count + ")", photos.Count > 0
                            ? Ui.Grid(90, photos.Take(24).Select(p => Ui.Img(Thumb(p.Id), p.FileName, 90)).ToArray())
                            : Ui.Muted(ctx.T("moments.noneYet"))) },
                    new UiNode[] {
                        loose.Count > 0 ? Ui.Card(ctx.T("moments.album.loose") + " (" + loose.Count + ")",
                            Ui.Muted(ctx.T("moments.album.looseNote")),
                            Ui.Inline(Act(M.Count(ctx, loose.Count, "moments.album.adoptAll."),
                                new() { ["action"] = "adopt", ["who"] = "" }, UiButtonKind.Soft, null, "ti-arrow-bar-to-down"),
                                loose.Any(p => p.GuestId > 0) && loose.Any(p => p.GuestId == 0)
                                    ? Act(ctx.T("moments.album.adoptGuests"), new() { ["action"] = "adopt", ["who"] = "gaeste" }, UiButtonKind.Soft, null, "ti-users") : null,
                                loose.Any(p => p.GuestId > 0) && loose.Any(p => p.GuestId == 0)
                                    ? Act(ctx.T("moments.album.adoptHosts"), new() { ["action"] = "adopt", ["who"] = "gastgeber" }, UiButtonKind.Soft, null, "ti-heart") : null)) : null,
                        Ui.Card(ctx.T("moments.delete"), Ui.Muted(ctx.T("moments.album.deleteNote")),
                            Act(ctx.T("moments.album.deleteButton"), new() { ["action"] = "delete" }, UiButtonKind.Danger, ctx.T("moments.album.deleteConfirm", album.Name), "ti-trash")) })),
            album.Name);
    }
}
