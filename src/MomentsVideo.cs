/*
 * Videos arrive in pieces: vstart opens an upload session, kept as a row of the untracked meta
 * table (the file store cannot list), vpart stores each piece under u/, and vdone joins them,
 * checks the container, removes the location boxes of an MP4 or MOV in place, stores the video
 * under v/ and its poster stills under p/, and saves the row the way a photo is saved. The hourly
 * job removes the pieces of uploads nobody finished. The admin can replace a video's poster.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace NorreRo.Plugin.Moments;

/// <summary>Video uploads, their poster and their housekeeping.</summary>
public static class MomentsVideo
{
    /// <summary>The size of one piece the script sends.</summary>
    public const int Chunk = 6 * 1024 * 1024;

    /// <summary>An upload untouched this long is abandoned.</summary>
    static readonly TimeSpan Abandoned = TimeSpan.FromHours(6);
    const string Session = "video.";

    public static bool Allowed(IPluginContext ctx) => ctx.Settings.GetBool("videos");
    public static long MaxBytes(IPluginContext ctx) => MomentsSettings.Megabytes(ctx, "maxVideo", 500, 2000);

    /// <summary>A grey poster with a play sign, for a video that has no still yet.</summary>
    public static byte[] Placeholder { get; } = Encoding.UTF8.GetBytes(
        "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 640 480\"><rect width=\"640\" height=\"480\" fill=\"#2b211b\"/><circle cx=\"320\" cy=\"240\" r=\"64\" fill=\"none\" stroke=\"#f5efe7\" stroke-width=\"8\"/><path d=\"M300 205l60 35-60 35z\" fill=\"#f5efe7\"/></svg>");

    public static string ContentType(string file) => Path.GetExtension(file).ToLowerInvariant() switch
    {
        ".mov" or ".qt" => "video/quicktime",
        ".webm" => "video/webm",
        ".m4v" => "video/x-m4v",
        _ => "video/mp4",
    };

    /// <summary>A play length: 75 gives 1:15, 3725 gives 1:02:05.</summary>
    public static string Duration(int seconds)
    {
        var t = TimeSpan.FromSeconds(Math.Max(0, seconds));
        return t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss", CultureInfo.InvariantCulture) : t.ToString(@"m\:ss", CultureInfo.InvariantCulture);
    }

    static JsonObject Fail(string error, bool retry = false) => new() { ["ok"] = false, ["error"] = error, ["retry"] = retry };
    static string Piece(string id, long n) => "u/" + id + "." + n.ToString(CultureInfo.InvariantCulture);

    /// <summary>The open upload of this viewer named by the id field, with its meta row.</summary>
    static async Task<(DataRow Row, JsonObject State)?> OpenAsync(IPluginContext ctx, MomentsStore store, Viewer v, CancellationToken ct)
    {
        var id = ctx.Request.F("id");
        if (id.Length != 32 || !id.All(char.IsAsciiHexDigitLower)) return null;
        if (await store.Meta.FindAsync(DataQuery.Everything.Eq("name", Session + id), ct) is not { } row) return null;
        return JsonNode.Parse(row.Text("value")) is JsonObject s && (long?)s["owner"] == v.Id ? (row, s) : null;
    }

    /// <summary>vstart: checks the video's name and size and opens an upload session.</summary>
    public static async Task<JsonObject> StartAsync(IPluginContext ctx, MomentsStore store, Viewer v, CancellationToken ct)
    {
        if (!Allowed(ctx)) return Fail(ctx.T("moments.video.off"));
        var name = M.Line(Path.GetFileName(ctx.Request.F("name")), 120);
        var ext = Path.GetExtension(name).ToLowerInvariant();
        if (ext is not (".mp4" or ".mov" or ".m4v" or ".webm" or ".qt") || !long.TryParse(ctx.Request.F("size"), NumberStyles.None, CultureInfo.InvariantCulture, out var size) || size == 0)
            return Fail(ctx.T("moments.video.format", name));
        if (size > MaxBytes(ctx)) return Fail(ctx.T("moments.video.tooBig", name, M.Size(ctx, MaxBytes(ctx))));
        var id = Guid.NewGuid().ToString("N");
        var state = new JsonObject
        {
            ["owner"] = v.Id, ["name"] = name, ["ext"] = ext == ".qt" ? ".mov" : ext, ["size"] = size, ["parts"] = 0,
            ["modified"] = ctx.Request.F("modified"), ["album"] = ctx.Request.F("album"), ["tag"] = ctx.Request.F("tag"), ["at"] = DateTime.UtcNow,
        };
        await store.Meta.InsertAsync(new Dictionary<string, object?> { ["name"] = Session + id, ["value"] = state.ToJsonString() }, ct);
        return new JsonObject { ["ok"] = true, ["id"] = id, ["chunk"] = Chunk };
    }

    /// <summary>vpart: stores piece n of an open upload.</summary>
    public static async Task<JsonObject> PartAsync(IPluginContext ctx, MomentsStore store, Viewer v, CancellationToken ct)
    {
        if (await OpenAsync(ctx, store, v, ct) is not var (row, state)) return Fail(ctx.T("moments.video.lost"));
        var size = (long)state["size"]!;
        var part = ctx.Request.File("part");
        if (!int.TryParse(ctx.Request.F("n"), NumberStyles.None, CultureInfo.InvariantCulture, out var n) || (long)n * Chunk >= size
            || part is null || part.Length != Math.Min(Chunk, size - (long)n * Chunk) || n > (int)state["parts"]!)
            return Fail(ctx.T("moments.video.lost"));
        try
        {
            await using (var s = part.OpenRead()) await ctx.Files.SaveAsync(Piece(row.Text("name")[Session.Length..], n), s, ct);
        }
        catch (IOException) { return Fail(ctx.T("moments.video.lost"), true); }
        state["parts"] = Math.Max((int)state["parts"]!, n + 1);
        state["at"] = DateTime.UtcNow;
        await store.Meta.UpdateAsync(row.Id, new Dictionary<string, object?> { ["value"] = state.ToJsonString() }, ct);
        return new JsonObject { ["ok"] = true };
    }

    /// <summary>vdone: joins the pieces and saves the video with its poster; the error, or null, and whether it waits for approval.</summary>
    public static async Task<(string? Error, bool Pending)> DoneAsync(IPluginContext ctx, MomentsStore store, Viewer v, CancellationToken ct)
    {
        var pending = ctx.Settings.GetBool("uploadApproval") && !v.Admin;
        if (await OpenAsync(ctx, store, v, ct) is not var (row, state)) return (ctx.T("moments.video.lost"), pending);
        var id = row.Text("name")[Session.Length..];
        var size = (long)state["size"]!;
        var name = (string)state["name"]!;
        var parts = (int)((size + Chunk - 1) / Chunk);
        if ((int)state["parts"]! < parts) return (ctx.T("moments.video.lost"), pending);
        var bytes = new byte[size];
        for (var n = 0; n < parts; n++)
        {
            await using var s = await ctx.Files.OpenAsync(Piece(id, n), ct);
            if (s is null) return (ctx.T("moments.video.lost"), pending);
            await s.ReadExactlyAsync(bytes.AsMemory((int)((long)n * Chunk), (int)Math.Min(Chunk, size - (long)n * Chunk)), ct);
        }
        await DropAsync(ctx, store, row, parts, ct);
        if (!(MomentsImage.At(bytes, 4, "ftyp") || bytes.Length >= 4 && BinaryPrimitives.ReadUInt32BigEndian(bytes) == 0x1A45DFA3))
            return (ctx.T("moments.video.format", name), pending);
        StripLocation(bytes, 0, bytes.Length);

        var key = Guid.NewGuid().ToString("N");
        var file = "v/" + key + (string)state["ext"]!;
        await using (var body = new MemoryStream(bytes)) await ctx.Files.SaveAsync(file, body, ct);
        var (view, thumb) = await PosterAsync(ctx, "p/" + key, ct);
        var (album, tag) = await MomentsUpload.PlaceAsync(ctx, store, v, (string?)state["album"] ?? "", (string?)state["tag"] ?? "", ct);
        int.TryParse(ctx.Request.F("w"), out var w);
        int.TryParse(ctx.Request.F("h"), out var h);
        var seconds = double.TryParse(ctx.Request.F("duration"), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && d is > 0 and < 1e6 ? (int)Math.Round(d) : 0;
        await MomentsUpload.AddRowAsync(store, v, new Dictionary<string, object?>
        {
            ["file"] = file, ["view"] = view ?? "", ["thumb"] = thumb ?? view ?? "", ["file_name"] = name, ["size"] = size,
            ["width"] = Math.Clamp(w, 0, 20_000), ["height"] = Math.Clamp(h, 0, 20_000),
            ["taken"] = MomentsUpload.Taken("", (string?)state["modified"] ?? ""), ["kind"] = "video", ["duration"] = seconds,
        }, pending, album, tag, ct);
        return (null, pending);
    }

    /// <summary>Stores the posted view and thumb stills under key; the view is needed, a bad thumb gives way to it.</summary>
    static async Task<(string? View, string? Thumb)> PosterAsync(IPluginContext ctx, string key, CancellationToken ct)
    {
        async Task<string?> SaveAsync(string field, string suffix, long max)
        {
            if (ctx.Request.File(field) is not { Length: > 0 } f || f.Length > max) return null;
            using var ms = new MemoryStream();
            await using (var s = f.OpenRead()) await s.CopyToAsync(ms, ct);
            var ext = MomentsImage.Sniff(ms.ToArray());
            if (ext.Length == 0) return null;
            ms.Position = 0;
            await ctx.Files.SaveAsync(key + suffix + ext, ms, ct);
            return key + suffix + ext;
        }
        var view = await SaveAsync("view", "-v", MomentsUpload.MaxView);
        return view is null ? (null, null) : (view, await SaveAsync("thumb", "-t", MomentsUpload.MaxThumb) ?? view);
    }

    /// <summary>The admin's new poster for a video; false when the posted stills are not usable.</summary>
    public static async Task<bool> SetPosterAsync(IPluginContext ctx, MomentsStore store, Photo p, CancellationToken ct)
    {
        var (view, thumb) = await PosterAsync(ctx, "p/" + Guid.NewGuid().ToString("N"), ct);
        if (view is null) return false;
        var row = new Dictionary<string, object?> { ["view"] = view, ["thumb"] = thumb };
        if (p.Width <= 0 && int.TryParse(ctx.Request.F("w"), out var w) && int.TryParse(ctx.Request.F("h"), out var h))
        { row["width"] = Math.Clamp(w, 0, 20_000); row["height"] = Math.Clamp(h, 0, 20_000); }
        await store.Photos.UpdateAsync(p.Id, row, ct);
        foreach (var old in new[] { p.View, p.Thumb }.Where(f => f.Length > 0 && f != p.File).Distinct())
            await ctx.Files.DeleteAsync(old, ct);
        return true;
    }

    /// <summary>The hourly job: removes the pieces and sessions of uploads untouched for six hours.</summary>
    public static async Task CleanupAsync(IPluginContext ctx)
    {
        var store = new MomentsStore(ctx.Data);
        foreach (var row in await store.Meta.QueryAsync(DataQuery.Everything, default))
        {
            if (!row.Text("name").StartsWith(Session, StringComparison.Ordinal)) continue;
            var state = JsonNode.Parse(row.Text("value")) as JsonObject;
            if (state is not null && DateTime.UtcNow - (DateTime)state["at"]! < Abandoned) continue;
            await DropAsync(ctx, store, row, (int?)state?["parts"] ?? 0, default);
        }
    }

    static async Task DropAsync(IPluginContext ctx, MomentsStore store, DataRow row, int parts, CancellationToken ct)
    {
        for (var n = 0; n < parts; n++) await ctx.Files.DeleteAsync(Piece(row.Text("name")[Session.Length..], n), ct);
        await store.Meta.DeleteAsync(row.Id, ct);
    }

    /// <summary>
    /// Renames the location boxes (©xyz, loci) of an MP4 or MOV to free and clears their contents, in
    /// place, looking inside moov, trak, udta and meta (a QuickTime meta has no version and flags, an
    /// ISO one has); clears the value of a metadata item whose key names the location. True when one
    /// was found.
    /// </summary>
    public static bool StripLocation(byte[] b, long from, long to)
    {
        var found = false;
        var located = new HashSet<uint>();
        foreach (var (i, head, size, type) in Boxes(b, from, to))
        {
            if (type is "\u00A9xyz" or "loci") { Encoding.ASCII.GetBytes("free").CopyTo(b, i + 4); Array.Clear(b, (int)i + head, (int)size - head); found = true; }
            else if (type is "moov" or "trak" or "udta") found |= StripLocation(b, i + head, i + size);
            else if (type == "meta" && size >= head + 4) found |= StripLocation(b, i + head + (BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan((int)i + head)) == 0 ? 4 : 0), i + size);
            // keys (version, flags and count, then one box-shaped entry per key, numbered from 1) names the items of ilst.
            else if (type == "keys")
                located.UnionWith(Boxes(b, i + head + 8, i + size).Index()
                    .Where(k => Encoding.Latin1.GetString(b, (int)k.Item.At + 8, (int)k.Item.Size - 8).Contains("location", StringComparison.OrdinalIgnoreCase)).Select(k => (uint)k.Index + 1));
            else if (type == "ilst")
                foreach (var item in Boxes(b, i + head, i + size).Where(x => located.Contains(BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan((int)x.At + 4)))))
                    foreach (var data in Boxes(b, item.At + item.Head, item.At + item.Size).Where(x => x.Type == "data" && x.Size > 16))
                    {
                        var value = b.AsSpan((int)data.At + 16, (int)data.Size - 16);
                        if (value.ContainsAnyExcept((byte)0)) { value.Clear(); found = true; }
                    }
        }
        return found;
    }

    /// <summary>The boxes from from to to: where each starts, its header length, its size and its type.</summary>
    static IEnumerable<(long At, int Head, long Size, string Type)> Boxes(byte[] b, long from, long to)
    {
        for (var i = from; i + 8 <= to;)
        {
            long size = BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan((int)i));
            var head = 8;
            if (size == 1 && i + 16 <= to) { size = (long)BinaryPrimitives.ReadUInt64BigEndian(b.AsSpan((int)i + 8)); head = 16; }
            else if (size == 0) size = to - i;
            if (size < head || i + size > to) yield break;
            yield return (i, head, size, Encoding.Latin1.GetString(b, (int)i + 4, 4));
            i += size;
        }
    }
}
