/*
 * Handles every admin request for one uploaded photo or video. It loads the item, then checks
 * posted actions in a fixed order: delete, PhotoActionAsync, video poster, comment moderation,
 * save. Each handled action ends in a redirect, and only a request that none of them answers
 * builds the page. The page shows a preview or player, an edit form, file details with the guests
 * who hearted the item, a comment table and a delete card. All reads and writes go through one
 * MomentsStore built over ctx.Data for this request.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NorreRo.Plugin;

namespace NorreRo.Plugin.Moments;

/// <summary>
/// Admin area of Moments (mounted under <c>/admin/p/moments</c>).
/// </summary>
public static partial class MomentsAdmin
{
    // ---------------------------------------------------------------- photos

    /// <summary>
    /// One photo: a preview, caption/tags/album/taken/status/featured, comments
    /// and delete.
    /// </summary>
    public static async Task<PluginResult> PhotoAsync(IPluginContext ctx, CancellationToken ct)
    {
        // A new store is made on each call, so nothing carries over between requests except what
        // ctx.Data persists.
        var store = new MomentsStore(ctx.Data);
        var photo = await store.PhotoAsync(Id(ctx), ct);
        // Ends with not found before any posted action is looked at, so actions aimed at a missing
        // item change nothing.
        if (photo is null) return PluginResult.NotFound();
        // Every action that keeps the item redirects here, for example id 42 gives
        // /admin/p/moments/photos/42, so the browser reloads the page with a GET instead of
        // re-posting.
        var back = "/admin/p/moments/photos/" + photo.Id;

        // DELETE — photo + its files.
        if (ctx.Request.IsPost && ctx.Request.Action == "delete")
        {
            // Delete is checked before every other action and passes ctx.Files so the store can
            // remove the stored files along with the record.
            await store.DeletePhotoAsync(ctx.Files, photo, ct);
            // Goes to the list rather than to back, because the item page would now answer not
            // found. The third argument is false here as in the other success redirects; only the
            // poster failure passes true.
            return PluginResult.Redirect("/admin/p/moments/photos", ctx.T("moments.flash.deleted"), false);
        }

        // A non-null result ends the request, and because this runs before the poster, comment and
        // save checks, any action it answers never reaches them.
        var quick = await PhotoActionAsync(ctx, store, back, ct);
        if (quick != null) return quick;

        // POST poster: set a new video poster.
        if (ctx.Request.IsPost && ctx.Request.Action == "poster" && photo.IsVideo)
        {
            // Reached only for videos; a poster post on a photo matches nothing below and just
            // renders the page.
            var set = await MomentsVideo.SetPosterAsync(ctx, store, photo, ct);
            return set
                ? PluginResult.Redirect(back, ctx.T("moments.video.posterSaved"), false)
                : PluginResult.Redirect(back, ctx.T("moments.video.posterFailed"), true);
        }

        // Comment actions (hide/show/delete) come from the photo page, where
        // the comments are actually visible.
        var moderated = ctx.Request.IsPost
                        && ctx.Request.Action is "hidecomment" or "showcomment" or "deletecomment"
                        && long.TryParse(ctx.Request.F("comment"), out var cmtId)
                    ? await store.CommentAsync(cmtId, ct) : null;
        // The lookup runs only for a post with one of the three actions and a comment id that
        // parses as a long. Checking PhotoId keeps this page from moderating a comment that
        // belongs to another item; a mismatch or unknown id falls through to rendering.
        if (moderated != null && moderated.PhotoId == photo.Id)
        {
            // Deleting removes the comment row, while hide and show only set its status, to hidden
            // for hidecomment and visible for showcomment.
            if (ctx.Request.Action == "deletecomment")
                await store.Comments.DeleteAsync(moderated.Id, ct);
            else
                await store.Comments.UpdateAsync(moderated.Id, new Dictionary<string, object?>
                    { ["status"] = ctx.Request.Action == "hidecomment" ? "hidden" : "visible" }, ct);
            return PluginResult.Redirect(back, ctx.T("moments.saved"));
        }

        // Loaded before the save branch because SaveMarksAsync needs the guests, and the page
        // reuses the same list.
        var guests = await store.GuestsAsync(ct);

        // SAVE — caption/album/taken/status/featured/tags.
        if (ctx.Request.IsPost && ctx.Request.Action == "save")
        {
            // An unparseable taken field keeps photo.Taken, and a parsed one is stored to the
            // second in invariant culture, so the stored text never depends on the server culture.
            var taken = M.TryTaken(ctx.Request.F("taken"), out var t)
                 ? t.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) : photo.Taken;
            // Any status other than the three allowed values keeps the current status.
            var status = ctx.Request.F("status") is "approved" or "pending" or "hidden"
                 ? ctx.Request.F("status") : photo.Status;
            // A missing featured checkbox gives false. With NumberStyles.None the album accepts
            // digits only, so "-1" or " 5" keep the current album. A value of 0 is accepted
            // without lookup and means no album, and any other id must name an existing album.
            await store.Photos.UpdateAsync(photo.Id, new Dictionary<string, object?>
            {
                ["caption"]  = M.Line(ctx.Request.F("caption"), 200),
                ["taken"]    = taken,
                ["featured"] = ctx.Request.F("featured") is "true" or "on" or "1",
                ["album_id"] = long.TryParse(ctx.Request.F("album"), NumberStyles.None, CultureInfo.InvariantCulture, out var al)
                              && (al == 0 || await store.AlbumAsync(al, ct) != null) ? al : photo.AlbumId,
            }, ct);
            // Status separately via SetStatusAsync, only when it changed.
            if (status != photo.Status)
                await store.SetStatusAsync(photo, status, ct);
            // Tags — comma list from the tag field.
            await SaveMarksAsync(store, photo.Id, ctx.Request.F("tags"), guests, ct);
            // Reached after status and tags are written, so the reloaded page shows all changes.
            return PluginResult.Redirect(back, ctx.T("moments.saved"));
        }

        // ToDictionary throws on a repeated key, so guest ids must be unique.
        var guestById = guests.ToDictionary(g => g.Id);
        var tags = await store.TagsAsync(ct);
        var tagById = tags.ToDictionary(t => t.Id);
        // Tag links whose tag is missing from the tag list are skipped rather than shown as blank
        // names.
        var marks = (await store.TagsOfPhotoAsync(photo.Id, ct))
            .Where(x => tagById.ContainsKey(x.TagId))
            .Select(x => tagById[x.TagId].Name)
            .ToList();
        // Suggestions combine guests' people names with tag names. Duplicates are dropped ignoring
        // case, so "Anna" and "anna" give one entry, and empty names are removed before the
        // case-insensitive sort.
        var tagNames = guests.SelectMany(g => g.PeopleList)
            .Concat(tags.Select(t => t.Name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(n => !string.IsNullOrEmpty(n))
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Hidden comments are listed too and marked with a lock, so they can be shown again from
        // this page.
        var comments = await store.CommentsOfPhotoAsync(photo.Id, ct);
        // An item nobody hearted gets an empty collection, which the file card shows as a dash.
        var hearts = (await store.HeartsAsync(ct)).TryGetValue(photo.Id, out var h) ? h : new();
        // The value is cut to minutes for the date-time input, and an unparseable stored value
        // leaves the field empty.
        var takenLocal = M.TryTaken(photo.Taken, out var td) ? td.ToString("yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture) : "";

        // The "0" option comes first and matches the save rule that accepts 0 as no album without
        // a lookup.
        var albumOptions = new List<UiOption> { Ui.Option("0", ctx.T("moments.noAlbum")) };
        albumOptions.AddRange((await store.AlbumsAsync(ct)).Select(a => Ui.Option(M.N(a.Id), a.Name)));

        // Two columns below the head: preview and details on the left,
        // file info, comments and delete on the right.
        return PluginResult.Page(Ui.Stack(
            Ui.PageHead(MomentsPublic.AuthorName(ctx, photo.GuestId, guestById) + " · " + M.Taken(ctx, photo.Taken),
                photo.Caption.Length > 0 ? photo.Caption : ctx.T("moments.photoNumber", M.N(photo.Id)),
                Ui.Button(ctx.T("moments.admin.viewInArea"), "/moments/foto/" + photo.Id, UiButtonKind.Ghost, "ti-external-link") with { NewTab = true }),
            Ui.Columns(
                new UiNode[]
                {
                    photo.IsVideo
                        ? Ui.Card(photo.View.Length == 0 ? Ui.Alert(ctx.T("moments.video.posterMissing"), UiTone.Warning) : null,
                                  Ui.Html(VideoPlayer(ctx, photo)))
                        : Ui.Card(Ui.Img("/moments/bild/" + photo.Id + "/v", photo.Caption)),
                    Ui.Card(ctx.T("moments.photo.details"),
                        Ui.Form(
                            Ui.Hidden("action", "save"),
                            Ui.Input("caption", ctx.T("moments.caption"), photo.Caption) with { MaxLength = 200 },
                            Ui.Select("album", ctx.T("moments.album"), M.N(photo.AlbumId), [.. albumOptions]),
                            Ui.Tags("tags", ctx.T("moments.nav.tags"), string.Join(", ", marks), tagNames) with
                                { Help = ctx.T("moments.photo.tagsHelp") },
                            Ui.Grid(220,
                                Ui.Input("taken", ctx.T("moments.col.taken"), takenLocal, UiInputType.DateTimeLocal) with { Help = ctx.T("moments.photo.takenHelp") },
                                Ui.Select("status", ctx.T("moments.col.status"), photo.Status,
                                    Ui.Option("approved", ctx.T("moments.photo.statusVisible")),
                                    Ui.Option("pending", ctx.T("moments.status.waiting")),
                                    Ui.Option("hidden", ctx.T("moments.status.hidden")))),
                            Ui.Checkbox("featured", ctx.T("moments.photo.featuredBox"), photo.Featured),
                            Ui.FormActions(Ui.Submit(ctx.T("moments.save"))))),
                },
                new UiNode[]
                {
                    Ui.Card(ctx.T("moments.photo.file"),
                        Ui.KeyValue(
                            (ctx.T("moments.col.from"), MomentsPublic.AuthorName(ctx, photo.GuestId, guestById)),
                            (ctx.T("moments.photo.file"), photo.FileName),
                            (ctx.T("moments.photo.size"), M.Size(ctx, photo.Size)),
                            (ctx.T("moments.photo.dimensions"), photo.Width > 0 ? ctx.T("moments.photo.dimensionsValue", M.N(photo.Width), M.N(photo.Height)) : "–"),
                            (ctx.T("moments.photo.uploadedAt"), M.Stamp(photo.Created)),
                            (ctx.T("moments.photo.approvedAt"), photo.ApprovedAt is null ? "–" : M.Stamp(photo.ApprovedAt)),
                            (ctx.T("moments.photo.hearts"), hearts.Count == 0 ? "–" : string.Join(", ", hearts.Select(id => MomentsPublic.AuthorName(ctx, id, guestById)))))),
                    Ui.Card($"{ctx.T("moments.comments")} ({comments.Count})",
                        comments.Count == 0 ? Ui.Muted(ctx.T("moments.noneYet"))
                            : Ui.Table(
                                new[]
                                {
                                    Ui.Column(ctx.T("moments.col.from")),
                                    Ui.Column(ctx.T("moments.comment")),
                                    Ui.Column("", false, true),
                                },
                                comments.Select(c => Ui.RowFor(c.Text,
                                    MomentsPublic.AuthorName(ctx, c.GuestId, guestById),
                                    $"{(c.Status == "hidden" ? "🔒 " : "")}{c.Text}",
                                    Ui.Inline(c.Visible ? Act(ctx.T("moments.hide"), new() { ["action"] = "hidecomment", ["comment"] = M.N(c.Id) }, UiButtonKind.Subtle, icon: "ti-eye-off")
                                        : Act(ctx.T(c.Status == "pending" ? "moments.approve" : "moments.show"), new() { ["action"] = "showcomment", ["comment"] = M.N(c.Id) }, icon: "ti-check"),
                                        Act(ctx.T("moments.delete"), new() { ["action"] = "deletecomment", ["comment"] = M.N(c.Id) }, UiButtonKind.Danger, ctx.T("moments.comments.deleteConfirm"), "ti-trash")))))),
                    Ui.Card(ctx.T("moments.delete"),
                        Ui.Muted(ctx.T("moments.photo.deleteNote")),
                        Act(ctx.T("moments.photo.deleteButton"),
                            new() { ["action"] = "delete" }, UiButtonKind.Danger,
                            confirm: ctx.T("moments.photo.deleteConfirm"), icon: "ti-trash")),
                })),
            ctx.T("moments.photo"));
    }
}
