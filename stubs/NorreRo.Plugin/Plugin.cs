/*
 * Stand-in for the host CMS's plug-in SDK: the wiring, the per-call context, requests and results.
 * Only the members the Moments plug-in calls; the example host (stubs/Host) implements the interfaces.
 */
using System.Text.Json.Nodes;
using NorreRo.Plugin.Admin;

namespace NorreRo.Plugin.Abstractions;

public interface IPlugin { void Configure(IPluginBuilder b); }

public interface IPluginBuilder
{
    IDataBuilder Data { get; }
    ISettingsBuilder Settings { get; }
    IAdminBuilder Admin { get; }
    ILifecycle Lifecycle { get; }
    void Strings(string language, IReadOnlyDictionary<string, string> texts);
    void Route(string path, Func<IPluginContext, CancellationToken, Task<PluginResult>> handler, PublicRouteOptions options);
    void Block(BlockSpec spec, Func<IPluginContext, CancellationToken, Task<PluginResult>> render);
    void On(string eventName, Func<IPluginContext, JsonNode?, Task> handler);
    void On(string eventName, Func<IPluginContext, JsonNode?, CancellationToken, Task<JsonNode?>> handler);
    void Job(string name, JobSchedule schedule, Func<IPluginContext, Task> run);
    void Menu(PluginMenuProvider provider);
    void Operation(PluginOperationSpec spec, Func<IPluginContext, JsonNode?, CancellationToken, Task<JsonNode?>> handler);
}

public interface ILifecycle { void OnLoad(Func<IPluginContext, Task> step); }

public sealed record JobSchedule(TimeSpan Interval)
{
    public static JobSchedule EveryInterval(TimeSpan interval) => new(interval);
}

/// <summary>A setting the plug-in declares; the host shows it in its group and saves it.</summary>
public enum SettingKind { Text, TextArea, Bool, Number, Select, List }
public sealed record SettingSpec(string Group, string Key, SettingKind Kind, string LabelKey, string? HelpKey, string Default)
{
    public IReadOnlyList<(string Value, string LabelKey)> Options { get; init; } = [];
    public string? AddKey { get; init; }
    public int Min { get; init; }
    public int Max { get; init; }
}
public interface ISettingsBuilder { void Add(SettingSpec spec); }

public interface IPluginContext
{
    IPluginData Data { get; }
    RequestData Request { get; }
    string T(string key, params string[] args);
    PluginUser? User { get; }
    MemberAccount? Member { get; }
    IPluginMembers Members { get; }
    IPluginSettings Settings { get; }
    IBlockInstance? Block { get; }
    void Log(string message);
    bool IsEditorPreview { get; }
    IPluginFiles Files { get; }
    SiteInfo Site { get; }
    string? Locale { get; }
    string Antiforgery { get; }
}

public sealed record PluginUser(bool IsAdmin);
public sealed record SiteInfo(string Origin, string Name);
public interface IPluginSettings { string? Get(string key); bool GetBool(string key); }
public interface IBlockInstance { string? Get(string fieldName); }

public interface IPluginFiles
{
    Task SaveAsync(string path, Stream content, CancellationToken ct);
    Task<Stream?> OpenAsync(string path, CancellationToken ct);
    Task DeleteAsync(string path, CancellationToken ct);
}

public sealed record MemberAccount(long Id, string Email, bool IsActive, bool TwoFactorEnabled);
public sealed record InviteResult(MemberAccount? Account, string Status);

public interface IPluginMembers
{
    Task<MemberAccount?> FindAsync(long id, CancellationToken ct = default);
    Task<MemberAccount?> FindByEmailAsync(string email, CancellationToken ct);
    Task<InviteResult> InviteAsync(string email, string displayName, string returnPath, CancellationToken ct);
    Task SignInAsync(MemberAccount account, bool rotateSession, CancellationToken ct);
    Task SignOutAsync(CancellationToken ct);
    Task<bool> ResetTwoFactorAsync(long memberId, CancellationToken ct);
    Task DeleteAsync(long memberId, CancellationToken ct);
}

/// <summary>The current request; every reader gives "" for what is absent.</summary>
public class RequestData
{
    static readonly IReadOnlyDictionary<string, string> None = new Dictionary<string, string>();
    public bool IsPost { get; init; }
    public string Path { get; init; } = "";
    public string RemoteAddress { get; init; } = "";
    public IReadOnlyDictionary<string, string> Query { get; init; } = None;
    public IReadOnlyDictionary<string, string> Form { get; init; } = None;
    public IReadOnlyDictionary<string, string> Route { get; init; } = None;
    public IReadOnlyDictionary<string, string> Headers { get; init; } = None;
    public IReadOnlyList<UploadedFile> Files { get; init; } = [];
    public string Action => F("action");
    public string F(string name) => Form.GetValueOrDefault(name) ?? "";
    public string Q(string name) => Query.GetValueOrDefault(name) ?? "";
    public string R(string name) => Route.GetValueOrDefault(name) ?? "";
    public string Header(string name) => Headers.GetValueOrDefault(name) ?? "";
    public UploadedFile? File(string field) => Files.FirstOrDefault(f => f.Field == field);
}

