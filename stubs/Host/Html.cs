/*
 * Stand-in for the CMS's theme and admin shell: the site layout with the header menu and the
 * one-shot notice, and the admin pages, whose Ui trees are rendered as plain HTML. Every form
 * posts back to its own path with the antiforgery token.
 */
using System.Net;
using System.Text;

namespace NorreRo.Host;

public static class Html
{
    public static string E(string? s) => WebUtility.HtmlEncode(s ?? "");

    const string Style = "<style>:root{--accent:#8f6747;--line:rgba(0,0,0,.12);--bg-alt:#f5efe7;--muted:#6f6259;--ink:#2b211b;--bg:#fff;--btn-text:#fff}"
        + "body{font-family:system-ui,sans-serif;margin:0;color:var(--ink)}header{display:flex;gap:1rem;align-items:center;padding:.6rem 1rem;border-bottom:1px solid var(--line)}"
        + "header ul{list-style:none;display:flex;gap:1rem;margin:0;padding:0}header li ul{display:inline-flex;font-size:.9em}.container{max-width:1100px;margin:0 auto;padding:0 1rem}"
        + ".notice{padding:.6rem 1rem;background:#e7f4ea}.notice.error{background:#fbe9e7}main{padding:1rem}table{border-collapse:collapse;width:100%}td,th{border-bottom:1px solid var(--line);padding:.3rem;text-align:left}"
        + ".ui-grid{display:grid;gap:.5rem}.ui-inline,.ui-actions{display:flex;gap:.5rem;flex-wrap:wrap;align-items:center}.ui-card{border:1px solid var(--line);border-radius:8px;padding:1rem;margin:.5rem 0}"
        + ".ui-columns{display:grid;grid-template-columns:1fr 1fr;gap:1rem}.muted{color:var(--muted)}.badge{padding:.1rem .5rem;border-radius:1rem;background:var(--bg-alt)}form.ui-action{display:inline}</style>";

    /// <summary>A whole page: the header menu, the notice, the body.</summary>
    public static string Page(string title, string body, IEnumerable<MenuEntry> menu, (string Text, bool Error)? notice, string? nav = null)
        => "<!doctype html><html><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><title>" + E(title) + "</title>" + Style + "</head><body>"
           + "<header><a href=\"/\">Home</a>" + Menu(menu) + (nav ?? "") + "</header>"
           + (notice is { } n ? $"<p class=\"notice{(n.Error ? " error" : "")}\" role=\"status\">{E(n.Text)}</p>" : "")
           + "<main>" + body + "</main>"
           + "<script>window.MatDialog={alert:function(m){alert(m);return Promise.resolve();},confirm:function(m){return Promise.resolve(confirm(m));}};</script></body></html>";

    static string Menu(IEnumerable<MenuEntry> entries)
    {
        var list = entries.OrderBy(e => e.Order).ToList();
        return list.Count == 0 ? "" : "<ul>" + string.Concat(list.Select(e => $"<li><a href=\"{E(e.Href)}\">{E(e.Label)}</a>{Menu(e.Children)}</li>")) + "</ul>";
    }

