/*
 * Stand-in for the CMS's data service: the plug-in's declared tables in one SQLite file. Every
 * table gets an id primary key; queries become SQL with parameters, and only declared column
 * names reach the SQL text.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace NorreRo.Host;

public sealed class SqliteData(string connection) : IPluginData, IDataBuilder
{
    readonly Dictionary<string, HashSet<string>> tables = [];

    public SqliteConnection Open()
    {
        var c = new SqliteConnection(connection);
        c.Open();
        return c;
    }

    /// <summary>Runs one statement with its parameters.</summary>
    public int Exec(string sql, params (string Name, object? Value)[] args)
    {
        using var c = Open();
        using var cmd = Command(c, sql, args);
        return cmd.ExecuteNonQuery();
    }

    static SqliteCommand Command(SqliteConnection c, string sql, IEnumerable<(string Name, object? Value)> args)
    {
        var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (n, v) in args) cmd.Parameters.AddWithValue(n, Value(v));
        return cmd;
    }

    static object Value(object? v) => v switch
    {
        null => DBNull.Value,
        DateTime d => d.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture),
        bool b => b ? 1L : 0L,
        _ => v,
    };

    public void Table(string name, Func<TableBuilder, TableBuilder> columns)
    {
        var t = columns(new TableBuilder());
        tables[name] = [.. t.Columns.Select(c => c.Name), "id"];
        var cols = string.Join(", ", t.Columns.Select(c => $"\"{c.Name}\" {c.Type}{(c.Required ? " NOT NULL" : "")}{(c.Default is null ? "" : " DEFAULT " + (c.Type == "TEXT" ? "'" + c.Default.Replace("'", "''") + "'" : long.Parse(c.Default, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)))}"));
        Exec($"CREATE TABLE IF NOT EXISTS \"{name}\" (id INTEGER PRIMARY KEY AUTOINCREMENT, {cols})");
        foreach (var (unique, idx) in t.Indexes)
            Exec($"CREATE {(unique ? "UNIQUE " : "")}INDEX IF NOT EXISTS \"ix_{name}_{string.Join("_", idx)}\" ON \"{name}\" ({string.Join(", ", idx.Select(i => "\"" + i + "\""))})");
    }

    public IDataTable Table(string name) => tables.TryGetValue(name, out var cols) ? new SqliteTable(this, name, cols) : throw new ArgumentException("Unknown table " + name);

    /// <summary>Reads every row of a SELECT as DataRows.</summary>
    public List<DataRow> Rows(string sql, IEnumerable<(string, object?)> args)
    {
        using var c = Open();
        using var cmd = Command(c, sql, args);
        using var r = cmd.ExecuteReader();
        var rows = new List<DataRow>();
        while (r.Read())
        {
            var values = new Dictionary<string, object?>();
            for (var i = 0; i < r.FieldCount; i++) values[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i);
            rows.Add(new DataRow((long)values["id"]!, values));
        }
        return rows;
    }

    public object? Scalar(string sql, IEnumerable<(string, object?)> args)
    {
        using var c = Open();
        using var cmd = Command(c, sql, args);
        return cmd.ExecuteScalar();
    }
}

sealed class SqliteTable(SqliteData db, string name, HashSet<string> columns) : IDataTable
{
    string Col(string c) => columns.Contains(c) ? "\"" + c + "\"" : throw new ArgumentException($"Unknown column {name}.{c}");

    (string Sql, List<(string, object?)> Args) Where(DataQuery? q, List<(string, object?)>? args = null)
    {
        args ??= [];
        var groups = new List<string>();
        foreach (var alternatives in q?.Filters ?? [])
            groups.Add("(" + string.Join(" OR ", alternatives.Select(f =>
            {
                if (f.Op == DataOp.IsNull || f.Op == DataOp.Equal && f.Value is null) return Col(f.Column) + " IS NULL";
                var p = "$w" + args.Count;
                args.Add((p, f.Value));
                return Col(f.Column) + (f.Op == DataOp.Greater ? " > " : " = ") + p;
            })) + ")");
        var sql = groups.Count > 0 ? " WHERE " + string.Join(" AND ", groups) : "";
        return (sql, args);
    }

    string Select(DataQuery q, out List<(string, object?)> args)
    {
        var (where, a) = Where(q);
        args = a;
        var order = q.Orders.Count > 0 ? " ORDER BY " + string.Join(", ", q.Orders.Select(o => Col(o.Column) + (o.Descending ? " DESC" : ""))) : "";
        var page = q.Take is { } take ? $" LIMIT {take} OFFSET {q.Skip ?? 0}" : "";
        return $"SELECT * FROM \"{name}\"{where}{order}{page}";
    }

    (string Set, List<(string, object?)> Args) Set(IReadOnlyDictionary<string, object?> values)
    {
        var args = new List<(string, object?)>();
        var set = string.Join(", ", values.Select(kv => { var p = "$s" + args.Count; args.Add((p, kv.Value)); return Col(kv.Key) + " = " + p; }));
        return (set, args);
    }

    public Task<long> InsertAsync(IReadOnlyDictionary<string, object?> values, CancellationToken ct)
    {
        var args = values.Select((kv, i) => ("$v" + i, kv.Value)).ToList();
        var sql = values.Count == 0 ? $"INSERT INTO \"{name}\" DEFAULT VALUES RETURNING id"
            : $"INSERT INTO \"{name}\" ({string.Join(", ", values.Keys.Select(Col))}) VALUES ({string.Join(", ", args.Select(a => a.Item1))}) RETURNING id";
        return Task.FromResult((long)db.Scalar(sql, args)!);
    }

    public Task<int> UpdateAsync(long id, IReadOnlyDictionary<string, object?> values, CancellationToken ct)
        => UpdateWhereAsync(DataQuery.Everything.Eq("id", id), values, ct);

    public Task<int> UpdateWhereAsync(DataQuery where, IReadOnlyDictionary<string, object?> values, CancellationToken ct)
    {
        if (values.Count == 0) return Task.FromResult(0);
        var (set, args) = Set(values);
        var (w, all) = Where(where, args);
        return Task.FromResult(db.Exec($"UPDATE \"{name}\" SET {set}{w}", [.. all]));
    }

    public Task<long?> IncrementAsync(long id, string column, long delta, long? atLeast, CancellationToken ct)
    {
        var v = db.Scalar($"UPDATE \"{name}\" SET {Col(column)} = MAX(COALESCE({Col(column)}, 0) + $d, COALESCE($min, -9223372036854775808)) WHERE id = $id RETURNING {Col(column)}", [("$d", delta), ("$min", atLeast), ("$id", id)]);
        return Task.FromResult(v is long l ? l : (long?)null);
    }

    public Task<int> DeleteAsync(long id, CancellationToken ct) => DeleteWhereAsync(DataQuery.Everything.Eq("id", id), ct);

    public Task<int> DeleteWhereAsync(DataQuery where, CancellationToken ct)
    {
        var (w, args) = Where(where);
        return Task.FromResult(db.Exec($"DELETE FROM \"{name}\"{w}", [.. args]));
    }

    public Task<DataRow?> GetAsync(long id, CancellationToken ct) => FindAsync(DataQuery.Everything.Eq("id", id), ct);

    public async Task<DataRow?> FindAsync(DataQuery query, CancellationToken ct) => (await QueryAsync(query.Page(0, 1), ct)).FirstOrDefault();

    public Task<IReadOnlyList<DataRow>> QueryAsync(DataQuery query, CancellationToken ct)
        => Task.FromResult<IReadOnlyList<DataRow>>(db.Rows(Select(query, out var args), args));

    public Task<long> CountAsync(DataQuery? query, CancellationToken ct)
    {
        var (w, args) = Where(query);
        return Task.FromResult((long)db.Scalar($"SELECT COUNT(*) FROM \"{name}\"{w}", args)!);
    }
}
