/*
 * Stand-in for the CMS's per-call services: the context a handler gets, the host's own members
 * and their cookie sessions, the plug-in's settings and its file folder.
 */
using System.Globalization;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Antiforgery;

namespace NorreRo.Host;

/// <summary>The host's state shared by every call.</summary>
public sealed class HostState(SqliteData data, Registry plugin, string filesRoot, string adminPassword, string lang, string siteName)
{
    public const string MemberCookie = "member", AdminCookie = "admin";
    public SqliteData Data => data;
    public Registry Plugin => plugin;
    public string Lang => lang;
    public string SiteName => siteName;
    public string AdminPassword => adminPassword;
    public string AdminToken { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
    public Files Files { get; } = new(filesRoot);

    public void CreateOwnTables()
    {
        data.Exec("CREATE TABLE IF NOT EXISTS host_members (id INTEGER PRIMARY KEY AUTOINCREMENT, email TEXT NOT NULL UNIQUE COLLATE NOCASE, name TEXT, active INTEGER NOT NULL DEFAULT 1, two_factor INTEGER NOT NULL DEFAULT 0)");
        data.Exec("CREATE TABLE IF NOT EXISTS host_sessions (token TEXT PRIMARY KEY, member_id INTEGER NOT NULL)");
        data.Exec("CREATE TABLE IF NOT EXISTS host_settings (key TEXT PRIMARY KEY, value TEXT)");
    }

    /// <summary>A text of the site language, formatted; an unknown key shows as itself.</summary>
    public string T(string key, params string[] args)
    {
        var text = plugin.Texts.GetValueOrDefault(lang)?.GetValueOrDefault(key) ?? key;
        try { return args.Length == 0 ? text : string.Format(CultureInfo.InvariantCulture, text, args); }
        catch (FormatException) { return text; }
    }

    public string? Setting(string key)
        => data.Scalar("SELECT value FROM host_settings WHERE key = $k", [("$k", key)]) as string
           ?? plugin.SettingSpecs.FirstOrDefault(s => s.Key == key)?.Default;

    public void SaveSetting(string key, string value)
        => data.Exec("INSERT INTO host_settings (key, value) VALUES ($k, $v) ON CONFLICT(key) DO UPDATE SET value = $v", ("$k", key), ("$v", value));

    public MemberAccount? Member(long id) => Account(data.Rows("SELECT * FROM host_members WHERE id = $id", [("$id", id)]).FirstOrDefault());
    public MemberAccount? MemberByEmail(string email) => Account(data.Rows("SELECT * FROM host_members WHERE email = $e", [("$e", email)]).FirstOrDefault());
    static MemberAccount? Account(DataRow? r) => r is null ? null : new(r.Id, r.Text("email"), r.Bool("active"), r.Bool("two_factor"));
}

/// <summary>The plug-in's file folder; paths stay inside it.</summary>
public sealed class Files(string root) : IPluginFiles
{
    string Full(string path)
    {
        var full = Path.GetFullPath(Path.Combine(root, path));
        return full.StartsWith(Path.GetFullPath(root) + Path.DirectorySeparatorChar, StringComparison.Ordinal) ? full : throw new ArgumentException("Path outside the file store: " + path);
    }

    public async Task SaveAsync(string path, Stream content, CancellationToken ct)
    {
        var full = Full(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        // Written aside and moved in place, so a file still open for reading can be replaced.
        var part = full + "." + Guid.NewGuid().ToString("N") + ".part";
        await using (var f = File.Create(part)) await content.CopyToAsync(f, ct);
        File.Move(part, full, true);
    }

    public Task<Stream?> OpenAsync(string path, CancellationToken ct) => Task.FromResult<Stream?>(File.Exists(Full(path)) ? File.OpenRead(Full(path)) : null);

    public Task DeleteAsync(string path, CancellationToken ct) { File.Delete(Full(path)); return Task.CompletedTask; }
}

/// <summary>One call of the plug-in: a request, an event, a job or the load step.</summary>
public sealed class HostContext(HostState host, HttpContext? http, RequestData request) : IPluginContext, IPluginMembers, IPluginSettings, IBlockInstance
{
    MemberAccount? member;
    bool memberRead;