    /// <summary>One Ui node as HTML; token is the antiforgery field every form carries.</summary>
    public static string Ui(UiNode? n, string token) => n switch
    {
        null => "",
        UiBox { Kind: "form" } b => $"<form method=\"post\" class=\"ui-form\">{token}{All(b.Items, token)}</form>",
        UiBox b => $"<div class=\"ui-{b.Kind}\">{All(b.Items, token)}</div>",
        UiGrid g => $"<div class=\"ui-grid\" style=\"grid-template-columns:repeat(auto-fill,minmax({g.Min}px,1fr))\">{All(g.Items, token)}</div>",
        UiColumns c => $"<div class=\"ui-columns\"><div>{All(c.Left, token)}</div><div>{All(c.Right, token)}</div></div>",
        UiCard c => $"<section class=\"ui-card\">{(c.Title is null ? "" : "<h2>" + E(c.Title) + "</h2>")}{All(c.Items, token)}</section>",
        UiPageHead h => $"<div class=\"ui-pagehead\"><h1>{E(h.Title)}</h1><p class=\"muted\">{E(h.Lead)}</p><div class=\"ui-inline\">{All(h.Actions, token)}</div></div>",
        UiHtml h => h.Html,
        UiText { Kind: "alert" } t => $"<p class=\"alert tone-{t.Tone}\" role=\"alert\">{E(t.Text)}</p>",
        UiText t => $"<p class=\"{t.Kind} muted\">{E(t.Text)}</p>",
        UiBadge b => $"<span class=\"badge tone-{b.Tone}\">{E(b.Text)}</span>",
        UiImg i => $"<img src=\"{E(i.Src)}\" alt=\"{E(i.Alt)}\"{(i.Size is { } s ? $" width=\"{s}\" height=\"{s}\" style=\"object-fit:cover\"" : " style=\"max-width:100%\"")}>",
        UiKeyValue kv => "<dl>" + string.Concat(kv.Pairs.Select(p => $"<dt>{E(p.Key)}</dt><dd>{E(p.Value)}</dd>")) + "</dl>",
        UiStats s => "<div class=\"ui-inline\">" + string.Concat(s.Stats.Select(x => Ui(x, token))) + "</div>",
        UiStat s => $"<a class=\"ui-card stat tone-{s.Tone}\" href=\"{E(s.Href)}\"><small>{E(s.Label)}</small><strong>{E(s.Value)}</strong><span>{E(s.Note)}</span></a>",
        UiTabs t => "<nav class=\"ui-inline tabs\">" + string.Concat(t.Tabs.Select(x => Ui(x, token))) + "</nav>",
        UiTab t => $"<a href=\"{E(t.Href)}\"{(t.Active ? " aria-current=\"page\"" : "")}>{E(t.Label)}</a>",
        UiButton b => $"<a class=\"btn btn-{b.Kind}\" href=\"{E(b.Href)}\"{(b.NewTab ? " target=\"_blank\" rel=\"noopener\"" : "")}>{Icon(b.Icon)}{E(b.Label)}</a>",
        UiAction a => $"<form method=\"post\" class=\"ui-action\"{(a.Confirm is null ? "" : $" onsubmit=\"return confirm(this.dataset.confirm)\" data-confirm=\"{E(a.Confirm)}\"")}>{token}"
            + string.Concat(a.Hidden.Select(h => $"<input type=\"hidden\" name=\"{E(h.Key)}\" value=\"{E(h.Value)}\">"))
            + $"<button type=\"submit\" class=\"btn btn-sm btn-{a.Kind}\" title=\"{E(a.Label)}\">{Icon(a.Icon)}{(a.WithLabel || a.Icon is null ? E(a.Label) : "")}</button></form>",
        UiLink l => $"<a href=\"{E(l.Href)}\"{(l.NewTab ? " target=\"_blank\"" : "")}>{E(l.Label)}</a>",
        UiTable t => Table(t, token),
        UiHidden h => $"<input type=\"hidden\" name=\"{E(h.Name)}\" value=\"{E(h.Value)}\">",
        UiField f => Field(f),
        UiCheckbox c => $"<label><input type=\"checkbox\" name=\"{E(c.Name)}\" value=\"true\"{(c.Checked ? " checked" : "")}> {E(c.Label)}</label>",
        UiSubmit s => $"<button type=\"submit\" class=\"btn btn-{s.Kind}\">{E(s.Label)}</button>",
        _ => "",
    };

    static string All(IEnumerable<UiNode?> items, string token) => string.Concat(items.Select(i => Ui(i, token)));
    static string Icon(string? icon) => icon is null ? "" : $"<i class=\"ti {E(icon)}\" aria-hidden=\"true\"></i> ";

    static string Field(UiField f)
    {
        var attrs = $" name=\"{E(f.Name)}\" id=\"f-{E(f.Name)}\"{(f.Required ? " required" : "")}{(f.MaxLength > 0 ? $" maxlength=\"{f.MaxLength}\"" : "")}{(f.Placeholder.Length > 0 ? $" placeholder=\"{E(f.Placeholder)}\"" : "")}";
        var input = f.Kind switch
        {
            "textarea" => $"<textarea{attrs} rows=\"{f.Rows}\">{E(f.Value)}</textarea>",
            "select" => $"<select{attrs}>" + string.Concat(f.Options.Select(o => $"<option value=\"{E(o.Value)}\"{(o.Value == f.Value ? " selected" : "")}>{E(o.Label)}</option>")) + "</select>",
            "tags" => $"<input{attrs} value=\"{E(f.Value)}\" list=\"l-{E(f.Name)}\"><datalist id=\"l-{E(f.Name)}\">" + string.Concat(f.Suggestions.Select(s => $"<option value=\"{E(s)}\">")) + "</datalist>",
            _ => $"<input type=\"{f.Kind}\"{attrs} value=\"{E(f.Value)}\">",
        };
        return $"<p class=\"ui-field\"><label for=\"f-{E(f.Name)}\">{E(f.Label)}</label><br>{input}{(f.Help.Length > 0 ? "<br><small class=\"muted\">" + E(f.Help) + "</small>" : "")}</p>";
    }

    static string Table(UiTable t, string token)
    {
        var sb = new StringBuilder("<div class=\"ui-table\">");
        if (t.Search is not null) sb.Append($"<input type=\"search\" placeholder=\"{E(t.Search)}\" oninput=\"var q=this.value.toLowerCase();this.parentNode.querySelectorAll('tbody tr').forEach(function(r){{r.hidden=q&&r.dataset.search.indexOf(q)<0;}})\">");
        if (t.Rows.Length == 0) sb.Append($"<p class=\"empty muted\">{E(t.Empty)}</p>");
        else
        {
            sb.Append("<table><thead><tr>").Append(string.Concat(t.Columns.Select(c => $"<th{(c.Numeric || c.Right ? " style=\"text-align:right\"" : "")}>{E(c.Label)}</th>"))).Append("</tr></thead><tbody>");
            foreach (var r in t.Rows)
                sb.Append($"<tr data-search=\"{E(r.Search.ToLowerInvariant())}\">").Append(string.Concat(r.Cells.Select(c => "<td>" + (c is UiNode n ? Ui(n, token) : E(c?.ToString())) + "</td>"))).Append("</tr>");
            sb.Append("</tbody></table>");
        }
        return sb.Append(All(t.Below, token)).Append("</div>").ToString();
    }
}
