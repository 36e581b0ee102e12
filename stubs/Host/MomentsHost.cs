/*
 * The example host: a stand-in for the CMS that loads the Moments plug-in. It creates the plug-in,
 * calls Configure once, runs the load steps and the jobs, and serves the plug-in's routes, its
 * block on "/", a plain admin shell with the plug-in's pages, settings, operations and jobs, and
 * its own members with their erase and export hooks. It does the host's part and no more.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.Extensions.Primitives;
using NorreRo.Plugin.Moments;

namespace NorreRo.Host;

public static class MomentsHost
{
    const string NoticeCookie = "notice";

    public static WebApplication Create(string[] args, Action<WebApplicationBuilder>? configure = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        string? Arg(string name) => args.SkipWhile(a => a != "--" + name).Skip(1).FirstOrDefault();
        var dir = Path.GetFullPath(Arg("data") ?? "data");
        Directory.CreateDirectory(dir);
        var data = new SqliteData($"Data Source={Path.Combine(dir, "moments.db")}");
        var plugin = new Registry(data);
        var host = new HostState(data, plugin, Path.Combine(dir, "files"), Arg("admin-password") ?? "", Arg("lang") ?? "de", Arg("site-name") ?? "Moments");
        new MomentsPlugin().Configure(plugin);
        host.CreateOwnTables();
        builder.Services.AddSingleton(host);
        builder.Services.AddAntiforgery();
        configure?.Invoke(builder);
        var app = builder.Build();

        foreach (var step in plugin.LoadSteps) step(new HostContext(host, null, new RequestData())).GetAwaiter().GetResult();
        app.Lifetime.ApplicationStarted.Register(() =>
        {
            foreach (var (name, every, run) in plugin.Jobs)
                _ = Task.Run(async () =>
                {
                    using var timer = new PeriodicTimer(every);
                    while (await timer.WaitForNextTickAsync(app.Lifetime.ApplicationStopping).AsTask().ContinueWith(t => !t.IsCanceled && t.Result))
                        try { await run(new HostContext(host, null, new RequestData())); }
                        catch (Exception e) { Console.WriteLine($"[host] job {name}: {e.Message}"); }
                });
        });

        var posts = new Dictionary<string, (long Minute, int Count)>();
        foreach (var route in plugin.Routes)
        {
            var methods = route.Options.Methods switch { PluginMethod.Get => new[] { "GET" }, PluginMethod.Post => ["POST"], _ => ["GET", "POST"] };
            app.MapMethods(route.Path, methods, async http =>
            {
                if (HttpMethods.IsPost(http.Request.Method))
                {
                    if (route.Options.PostsPerMinute > 0 && TooMany(posts, route.Path, route.Options.PostsPerMinute)) { http.Response.StatusCode = 429; return; }
                    if (route.Options.Antiforgery && !await ValidAsync(http)) return;
                }
                await RunAsync(host, http, route.Run);
            });
        }

        app.MapGet("/", async http =>
        {
            var ctx = await ContextAsync(host, http);
            var body = new StringBuilder();
            foreach (var (spec, render) in plugin.Blocks)
            {
                var block = new HostContext(host, http, ctx.Request) { BlockFields = spec.Fields.ToDictionary(f => f.Name, f => f.Default), IsEditorPreview = http.Request.Query["preview"] == "1" };
                body.Append((await render(block, http.RequestAborted)).Html);
            }
            await WriteAsync(host, http, ctx, PluginResult.Page(body.ToString(), host.SiteName));
        });
        app.MapGet("/_content/NorreRo.Shared.Web/lib/qrcode/qrcode.min.js", () => Results.File(Path.Combine(AppContext.BaseDirectory, "qrcode.min.js"), "text/javascript"));

        // The admin: a password given at start, then a cookie.
        app.MapGet("/admin", async http =>
        {
            var ctx = await ContextAsync(host, http);
            if (ctx.User is null)
            {
                await WriteAsync(host, http, ctx, PluginResult.Page($"<h1>Admin</h1><form method=\"post\" action=\"/admin/login\">{ctx.Antiforgery}<input type=\"password\" name=\"password\" required> <button>Sign in</button></form>", "Admin"));
                return;
            }
            var notes = new List<AttentionNote>();
            foreach (var a in plugin.Attentions) notes.AddRange(await a(ctx, http.RequestAborted));
            await WriteAsync(host, http, ctx, PluginResult.Page(Ui.Stack([Ui.PageHead("", "Admin"), .. notes.Select(n => Ui.Card(n.Source, Ui.Alert(n.Text, n.Tone), Ui.Link(n.Text, n.Href)))]), "Admin"));
        });
        app.MapPost("/admin/login", async http =>
        {
            if (!await ValidAsync(http)) return;
            var form = await http.Request.ReadFormAsync();
            var ok = host.AdminPassword.Length > 0 && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(form["password"].ToString()), Encoding.UTF8.GetBytes(host.AdminPassword));
            if (ok) http.Response.Cookies.Append(HostState.AdminCookie, host.AdminToken, new CookieOptions { HttpOnly = true, SameSite = SameSiteMode.Lax });
            else Notice(http, "Wrong password.", true);
            http.Response.Redirect("/admin");
        });
        foreach (var page in plugin.Pages)
            app.MapMethods("/admin/p/" + plugin.SectionSlug + "/" + page.Path, ["GET", "POST"], async http =>
            {
                if (!await AdminAsync(host, http)) return;
                await RunAsync(host, http, page.Run);
            });

        app.MapMethods("/admin/settings", ["GET", "POST"], async http =>
        {
            if (!await AdminAsync(host, http)) return;
            var ctx = await ContextAsync(host, http);
            if (HttpMethods.IsPost(http.Request.Method))
            {
                var form = await http.Request.ReadFormAsync();
                var values = new Dictionary<string, string>();
                foreach (var s in plugin.SettingSpecs)
                {
                    var v = form[s.Key];
                    values[s.Key] = s.Kind switch { SettingKind.Bool => v.Count > 0 ? "true" : "false", SettingKind.List => string.Join("\n", v.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x!.Trim())), _ => v.ToString().Trim() };
                    if (s.Kind == SettingKind.Number && (!int.TryParse(values[s.Key], out var n) || n < s.Min || n > s.Max))
                    {
                        Notice(http, $"{host.T(s.LabelKey)}: {s.Min}–{s.Max}", true);
                        http.Response.Redirect("/admin/settings");
                        return;
                    }
                }
                foreach (var (k, v) in values) host.SaveSetting(k, v);
                Notice(http, "Saved.", false);
                http.Response.Redirect("/admin/settings");
                return;
            }
            await WriteAsync(host, http, ctx, PluginResult.Page(SettingsForm(host, ctx.Antiforgery), "Settings"));
        });

        app.MapGet("/admin/ops", async http =>
        {
            if (!await AdminAsync(host, http)) return;
            await http.Response.WriteAsJsonAsync(plugin.Operations.Values.Select(o => new { name = o.Spec.Name, description = o.Spec.Description, args = o.Spec.ArgsExample, mutates = o.Spec.Mutates, personal = o.Spec.Personal, internalOnly = o.Spec.InternalOnly }));
        });
        app.MapPost("/admin/ops/{name}", async (HttpContext http, string name) =>
        {
            if (!await AdminAsync(host, http, form: false)) return;
            if (!plugin.Operations.TryGetValue(name, out var op) || http.Request.ContentType?.StartsWith("application/json", StringComparison.Ordinal) != true) { http.Response.StatusCode = 404; return; }
            var args = await JsonNode.ParseAsync(http.Request.Body, cancellationToken: http.RequestAborted);
            var answer = await op.Run(await ContextAsync(host, http), args, http.RequestAborted);
            http.Response.ContentType = "application/json";
            await http.Response.WriteAsync(answer?.ToJsonString() ?? "null");
        });
        app.MapPost("/admin/jobs/{name}", async (HttpContext http, string name) =>
        {
            if (!await AdminAsync(host, http, form: false)) return;
            var job = plugin.Jobs.FirstOrDefault(j => j.Name == name);
            if (job.Run is null) { http.Response.StatusCode = 404; return; }
            await job.Run(await ContextAsync(host, http));
            await http.Response.WriteAsync("ok");
        });

        // The host's own members, with the plug-in's erase and export hooks.
        app.MapGet("/admin/members", async http =>
        {
            if (!await AdminAsync(host, http)) return;
            var ctx = await ContextAsync(host, http);
            var rows = data.Rows("SELECT * FROM host_members ORDER BY id", []).Select(r => Ui.RowFor(r.Text("email"), r.Text("email"), r.Text("name"), r.Bool("active") ? "active" : "locked",
                Ui.Inline(Ui.Link("export", $"/admin/members/{r.Id}/export"), Ui.Html($"<form method=\"post\" action=\"/admin/members/{r.Id}/erase\">{ctx.Antiforgery}<button>erase</button></form>"))));
            await WriteAsync(host, http, ctx, PluginResult.Page(Ui.Table([Ui.Column("E-mail"), Ui.Column("Name"), Ui.Column("Status"), Ui.Column("")], rows, empty: "No members."), "Members"));
        });
        app.MapPost("/admin/members/{id:long}/erase", async (HttpContext http, long id) =>
        {
            if (!await AdminAsync(host, http)) return;
            var ctx = await ContextAsync(host, http);
            foreach (var (name, run) in plugin.Events.Where(e => e.Event == "host.member.erase")) await run(ctx, new JsonObject { ["id"] = id });
            await ctx.Members.DeleteAsync(id, http.RequestAborted);
            Notice(http, "Member erased.", false);
            http.Response.Redirect("/admin/members");
        });
        app.MapGet("/admin/members/{id:long}/export", async (HttpContext http, long id) =>
        {
            if (!await AdminAsync(host, http)) return;
            var ctx = await ContextAsync(host, http);
            var all = new JsonArray();
            foreach (var (name, run) in plugin.Requests.Where(e => e.Event == "host.member.export"))
                if (await run(ctx, new JsonObject { ["id"] = id }, http.RequestAborted) is { } part) all.Add(part);
            http.Response.ContentType = "application/json";
            await http.Response.WriteAsync(all.ToJsonString());
        });
        return app;
    }

    static bool TooMany(Dictionary<string, (long Minute, int Count)> posts, string path, int limit)
    {
        lock (posts)
        {
            var minute = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMinute;
            var (m, n) = posts.GetValueOrDefault(path);
            posts[path] = (minute, m == minute ? n + 1 : 1);
            return m == minute && n + 1 > limit;
        }
    }

    /// <summary>Whether a POST carries a valid antiforgery token; answers 400 when not.</summary>
    static async Task<bool> ValidAsync(HttpContext http)
    {
        try { await http.RequestServices.GetRequiredService<IAntiforgery>().ValidateRequestAsync(http); return true; }
        catch (AntiforgeryValidationException) { http.Response.StatusCode = 400; return false; }
    }

    /// <summary>Admin pages ask for the admin sign-in first; their form posts need the token.</summary>
    static async Task<bool> AdminAsync(HostState host, HttpContext http, bool form = true)
    {
        if (http.Request.Cookies[HostState.AdminCookie] != host.AdminToken || host.AdminPassword.Length == 0) { http.Response.Redirect("/admin"); return false; }
        return !form || !HttpMethods.IsPost(http.Request.Method) || await ValidAsync(http);
    }

    static async Task<HostContext> ContextAsync(HostState host, HttpContext http)
    {
        var r = http.Request;
        var form = r.HasFormContentType ? await r.ReadFormAsync() : null;
        static string First(StringValues v) => v.Count > 0 ? v[0] ?? "" : "";
        return new HostContext(host, http, new RequestData
        {
            IsPost = HttpMethods.IsPost(r.Method),
            Path = r.Path,
            RemoteAddress = http.Connection.RemoteIpAddress?.ToString() ?? "",
            Query = r.Query.ToDictionary(q => q.Key, q => First(q.Value)),
            Form = form?.ToDictionary(f => f.Key, f => First(f.Value)) ?? [],
            Route = r.RouteValues.ToDictionary(v => v.Key, v => v.Value?.ToString() ?? ""),
            Headers = r.Headers.ToDictionary(h => h.Key, h => h.Value.ToString(), StringComparer.OrdinalIgnoreCase),
            Files = form?.Files.Select(f => new UploadedFile(f.Name, f.FileName, f.Length, f.OpenReadStream)).ToList() ?? [],
        });
    }

    static async Task RunAsync(HostState host, HttpContext http, Handler run)
    {
        var ctx = await ContextAsync(host, http);
        await WriteAsync(host, http, ctx, await run(ctx, http.RequestAborted));
    }

    static void Notice(HttpContext http, string text, bool error) => http.Response.Cookies.Append(NoticeCookie, (error ? "1" : "0") + text);

    /// <summary>Turns a plug-in's answer into HTTP.</summary>
    static async Task WriteAsync(HostState host, HttpContext http, HostContext ctx, PluginResult r)
    {
        var res = http.Response;
        foreach (var (name, value) in r.Headers) res.Headers.Append(name, value);
        res.StatusCode = r.StatusCode;
        switch (r.Kind)
        {
            case ResultKind.Redirect:
                if (r.Message is { Length: > 0 }) Notice(http, r.Message, r.Error);
                res.Redirect(r.Url!);
                return;
            case ResultKind.Page or ResultKind.UiPage:
                (string, bool)? notice = null;
                if (http.Request.Cookies[NoticeCookie] is { Length: > 0 } n) { notice = (n[1..], n[0] == '1'); res.Cookies.Delete(NoticeCookie); }
                var menu = new List<MenuEntry>();
                foreach (var m in host.Plugin.Menus) menu.AddRange(await m(ctx, "header", http.RequestAborted));
                var html = r.Body is null ? r.Html! : Html.Ui(r.Body, ctx.Antiforgery);
                res.ContentType = "text/html; charset=utf-8";
                await res.WriteAsync(Html.Page(r.Title ?? "", html, menu, notice, ctx.User is null ? null : await AdminNavAsync(host, ctx)));
                return;
            case ResultKind.Fragment or ResultKind.Text:
                res.ContentType = r.ContentType ?? "text/html; charset=utf-8";
                await res.WriteAsync(r.Html!);
                return;
            case ResultKind.Json:
                res.ContentType = "application/json; charset=utf-8";
                await res.WriteAsync(r.JsonBody!.ToJsonString());
                return;
            case ResultKind.File:
                res.ContentType = r.ContentType;
                await res.Body.WriteAsync(r.Bytes);
                return;
            case ResultKind.Stream:
                await using (var s = r.Content!)
                {
                    res.ContentType = r.ContentType;
                    if (r.DownloadName is { } d) res.Headers.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("attachment") { FileNameStar = d }.ToString();
                    await s.CopyToAsync(res.Body, http.RequestAborted);
                }
                return;
        }
    }

    /// <summary>The admin navigation: the section's links with their translated labels and the badge.</summary>
    static async Task<string> AdminNavAsync(HostState host, HostContext ctx)
    {
        var p = host.Plugin;
        var badge = p.SectionBadge is null ? null : await p.SectionBadge(ctx, default);
        var links = p.Links.Select(l => $"<a href=\"{(l.Path == "_settings" ? "/admin/settings" : "/admin/p/" + p.SectionSlug + "/" + l.Path)}\">{Html.E(host.T(l.LabelKey))}</a>"
            + (l.Badge && badge is not null ? $" <span class=\"badge\" data-badge>{Html.E(badge)}</span>" : ""));
        return "<nav class=\"admin-nav\"><a href=\"/admin\">Admin</a> · " + p.SectionTitle + ": " + string.Join(" · ", links) + " · <a href=\"/admin/members\">Members</a></nav>";
    }

    static string SettingsForm(HostState host, string token)
    {
        var sb = new StringBuilder("<h1>Settings</h1><form method=\"post\">").Append(token);
        foreach (var group in host.Plugin.SettingSpecs.GroupBy(s => s.Group))
        {
            sb.Append("<fieldset><legend>").Append(Html.E(host.T(group.Key))).Append("</legend>");
            foreach (var s in group)
            {
                var v = host.Setting(s.Key) ?? "";
                var name = $"name=\"{Html.E(s.Key)}\"";
                sb.Append("<p><label>").Append(Html.E(host.T(s.LabelKey))).Append("<br>").Append(s.Kind switch
                {
                    SettingKind.Bool => $"<input type=\"checkbox\" {name} value=\"true\"{(v == "true" ? " checked" : "")}>",
                    SettingKind.TextArea => $"<textarea {name} rows=\"3\">{Html.E(v)}</textarea>",
                    SettingKind.Number => $"<input type=\"number\" {name} min=\"{s.Min}\" max=\"{s.Max}\" value=\"{Html.E(v)}\">",
                    SettingKind.Select => $"<select {name}>" + string.Concat(s.Options.Select(o => $"<option value=\"{Html.E(o.Value)}\"{(o.Value == v ? " selected" : "")}>{Html.E(host.T(o.LabelKey))}</option>")) + "</select>",
                    SettingKind.List => string.Concat(v.Split('\n', StringSplitOptions.RemoveEmptyEntries).Append("").Select(x => $"<input {name} value=\"{Html.E(x)}\"{(x.Length == 0 && s.AddKey is not null ? $" placeholder=\"{Html.E(host.T(s.AddKey))}\"" : "")}> ")),
                    _ => $"<input {name} value=\"{Html.E(v)}\">",
                }).Append("</label>");
                if (s.HelpKey is not null) sb.Append("<br><small>").Append(Html.E(host.T(s.HelpKey))).Append("</small>");
                sb.Append("</p>");
            }
            sb.Append("</fieldset>");
        }
        return sb.Append("<button>Save</button></form>").ToString();
    }
}
