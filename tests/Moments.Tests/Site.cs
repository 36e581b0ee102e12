using System.Net;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using NorreRo.Host;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Moments.Tests;

/// <summary>The example host in-process on a temporary data folder, as the program itself starts it.</summary>
public sealed class Site : IAsyncDisposable
{
    public WebApplication App { get; }
    public string Dir { get; }
    readonly string[] args;
    bool keep;

    Site(string dir, string[] args)
    {
        (Dir, this.args) = (dir, args);
        App = MomentsHost.Create(["--data", dir, "--admin-password", "pw", .. args], b => b.WebHost.UseTestServer());
    }

    public static async Task<Site> StartAsync(params string[] args)
    {
        var site = new Site(Directory.CreateTempSubdirectory("moments-").FullName, args);
        await site.App.StartAsync();
        return site;
    }

    /// <summary>The host started again on the same data folder, as after a restart.</summary>
    public async Task<Site> RestartAsync()
    {
        keep = true;
        await DisposeAsync();
        var again = new Site(Dir, args);
        await again.App.StartAsync();
        return again;
    }

    /// <summary>The host's own state, for what only the CMS itself could do (delete a member behind the plug-in's back).</summary>
    public HostState Host => (HostState)App.Services.GetService(typeof(HostState))!;

    /// <summary>Saves the settings form: the defaults with these changes; a null value leaves a box unticked.</summary>
    public async Task<HttpResponseMessage> SettingsAsync(Client admin, Dictionary<string, string?> changes)
    {
        Dictionary<string, string?> form = new() { ["loginMode"] = "code", ["codeChars"] = "mixed", ["codeLength"] = "8", ["commentApproval"] = "true", ["guestTags"] = "true",
            ["newTags"] = "true", ["guestUpload"] = "true", ["maxUpload"] = "25", ["downloads"] = "original", ["maxVideo"] = "500" };
        foreach (var (k, v) in changes) form[k] = v;
        return await admin.PostAsync("/admin/settings", form.Where(f => f.Value is not null).ToDictionary(f => f.Key, f => f.Value!));
    }

    public Client Visitor() => new(App.GetTestServer().CreateHandler());

    public async Task<Client> AdminAsync()
    {
        var c = Visitor();
        var r = await c.PostAsync("/admin/login", new() { ["password"] = "pw" }, "/admin");
        Assert.Equal("/admin", r.Headers.Location?.OriginalString);
        return c;
    }

    /// <summary>A site with one household (people Anna, Ben and Zoe) signed in and one approved photo of theirs.</summary>
    public static async Task<(Site Site, Client Admin, Client Guest, long Photo)> GalleryAsync()
    {
        var site = await StartAsync();
        var admin = await site.AdminAsync();
        await site.GuestAsync(admin, "Meyer", "MEYER123", people: "Anna, Ben, Zoe");
        var guest = await site.SignedInAsync("MEYER123");
        return (site, admin, guest, await site.UploadAsync(guest));
    }

    /// <summary>A household made on the admin page, with a code typed there; its id.</summary>
    public async Task<long> GuestAsync(Client admin, string name, string code, string people = "", string login = "", string password = "")
    {
        var r = await admin.PostAsync("/admin/p/moments/guests/new", new() { ["action"] = "save", ["name"] = name, ["code"] = code, ["people"] = people, ["login"] = login, ["password"] = password });
        return long.Parse(r.Headers.Location!.OriginalString.Split('/')[^1]);
    }

    /// <summary>A guest signed in with their code.</summary>
    public async Task<Client> SignedInAsync(string code)
    {
        var c = Visitor();
        var r = await c.PostAsync("/moments/anmelden", new() { ["code"] = code }, token: false);
        Assert.Equal("/moments?willkommen=1", r.Headers.Location?.OriginalString);
        return c;
    }

    /// <summary>Uploads one photo as the script does; its new id.</summary>
    public async Task<long> UploadAsync(Client c, byte[]? bytes = null, Dictionary<string, string>? fields = null)
    {
        var r = await c.PostAsync("/moments/hochladen", new(fields ?? []) { ["action"] = "upload", ["ajax"] = "1" }, files: [("file", "foto.jpg", bytes ?? MediaTests.Jpeg())]);
        Assert.True((bool)(await c.JsonAsync(r))["ok"]!, await r.Content.ReadAsStringAsync());
        return await LastPhotoAsync(c);
    }

    public async Task<long> LastPhotoAsync(Client c)
    {
        var admin = await AdminAsync();
        var r = await admin.PostJsonAsync("/admin/ops/photo.list", "{}");
        return (long)(await admin.JsonAsync(r))["data"]![0]!["id"]!;
    }

    public async Task<JsonNode> OpAsync(Client admin, string name, string args)
        => await admin.JsonAsync(await admin.PostJsonAsync("/admin/ops/" + name, args));

    public async ValueTask DisposeAsync()
    {
        await App.StopAsync();
        await App.DisposeAsync();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        if (!keep) try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}

/// <summary>A browser: keeps its cookies, and fetches a form's antiforgery token before it posts.</summary>
public sealed partial class Client(HttpMessageHandler inner) : DelegatingHandler(inner)
{
    readonly CookieContainer cookies = new();
    HttpClient Http => field ??= new HttpClient(this) { BaseAddress = new Uri("http://localhost/") };
    public string? UserAgent { get; init; }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
    {
        var h = cookies.GetCookieHeader(req.RequestUri!);
        if (h.Length > 0) req.Headers.Add("Cookie", h);
        if (UserAgent is not null) req.Headers.UserAgent.ParseAdd(UserAgent);
        var res = await base.SendAsync(req, ct);
        if (res.Headers.TryGetValues("Set-Cookie", out var set)) foreach (var c in set) cookies.SetCookies(req.RequestUri!, c);
        return res;
    }

    public Task<HttpResponseMessage> GetAsync(string url) => Http.GetAsync(url);
    /// <summary>A page's text, with its character references decoded.</summary>
    public async Task<string> HtmlAsync(string url) => WebUtility.HtmlDecode(await (await GetAsync(url)).Content.ReadAsStringAsync());

    /// <summary>Follows a redirect and gives the page it lands on.</summary>
    public async Task<string> FollowAsync(HttpResponseMessage r)
    {
        Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);
        return await HtmlAsync(r.Headers.Location!.OriginalString);
    }

    [GeneratedRegex("name=\"__RequestVerificationToken\" value=\"([^\"]+)\"")]
    private static partial Regex TokenField();

    public async Task<HttpResponseMessage> PostAsync(string url, Dictionary<string, string> fields, string? tokenFrom = null, bool token = true, (string Field, string Name, byte[] Bytes)[]? files = null)
    {
        if (token) fields = new(fields) { ["__RequestVerificationToken"] = WebUtility.HtmlDecode(TokenField().Match(await HtmlAsync(tokenFrom ?? url)).Groups[1].Value) };
        HttpContent body = new FormUrlEncodedContent(fields);
        if (files is not null)
        {
            var m = new MultipartFormDataContent();
            foreach (var (k, v) in fields) m.Add(new StringContent(v), k);
            foreach (var (f, n, b) in files) m.Add(new ByteArrayContent(b), f, n);
            body = m;
        }
        return await Http.PostAsync(url, body);
    }

    public Task<HttpResponseMessage> PostJsonAsync(string url, string json) => Http.PostAsync(url, new StringContent(json, new MediaTypeHeaderValue("application/json")));

    public async Task<JsonNode> JsonAsync(HttpResponseMessage r) => JsonNode.Parse(await r.Content.ReadAsStringAsync())!;
}