    public IReadOnlyDictionary<string, string>? BlockFields { get; init; }
    public bool IsEditorPreview { get; init; }
    public IPluginData Data => host.Data;
    public RequestData Request => request;
    public string T(string key, params string[] args) => host.T(key, args);
    public PluginUser? User => http?.Request.Cookies[HostState.AdminCookie] == host.AdminToken ? new PluginUser(true) : null;
    public IPluginMembers Members => this;
    public IPluginSettings Settings => this;
    public IBlockInstance? Block => BlockFields is null ? null : this;
    public void Log(string message) => Console.WriteLine("[moments] " + message);
    public IPluginFiles Files => host.Files;
    public SiteInfo Site => new(http is null ? "http://127.0.0.1" : http.Request.Scheme + "://" + http.Request.Host, host.SiteName);
    public string? Locale => host.Lang;
    public string Antiforgery => http is null ? "" : Token(http);

    public static string Token(HttpContext http)
    {
        var t = http.RequestServices.GetRequiredService<IAntiforgery>().GetAndStoreTokens(http);
        return $"<input type=\"hidden\" name=\"{t.FormFieldName}\" value=\"{Html.E(t.RequestToken)}\">";
    }

    public MemberAccount? Member
    {
        get
        {
            if (memberRead) return member;
            memberRead = true;
            var token = http?.Request.Cookies[HostState.MemberCookie];
            if (token is not null && host.Data.Scalar("SELECT member_id FROM host_sessions WHERE token = $t", [("$t", token)]) is long id)
                member = host.Member(id) is { IsActive: true } m ? m : null;
            return member;
        }
    }

    string? IPluginSettings.Get(string key) => host.Setting(key);
    bool IPluginSettings.GetBool(string key) => host.Setting(key) is "true" or "1" or "on";
    string? IBlockInstance.Get(string fieldName) => BlockFields?.GetValueOrDefault(fieldName);

    Task<MemberAccount?> IPluginMembers.FindAsync(long id, CancellationToken ct) => Task.FromResult(host.Member(id));
    Task<MemberAccount?> IPluginMembers.FindByEmailAsync(string email, CancellationToken ct) => Task.FromResult(host.MemberByEmail(email));

    Task<InviteResult> IPluginMembers.InviteAsync(string email, string displayName, string returnPath, CancellationToken ct)
    {
        if (host.MemberByEmail(email) is { } known) return Task.FromResult(new InviteResult(known, "exists"));
        host.Data.Exec("INSERT INTO host_members (email, name) VALUES ($e, $n)", ("$e", email), ("$n", displayName));
        return Task.FromResult(new InviteResult(host.MemberByEmail(email), "created"));
    }

    Task IPluginMembers.SignInAsync(MemberAccount account, bool rotateSession, CancellationToken ct)
    {
        if (http is null) throw new InvalidOperationException("No request to sign in.");
        if (host.Member(account.Id) is not { IsActive: true, TwoFactorEnabled: false }) throw new InvalidOperationException("The account is locked or needs its second factor.");
        var old = http.Request.Cookies[HostState.MemberCookie];
        if (old is not null && rotateSession) host.Data.Exec("DELETE FROM host_sessions WHERE token = $t", ("$t", old));
        var token = !rotateSession && old is not null ? old : Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        host.Data.Exec("INSERT OR REPLACE INTO host_sessions (token, member_id) VALUES ($t, $m)", ("$t", token), ("$m", account.Id));
        http.Response.Cookies.Append(HostState.MemberCookie, token, new CookieOptions { HttpOnly = true, SameSite = SameSiteMode.Lax, Path = "/" });
        (member, memberRead) = (account, true);
        return Task.CompletedTask;
    }

    Task IPluginMembers.SignOutAsync(CancellationToken ct)
    {
        if (http?.Request.Cookies[HostState.MemberCookie] is { } token) host.Data.Exec("DELETE FROM host_sessions WHERE token = $t", ("$t", token));
        http?.Response.Cookies.Delete(HostState.MemberCookie);
        (member, memberRead) = (null, true);
        return Task.CompletedTask;
    }

    Task<bool> IPluginMembers.ResetTwoFactorAsync(long memberId, CancellationToken ct)
        => Task.FromResult(host.Data.Exec("UPDATE host_members SET two_factor = 0 WHERE id = $id", ("$id", memberId)) > 0);

    Task IPluginMembers.DeleteAsync(long memberId, CancellationToken ct)
    {
        host.Data.Exec("DELETE FROM host_sessions WHERE member_id = $id", ("$id", memberId));
        host.Data.Exec("DELETE FROM host_members WHERE id = $id", ("$id", memberId));
        return Task.CompletedTask;
    }
}