public sealed class UploadedFile(string fieldName, string fileName, long length, Func<Stream> open)
{
    public string Field => fieldName;
    public string FileName => fileName;
    public long Length => length;
    public Stream OpenRead() => open();
}

public enum ResultKind { Page, UiPage, Fragment, Text, Json, File, Stream, Status, Redirect }

/// <summary>What a handler answers; the host turns it into HTTP.</summary>
public sealed class PluginResult
{
    public ResultKind Kind { get; private init; }
    public int StatusCode { get; private init; } = 200;
    public string? Html { get; private init; }
    public UiNode? Body { get; private init; }
    public string? Title { get; private init; }
    public string? ContentType { get; private init; }
    public JsonNode? JsonBody { get; private init; }
    public byte[]? Bytes { get; private init; }
    public Stream? Content { get; private init; }
    public string? DownloadName { get; private init; }
    public string? Url { get; private init; }
    public string? Message { get; private init; }
    public bool Error { get; private init; }
    public List<(string Name, string Value)> Headers { get; } = [];

    public static PluginResult NotFound() => Status(404);
    public static PluginResult Status(int status) => new() { Kind = ResultKind.Status, StatusCode = status };
    public static PluginResult Redirect(string url, string? message = null, bool error = false) => new() { Kind = ResultKind.Redirect, Url = url, Message = message, Error = error };
    public static PluginResult Page(UiNode body, string title) => new() { Kind = ResultKind.UiPage, Body = body, Title = title };
    public static PluginResult Page(string html, string title) => new() { Kind = ResultKind.Page, Html = html, Title = title };
    public static PluginResult Fragment(string html) => new() { Kind = ResultKind.Fragment, Html = html };
    public static PluginResult Text(string text, string contentType) => new() { Kind = ResultKind.Text, Html = text, ContentType = contentType };
    public static PluginResult Json(JsonNode body, int status = 200) => new() { Kind = ResultKind.Json, JsonBody = body, StatusCode = status };
    public static PluginResult File(byte[] content, string contentType) => new() { Kind = ResultKind.File, Bytes = content, ContentType = contentType };
    public static PluginResult FromStream(Stream stream, string contentType, string? downloadName) => new() { Kind = ResultKind.Stream, Content = stream, ContentType = contentType, DownloadName = downloadName };
    public PluginResult WithHeader(string name, string value) { Headers.Add((name, value)); return this; }
}

public enum PluginMethod { Any, Get, Post }

public sealed class PublicRouteOptions
{
    public PluginMethod Methods { get; init; }
    public bool Antiforgery { get; init; }
    public bool DefaultLanguageOnly { get; init; }
    public int PostsPerMinute { get; init; }
}

public enum FieldKind { Text, TextArea, Select }
public sealed record BlockOption(string Value, string LabelKey);
public sealed record BlockField(string Name, string LabelKey, FieldKind Kind)
{
    public string Placeholder { get; init; } = "";
    public string Help { get; init; } = "";
    public string Default { get; init; } = "";
    public IReadOnlyList<BlockOption> Options { get; init; } = [];
}
public sealed class BlockSpec(string id, string nameKey, string descriptionKey)
{
    public string Id => id;
    public string NameKey => nameKey;
    public string DescriptionKey => descriptionKey;
    public string Category { get; init; } = "";
    public string IconSvg { get; init; } = "";
    public IReadOnlyList<BlockField> Fields { get; init; } = [];
}

public delegate Task<IReadOnlyList<MenuEntry>> PluginMenuProvider(IPluginContext ctx, string menuName, CancellationToken ct);
public sealed record MenuEntry(string Label, string Href)
{
    public string Icon { get; init; } = "";
    public int Order { get; init; }
    public IReadOnlyList<MenuEntry> Children { get; init; } = [];
}

public enum AdminGroup { Content }
public sealed record AttentionNote(string Source, string Text, string Href) { public UiTone Tone { get; init; } }

public interface IAdminBuilder
{
    IAdminSection Section(string title, string icon, AdminGroup group, int order);
    void Attention(Func<IPluginContext, CancellationToken, Task<List<AttentionNote>>> notes);
}

public interface IAdminSection
{
    IAdminSection Page(string path, string? title, Func<IPluginContext, CancellationToken, Task<PluginResult>> handler);
    IAdminSection Link(string labelKey, string path, string icon, string? title = null, bool badge = false, string? prefix = null);
    IAdminSection Badge(Func<IPluginContext, CancellationToken, Task<string?>> badge);
}
