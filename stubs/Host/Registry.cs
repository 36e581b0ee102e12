/*
 * Stand-in for the CMS's plug-in loader: what the plug-in registers in Configure, collected so
 * the example host can serve it.
 */
using System.Text.Json.Nodes;
using NorreRo.Plugin.Admin;

namespace NorreRo.Host;

public delegate Task<PluginResult> Handler(IPluginContext ctx, CancellationToken ct);

public sealed record Route(string Path, Handler Run, PublicRouteOptions Options);
public sealed record AdminPage(string Path, Handler Run);
public sealed record AdminLink(string LabelKey, string Path, string Icon, bool Badge, string? Prefix);

/// <summary>Everything one plug-in registered.</summary>
public sealed class Registry(SqliteData data) : IPluginBuilder, ISettingsBuilder, IAdminBuilder, IAdminSection, ILifecycle
{
    public Dictionary<string, Dictionary<string, string>> Texts { get; } = [];
    public List<SettingSpec> SettingSpecs { get; } = [];
    public List<Route> Routes { get; } = [];
    public List<(BlockSpec Spec, Handler Render)> Blocks { get; } = [];
    public List<(string Event, Func<IPluginContext, JsonNode?, Task> Run)> Events { get; } = [];
    public List<(string Event, Func<IPluginContext, JsonNode?, CancellationToken, Task<JsonNode?>> Run)> Requests { get; } = [];
    public List<(string Name, TimeSpan Every, Func<IPluginContext, Task> Run)> Jobs { get; } = [];
    public List<PluginMenuProvider> Menus { get; } = [];
    public Dictionary<string, (PluginOperationSpec Spec, Func<IPluginContext, JsonNode?, CancellationToken, Task<JsonNode?>> Run)> Operations { get; } = [];
    public List<Func<IPluginContext, Task>> LoadSteps { get; } = [];
    public List<Func<IPluginContext, CancellationToken, Task<List<AttentionNote>>>> Attentions { get; } = [];
    public string SectionTitle { get; private set; } = "";
    public string SectionSlug => SectionTitle.ToLowerInvariant();
    public List<AdminPage> Pages { get; } = [];
    public List<AdminLink> Links { get; } = [];
    public Func<IPluginContext, CancellationToken, Task<string?>>? SectionBadge { get; private set; }

    public IDataBuilder Data => data;
    public ISettingsBuilder Settings => this;
    public IAdminBuilder Admin => this;
    public ILifecycle Lifecycle => this;

    public void Strings(string language, IReadOnlyDictionary<string, string> texts) => Texts[language] = new(texts);
    public void Route(string path, Func<IPluginContext, CancellationToken, Task<PluginResult>> handler, PublicRouteOptions options) => Routes.Add(new(path, new(handler), options));
    public void Block(BlockSpec spec, Func<IPluginContext, CancellationToken, Task<PluginResult>> render) => Blocks.Add((spec, new(render)));
    public void On(string eventName, Func<IPluginContext, JsonNode?, Task> handler) => Events.Add((eventName, handler));
    public void On(string eventName, Func<IPluginContext, JsonNode?, CancellationToken, Task<JsonNode?>> handler) => Requests.Add((eventName, handler));
    public void Job(string name, JobSchedule schedule, Func<IPluginContext, Task> run) => Jobs.Add((name, schedule.Interval, run));
    public void Menu(PluginMenuProvider provider) => Menus.Add(provider);
    public void Operation(PluginOperationSpec spec, Func<IPluginContext, JsonNode?, CancellationToken, Task<JsonNode?>> handler) => Operations[spec.Name] = (spec, handler);
    public void Add(SettingSpec spec) => SettingSpecs.Add(spec);
    public void OnLoad(Func<IPluginContext, Task> step) => LoadSteps.Add(step);
    public void Attention(Func<IPluginContext, CancellationToken, Task<List<AttentionNote>>> notes) => Attentions.Add(notes);

    public IAdminSection Section(string title, string icon, AdminGroup group, int order) { SectionTitle = title; return this; }
    public IAdminSection Page(string path, string? title, Func<IPluginContext, CancellationToken, Task<PluginResult>> handler) { Pages.Add(new(path, new(handler))); return this; }
    public IAdminSection Link(string labelKey, string path, string icon, string? title = null, bool badge = false, string? prefix = null) { Links.Add(new(labelKey, path, icon, badge, prefix)); return this; }
    public IAdminSection Badge(Func<IPluginContext, CancellationToken, Task<string?>> badge) { SectionBadge = badge; return this; }
}
