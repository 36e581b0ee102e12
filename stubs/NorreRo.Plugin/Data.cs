/*
 * Stand-in for the host CMS's plug-in SDK: table declarations, queries and rows. The example host
 * (stubs/Host) implements IPluginData and IDataTable over SQLite.
 */
using System.Globalization;

namespace NorreRo.Plugin.Abstractions;

public interface IDataBuilder { void Table(string name, Func<TableBuilder, TableBuilder> columns); }

public sealed record ColumnSpec(string Name, string Type, bool Required, string? Default);

/// <summary>Collects one table's columns and indexes; every table also has an id primary key.</summary>
public sealed class TableBuilder
{
    public List<ColumnSpec> Columns { get; } = [];
    public List<(bool Unique, string[] Columns)> Indexes { get; } = [];
    TableBuilder Add(ColumnSpec c) { Columns.Add(c); return this; }
    public TableBuilder Text(string name, bool required, bool longText, string? defaultValue) => Add(new(name, "TEXT", required, defaultValue));
    public TableBuilder Int(string name, bool required, string? defaultValue) => Add(new(name, "INTEGER", required, defaultValue));
    public TableBuilder Bool(string name, bool required, string? defaultValue) => Add(new(name, "INTEGER", required, defaultValue));
    public TableBuilder Timestamp(string name, bool required) => Add(new(name, "TEXT", required, null));
    public TableBuilder Index(string[] columns) { Indexes.Add((false, columns)); return this; }
    public TableBuilder UniqueIndex(string[] columns) { Indexes.Add((true, columns)); return this; }
}

public interface IPluginData { IDataTable Table(string name); }

public interface IDataTable
{
    Task<long> InsertAsync(IReadOnlyDictionary<string, object?> values, CancellationToken ct);
    Task<int> UpdateAsync(long id, IReadOnlyDictionary<string, object?> values, CancellationToken ct);
    Task<int> UpdateWhereAsync(DataQuery where, IReadOnlyDictionary<string, object?> values, CancellationToken ct);
    Task<long?> IncrementAsync(long id, string column, long delta, long? atLeast, CancellationToken ct);
    Task<int> DeleteAsync(long id, CancellationToken ct);
    Task<int> DeleteWhereAsync(DataQuery where, CancellationToken ct);
    Task<DataRow?> GetAsync(long id, CancellationToken ct);
    Task<DataRow?> FindAsync(DataQuery query, CancellationToken ct);
    Task<IReadOnlyList<DataRow>> QueryAsync(DataQuery query, CancellationToken ct);
    Task<long> CountAsync(DataQuery? query, CancellationToken ct);
}

public enum DataOp { Equal, IsNull, Greater, Gt = Greater }

public sealed record DataFilter(string Column, DataOp Op, object? Value);

/// <summary>An immutable query: groups of alternatives joined by AND, sort keys in order, and a page.</summary>
public sealed record DataQuery
{
    public static DataQuery Everything { get; } = new();
    public IReadOnlyList<DataFilter[]> Filters { get; private init; } = [];
    public IReadOnlyList<(string Column, bool Descending)> Orders { get; private init; } = [];
    public int? Skip { get; private init; }
    public int? Take { get; private init; }
    public DataQuery Eq(string column, object? value) => Either(new DataFilter(column, DataOp.Equal, value));
    public DataQuery Where(string column, DataOp op, object? value) => Either(new DataFilter(column, op, value));
    public DataQuery Either(params DataFilter[] alternatives) => this with { Filters = [.. Filters, alternatives] };
    public DataQuery OrderBy(string column, bool descending) => this with { Orders = [.. Orders, (column, descending)] };
    public DataQuery Page(int index, int size) => this with { Skip = index * size, Take = size };
}

/// <summary>One row; Text gives "" and Timestamp null for a missing value.</summary>
public sealed class DataRow(long id, IReadOnlyDictionary<string, object?> values)
{
    public long Id => id;
    object? V(string c) => values.TryGetValue(c, out var v) && v is not DBNull ? v : null;
    public string Text(string column) => Convert.ToString(V(column), CultureInfo.InvariantCulture) ?? "";
    public long Int(string column) => V(column) is { } v ? Convert.ToInt64(v, CultureInfo.InvariantCulture) : 0;
    public bool Bool(string column) => Int(column) != 0;
    public DateTime? Timestamp(string column) => V(column) switch
    {
        DateTime d => d,
        string s when DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d) => d,
        _ => null,
    };
}
