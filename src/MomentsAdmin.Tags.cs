/*
 * Serves the tag admin page of the photo plugin. A plain request lists every tag with its kind and
 * how many photo links use it. A POST whose action is "add" creates tags in bulk. The form
 * rendered at the bottom posts back to this same handler through its hidden action field. The add
 * branch never renders a page: it redirects to the tag list with a status message.
 */
namespace NorreRo.Plugin.Moments;

/// <summary>How the Photos plugin manages itself, all under the reserved /admin/p/ prefix: the photos list,
/// upload, albums, tags and settings.</summary>
public static partial class MomentsAdmin
{
    /// <summary>Add keyword or person tags by typing one, or several separated by commas or line breaks, with
    /// no round trip through the tag page. Names that already exist are skipped.</summary>
    public static async Task<PluginResult> TagsAsync(IPluginContext ctx, CancellationToken ct)
    {
        MomentsStore store = new(ctx.Data);

        if (ctx.Request.IsPost && ctx.Request.Action == "add")
        {
            int added = 0;
            // Splitting on '\n' alone still handles CRLF input, since TrimEntries strips the
            // trailing '\r'. Each entry then goes through M.Line with 40, entries shorter than 2
            // characters are dropped, and at most 100 are processed.
            foreach (string name in ctx.Request.F("names").Split([',', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(n => M.Line(n, 40))
                .Where(n => n.Length >= 2)
                .Take(100))
            {
                // Names that already exist are skipped and do not count toward the added total.
                if (await store.TagByNameAsync(name, ct) is not null)
                {
                    continue;
                }
                // Any kind value other than "person", including a missing one, becomes "topic".
                await store.EnsureTagAsync(name, ctx.Request.F("kind") == "person" ? "person" : "topic", ct);
                added++;
            }
            // With zero additions the user sees the nothing-new message, otherwise a count message
            // built from the "moments.tags.added." key prefix.
            return PluginResult.Redirect("/admin/p/moments/tags", added == 0
                ? ctx.T("moments.tags.nothingNew")
                : M.Count(ctx, added, "moments.tags.added."));
        }

        IReadOnlyList<Tag> tags = await store.TagsAsync(ct);
        // Tags with no photo links have no entry here, so their row shows "0".
        Dictionary<long, int> used = (await store.PhotoTagsAsync(ct)).GroupBy(m => m.TagId).ToDictionary(g => g.Key, g => g.Count());

        // Keyword tags sort before person tags, each group by name ignoring case.
        return PluginResult.Page(Ui.Stack(
            Ui.PageHead(ctx.T("moments.tags.intro"), ctx.T("moments.nav.tags")),
            Ui.Table([Ui.Column(ctx.T("moments.name")), Ui.Column(ctx.T("moments.tags.kind")), Ui.Column(ctx.T("moments.photos"), numeric: true)],
                tags.OrderBy(t => t.Kind == "person" ? 1 : 0).ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase).Select(tag => Ui.RowFor(tag.Name,
                    Ui.Link(tag.Name, "/admin/p/moments/tags/" + tag.Id),
                    Ui.Badge(tag.Kind == "person" ? ctx.T("moments.tags.person") : ctx.T("moments.tags.keyword"), tag.Kind == "person" ? UiTone.Brand : UiTone.Neutral),
                    (used.TryGetValue(tag.Id, out int count) ? M.N(count) : "0"))),
                search: ctx.T("moments.search"), empty: ctx.T("moments.tags.empty")),
            Ui.Card(ctx.T("moments.tags.preset"),
                Ui.Form(
                    Ui.Hidden("action", "add"),
                    Ui.TextArea("names", ctx.T("moments.tags.newEntries"), "", 3) with { Help = ctx.T("moments.tags.newEntriesHelp") },
                    Ui.Select("kind", ctx.T("moments.tags.kind"), "topic", Ui.Option("topic", ctx.T("moments.tags.keyword")), Ui.Option("person", ctx.T("moments.tags.person"))),
                    Ui.FormActions(Ui.Submit(ctx.T("moments.create")))))), ctx.T("moments.nav.tags"));
    }
}
