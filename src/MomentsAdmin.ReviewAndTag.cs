/*
 * Serves two admin pages for the moments area: a review queue of pending photos and an editor for
 * one tag. Both build a MomentsStore over ctx.Data, handle a posted action first and return its
 * redirect, and otherwise render a page from the store's current state. The review page hands
 * posted actions to PhotoActionAsync; the tag page handles save, merge and delete itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NorreRo.Plugin.Abstractions;

namespace NorreRo.Plugin.Moments;

public static partial class MomentsAdmin
{
    public static async Task<PluginResult> ReviewAsync(IPluginContext ctx, CancellationToken ct)
    {
        var store = new MomentsStore(ctx.Data);
        // A non-null result means PhotoActionAsync handled the request; null means the page is
        // rendered.
        var handled = await PhotoActionAsync(ctx, store, "/admin/p/moments/review", ct);
        if (handled != null) return handled;
        // Oldest pending photos come first, so groups and photos appear in upload order.
        var photos = (await store.PhotosAsync("pending", ct)).OrderBy(p => p.Created).ToList();
        // Keyed by guest Id for ByGuest; ToDictionary throws if two guests share an Id.
        var guests = (await store.GuestsAsync(ct)).ToDictionary(g => g.Id);
        // The approve-all button appears only when more than one photo is pending, and the empty
        // message only when none are.
        var c = new UiNode[] {
            Ui.PageHead(ctx.T("moments.review.intro"), ctx.T("moments.nav.review"),
                photos.Count > 1 ? Act(ctx.T("moments.review.approveAll", M.N(photos.Count)), new() { ["action"] = "approveall" }, UiButtonKind.Primary, ctx.T("moments.review.approveAllConfirm"), "ti-checks") : null),
            photos.Count == 0 ? Ui.Empty(ctx.T("moments.review.nothing")) : Ui.Stack(ByGuest(photos, guests, ctx).Select(group => ReviewGroup(ctx, group.Name, group.GuestId, group.Photos))
                .Append(Ui.Html(ReviewLightbox(ctx))).ToArray()),
        };
        return PluginResult.Page(Ui.Stack(c), ctx.T("moments.nav.review"));
    }

    public static async Task<PluginResult> TagAsync(IPluginContext ctx, CancellationToken ct)
    {
        var store = new MomentsStore(ctx.Data);
        // An unknown tag Id returns NotFound before any posted action is looked at.
        var tag = await store.TagAsync(Id(ctx), ct);
        if (tag == null) return PluginResult.NotFound();
        // The full tag list is loaded once and serves the name-collision check, the merge-target
        // check and the merge dropdown.
        var tags = await store.TagsAsync(ct);
        if (ctx.Request.IsPost)
            switch (ctx.Request.Action)
            {
                case "save":
                    var name = M.Name(ctx.Request.F("name"), 40);
                    // Names shorter than 2 characters after M.Name are rejected with an error
                    // redirect back to this tag.
                    if (name.Length < 2) return PluginResult.Redirect("/admin/p/moments/tags/" + tag.Id, ctx.T("moments.err.name"), true);
                    // If another tag already has the new name, saving merges this tag into it and
                    // redirects to that tag; the posted kind is then ignored.
                    var into = tags.FirstOrDefault(x => x.Id != tag.Id && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                    if (into != null) { await store.MergeTagAsync(tag.Id, into.Id, ct); return PluginResult.Redirect("/admin/p/moments/tags/" + into.Id, ctx.T("moments.tags.mergedInto", tag.Name, into.Name)); }
                    // Any kind other than "person" is stored as "topic".
                    await store.Tags.UpdateAsync(tag.Id, new() { ["name"] = name, ["kind"] = ctx.Request.F("kind") == "person" ? "person" : "topic" }, ct);
                    return PluginResult.Redirect("/admin/p/moments/tags/" + tag.Id, ctx.T("moments.saved"));
                case "merge":
                    // The target must parse as a long and be a loaded tag; otherwise the switch
                    // breaks and the page renders again with no message.
                    if (long.TryParse(ctx.Request.F("into"), out var mergeInto) && tags.Any(t => t.Id == mergeInto))
                        { await store.MergeTagAsync(tag.Id, mergeInto, ct); return PluginResult.Redirect("/admin/p/moments/tags/" + mergeInto, ctx.T("moments.tags.merged")); }
                    break;
                // Redirects to the tag list because this tag no longer exists.
                case "delete": await store.DeleteTagAsync(tag.Id, ct); return PluginResult.Redirect("/admin/p/moments/tags", ctx.T("moments.tags.deleted", tag.Name));
            }
        // All photo-tag links are loaded and filtered here in memory.
        var links = (await store.PhotoTagsAsync(ct)).Where(m => m.TagId == tag.Id).ToList();
        // Excluding the current tag keeps it out of the merge dropdown; the merge card is hidden
        // when no other tag exists.
        var others = tags.Where(t => t.Id != tag.Id).ToList();
        // The photo card shows at most the first 24 linked thumbnails and is omitted when the tag
        // has no photos.
        var c = new UiNode[] {
            Ui.PageHead(M.Count(ctx, links.Count, "moments.tags.markedCount."), tag.Name,
                Ui.Button(ctx.T("moments.admin.viewInArea"), "/moments?tag=" + tag.Id, UiButtonKind.Secondary, "ti-external-link", false) with { NewTab = true }),
            Ui.Columns(new[] { Ui.Card(
                Ui.Form(new UiNode[] {
                    Ui.Hidden("action", "save"),
                    Ui.Input("name", ctx.T("moments.name"), tag.Name, UiInputType.Text) with { Required = true, MaxLength = 40, Help = ctx.T("moments.tags.nameHelp") },
                    Ui.Select("kind", ctx.T("moments.tags.kind"), tag.Kind, new[] { Ui.Option("topic", ctx.T("moments.tags.keyword")), Ui.Option("person", ctx.T("moments.tags.person")) }),
                    Ui.FormActions(Ui.Submit(ctx.T("moments.save")))
                })),
                    links.Count == 0 ? null : Ui.Card(ctx.T("moments.photos"), Ui.Grid(90, links.Take(24).Select(m => Ui.Img(Thumb(m.PhotoId), "", 90)).ToArray())) },
                new[] {
                    others.Count == 0 ? null : Ui.Card(ctx.T("moments.tags.merge"),
                        Ui.Form(new UiNode[] {
                            Ui.Hidden("action", "merge"),
                            Ui.Select("into", ctx.T("moments.tags.mergeInto"), "", others.Select(x => Ui.Option(M.N(x.Id), x.Name)).ToArray()) with { Help = ctx.T("moments.tags.mergeHelp") },
                            Ui.FormActions(Ui.Submit(ctx.T("moments.tags.merge"), UiButtonKind.Secondary))
                        })),
                    Ui.Card(ctx.T("moments.delete"),
                        Ui.Muted(ctx.T("moments.tags.deleteNote")),
                        Act(ctx.T("moments.delete"), new() { ["action"] = "delete" }, UiButtonKind.Danger, ctx.T("moments.tags.deleteConfirm", tag.Name), "ti-trash"))
                })
        };
        return PluginResult.Page(Ui.Stack(c), tag.Name);
    }

}
