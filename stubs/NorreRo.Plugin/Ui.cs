/*
 * Stand-in for the host CMS's plug-in SDK: the admin UI model. Pages are trees of records built
 * through Ui; the example host (stubs/Host) renders them as plain HTML. Null children are skipped.
 */
namespace NorreRo.Plugin.Abstractions;

public enum UiTone { Neutral, Accent, Brand, Success, Warning, Pending = Warning, Error, Danger = Error }
public enum UiButtonKind { Primary, Secondary, Soft, Subtle, Ghost, Success, Danger, Critical = Danger }
public enum UiInputType { Text, Password, DateTimeLocal }

public abstract record UiNode;
public sealed record UiBox(string Kind, UiNode?[] Items) : UiNode;
public sealed record UiGrid(int Min, UiNode?[] Items) : UiNode;
public sealed record UiColumns(UiNode?[] Left, UiNode?[] Right) : UiNode;
public sealed record UiCard(string? Title, UiNode?[] Items) : UiNode;
public sealed record UiPageHead(string Lead, string Title, UiNode?[] Actions) : UiNode;
public sealed record UiHtml(string Html) : UiNode;
public sealed record UiText(string Kind, string Text, UiTone Tone = UiTone.Neutral) : UiNode;
public sealed record UiBadge(string Text, UiTone Tone) : UiNode;
public sealed record UiImg(string Src, string Alt, int? Size) : UiNode;
public sealed record UiKeyValue((string Key, string Value)[] Pairs) : UiNode;
public sealed record UiStat(string Label, string Value, string Note, UiTone Tone, string Href) : UiNode;
public sealed record UiStats(UiStat[] Stats) : UiNode;
public sealed record UiTab(string Label, string Href, bool Active) : UiNode;
public sealed record UiTabs(UiTab[] Tabs) : UiNode;
public sealed record UiButton(string Label, string Href, UiButtonKind Kind, string? Icon) : UiNode { public bool NewTab { get; init; } }
public sealed record UiAction(string Label, IReadOnlyDictionary<string, string> Hidden, UiButtonKind Kind, string? Confirm, string? Icon) : UiNode { public bool WithLabel { get; init; } }
public sealed record UiLink(string Label, string Href, bool NewTab) : UiNode;
public sealed record UiColumn(string Label, bool Numeric, bool Right) : UiNode { public bool Phone { get; init; } = true; }
public sealed record UiTableRow(string Search, object?[] Cells);
public sealed record UiTable(UiColumn[] Columns, UiTableRow[] Rows, string? Search, int PageSize, string? Empty) : UiNode { public UiNode[] Below { get; init; } = []; }
public sealed record UiHidden(string Name, string Value) : UiNode;
public sealed record UiOption(string Value, string Label);
public sealed record UiField(string Kind, string Name, string Label, string Value) : UiNode
{
    public bool Required { get; init; }
    public string Placeholder { get; init; } = "";
    public string Help { get; init; } = "";
    public int MaxLength { get; init; }
    public int Rows { get; init; }
    public UiOption[] Options { get; init; } = [];
    public string[] Suggestions { get; init; } = [];
}
public sealed record UiCheckbox(string Name, string Label, bool Checked) : UiNode;
public sealed record UiSubmit(string Label, UiButtonKind Kind) : UiNode;

public static class Ui
{
    public static UiNode Stack(params UiNode?[] children) => new UiBox("stack", children);
    public static UiNode Inline(params UiNode?[] items) => new UiBox("inline", items);
    public static UiNode Form(params UiNode?[] fields) => new UiBox("form", fields);
    public static UiNode FormActions(params UiNode?[] buttons) => new UiBox("actions", buttons);
    public static UiNode Grid(int minWidthPx, params UiNode?[] items) => new UiGrid(minWidthPx, items);
    public static UiNode Columns(UiNode?[] left, UiNode?[] right) => new UiColumns(left, right);
    public static UiCard Card(string title, params UiNode?[] children) => new(title, children);
    public static UiCard Card(params UiNode?[] children) => new(null, children);
    public static UiNode PageHead(string lead, string title, params UiNode?[] actions) => new UiPageHead(lead, title, actions);
    public static UiNode Html(string html) => new UiHtml(html);
    public static UiNode Muted(string text) => new UiText("muted", text);
    public static UiNode Empty(string text) => new UiText("empty", text);
    public static UiNode Alert(string text, UiTone tone) => new UiText("alert", text, tone);
    public static UiBadge Badge(string text, UiTone tone) => new(text, tone);
    public static UiNode Img(string src, string alt, int? sizePx = null) => new UiImg(src, alt, sizePx);
    public static UiNode KeyValue(params (string, string)[] pairs) => new UiKeyValue(pairs);
    public static UiStat Stat(string label, string value, string note, UiTone tone, string href) => new(label, value, note, tone, href);
    public static UiNode Stats(params UiStat[] stats) => new UiStats(stats);
    public static UiTab Tab(string label, string href, bool active) => new(label, href, active);
    public static UiNode Tabs(params UiTab[] tabs) => new UiTabs(tabs);
    public static UiButton Button(string label, string href, UiButtonKind kind = UiButtonKind.Primary, string? icon = null, bool newTab = false) => new(label, href, kind, icon) { NewTab = newTab };
    public static UiAction Action(string label, IReadOnlyDictionary<string, string> hidden, UiButtonKind kind = UiButtonKind.Primary, string? confirm = null, string? icon = null) => new(label, hidden, kind, confirm, icon);
    public static UiNode Link(string label, string href, bool newTab = false) => new UiLink(label, href, newTab);
    public static UiColumn Column(string label, bool numeric = false, bool right = false) => new(label, numeric, right);
    public static UiTable Table(IEnumerable<UiColumn> columns, IEnumerable<UiTableRow> rows, string? search = null, int pageSize = 50, string? empty = null) => new([.. columns], [.. rows], search, pageSize, empty);
    public static UiTableRow RowFor(string searchText, params object?[] cells) => new(searchText, cells);
    public static UiNode Hidden(string name, string value) => new UiHidden(name, value);
    public static UiField Input(string name, string label, string value, UiInputType type = UiInputType.Text) => new(type switch { UiInputType.Password => "password", UiInputType.DateTimeLocal => "datetime-local", _ => "text" }, name, label, value);
    public static UiField TextArea(string name, string label, string value, int rows) => new("textarea", name, label, value) { Rows = rows };
    public static UiField Select(string name, string label, string selected, params UiOption[] options) => new("select", name, label, selected) { Options = options };
    public static UiOption Option(string value, string label) => new(value, label);
    public static UiField Tags(string name, string label, string commaList, IEnumerable<string> suggestions) => new("tags", name, label, commaList) { Suggestions = [.. suggestions] };
    public static UiNode Checkbox(string name, string label, bool isChecked) => new UiCheckbox(name, label, isChecked);
    public static UiNode Submit(string label, UiButtonKind kind = UiButtonKind.Primary) => new UiSubmit(label, kind);
}
