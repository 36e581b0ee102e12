/*
 * Small text helpers every part uses: HTML and URL encoding, invariant numbers, one-line and
 * multi-line clipping, count texts from their .1/.n key pairs, and the gallery's dates, which are
 * stored as local wall-clock text (yyyy-MM-ddTHH:mm:ss) and shown through the string table.
 */
using System.Globalization;
using System.Net;

namespace NorreRo.Plugin.Moments;

/// <summary>Encoding, numbers, clipping and dates for the pages.</summary>
public static class M
{
    /// <summary>HTML-encodes text for element content and quoted attribute values; null gives "".</summary>
    public static string H(string? s) => WebUtility.HtmlEncode(s ?? "");

    /// <summary>A number as invariant digits.</summary>
    public static string N(long n) => n.ToString(CultureInfo.InvariantCulture);

    /// <summary>One query component, URL-encoded.</summary>
    public static string U(string? s) => Uri.EscapeDataString(s ?? "");

    /// <summary>One line: control characters and line breaks become spaces, trimmed, at most max characters.</summary>
    public static string Line(string? s, int max)
    {
        var t = new string([.. (s ?? "").Replace("\r\n", "\n").Select(c => char.IsControl(c) ? ' ' : c)]).Trim();
        return t.Length <= max ? t : t[..max].TrimEnd();
    }

    /// <summary>A name: one line with inner runs of spaces collapsed to one, at most max characters.</summary>
    public static string Name(string? s, int max)
        => Line(string.Join(' ', Line(s, int.MaxValue).Split(' ', StringSplitOptions.RemoveEmptyEntries)), max);

    /// <summary>Free text over several lines: line breaks kept as \n, other control characters dropped, trimmed, at most max characters.</summary>
    public static string Clip(string? s, int max)
    {
        var t = new string([.. (s ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Replace('\t', ' ').Where(c => c == '\n' || !char.IsControl(c))]).Trim();
        return t.Length <= max ? t : t[..max].TrimEnd();
    }

    /// <summary>Free text as HTML: encoded, with its line breaks as &lt;br&gt;.</summary>
    public static string Text(string? s) => H(Clip(s, int.MaxValue)).Replace("\n", "<br>");

    /// <summary>The count text of a key pair: prefix + "1" for one, prefix + "n" otherwise.</summary>
    public static string Count(IPluginContext ctx, long n, string keyPrefix) => ctx.T(keyPrefix + (n == 1 ? "1" : "n"), N(n));

    /// <summary>A stored UTC time as the gallery's local date and time; "–" for none.</summary>
    public static string Stamp(DateTime? utc) => utc is { } u ? Local(u).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) : "–";

    /// <summary>Reads a stored taken time or a datetime-local field value.</summary>
    public static bool TryTaken(string? taken, out DateTime local)
        => DateTime.TryParseExact(taken, ["yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm"], CultureInfo.InvariantCulture, DateTimeStyles.None, out local);

    /// <summary>When a photo was taken, in words: weekday, day, month, year and time; "" when unreadable.</summary>
    public static string Taken(IPluginContext ctx, string? taken)
        => TryTaken(taken, out var t)
            ? ctx.T("moments.date.taken", ctx.T("moments.day." + (int)t.DayOfWeek), N(t.Day), ctx.T("moments.month." + t.Month), N(t.Year), t.ToString("HH:mm", CultureInfo.InvariantCulture))
            : "";

    /// <summary>The heading of one hour in the grid, with the day when the list spans several days.</summary>
    public static string Hour(IPluginContext ctx, DateTime local, bool withDay)
        => withDay
            ? ctx.T("moments.date.dayHour", ctx.T("moments.dayShort." + (int)local.DayOfWeek), N(local.Day), ctx.T("moments.month." + local.Month), N(local.Hour))
            : ctx.T("moments.date.hour", N(local.Hour));

    /// <summary>How long ago a UTC time was; "" for none.</summary>
    public static string Ago(IPluginContext ctx, DateTime? utc)
    {
        if (utc is not { } u) return "";
        var d = DateTime.UtcNow - u;
        if (d.TotalMinutes < 1) return ctx.T("moments.ago.now");
        if (d.TotalHours < 1) return Unit(ctx, (long)d.TotalMinutes, "minute");
        if (d.TotalDays < 1) return Unit(ctx, (long)d.TotalHours, "hour");
        return Unit(ctx, (long)d.TotalDays, "day");
    }

    static string Unit(IPluginContext ctx, long n, string unit) => ctx.T("moments.ago." + unit + (n == 1 ? "" : "s"), N(n));

    /// <summary>A byte size for people, with the language's decimal mark: 1.5 MB, 800 KB.</summary>
    public static string Size(IPluginContext ctx, long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB"];
        double v = bytes;
        var i = 0;
        while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
        return v.ToString(v < 10 && i > 0 ? "0.#" : "0", CultureInfo.InvariantCulture).Replace(".", ctx.T("moments.decimalMark")) + " " + units[i];
    }

    /// <summary>Up to two capital letters for an avatar: "Zoe &amp; Fabian" gives "ZF".</summary>
    public static string Initials(string? name)
    {
        var words = (name ?? "").Split([' ', '&', '+', ',', '-'], StringSplitOptions.RemoveEmptyEntries)
            .Select(w => w.FirstOrDefault(char.IsLetterOrDigit)).Where(c => c != default).Take(2).ToArray();
        return words.Length == 0 ? "?" : new string(words).ToUpperInvariant();
    }

    /// <summary>A UTC time as the gallery's local wall-clock time (the server's zone).</summary>
    public static DateTime Local(DateTime utc) => DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime();

    /// <summary>Now, as a stored taken time.</summary>
    public static string NowLocal => Local(DateTime.UtcNow).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
}
