/*
 * Declares the gallery's settings in four groups with their labels, help texts and defaults, and
 * reads the ones that need more than a plain Get: names with their fallbacks, the login mode, the
 * format of new codes, the size limits, the download mode and the list of upload keywords.
 */
using System.Globalization;

namespace NorreRo.Plugin.Moments;

/// <summary>The gallery's settings.</summary>
public static class MomentsSettings
{
    /// <summary>Declares every setting in its group, with the label and help keys of the string table.</summary>
    public static void Declare(ISettingsBuilder b)
    {
        void Add(string group, string key, SettingKind kind, string def, bool help = true, (string, string)[]? options = null, int min = 0, int max = 0, string? add = null)
            => b.Add(new SettingSpec("moments.set.group" + group, key, kind, "moments.set." + key, help ? "moments.set." + key + "Help" : null, def)
                { Options = options ?? [], Min = min, Max = max, AddKey = add });

        Add("General", "eventName", SettingKind.Text, "");
        Add("General", "title", SettingKind.Text, "", help: false);
        Add("General", "hostName", SettingKind.Text, "");
        Add("General", "welcome", SettingKind.TextArea, "", help: false);
        Add("General", "loginIntro", SettingKind.TextArea, "");
        Add("General", "menuLabel", SettingKind.Text, "");
        Add("Login", "loginMode", SettingKind.Select, "code", options: [("code", "moments.set.modeCode"), ("password", "moments.set.modePassword"), ("both", "moments.set.modeBoth")]);
        Add("Login", "codeChars", SettingKind.Select, "mixed", options: [("mixed", "moments.set.charsMixed"), ("digits", "moments.set.charsDigits"), ("letters", "moments.set.charsLetters")]);
        Add("Login", "codeLength", SettingKind.Number, "8", min: 6, max: 12);
        Add("Moderation", "uploadApproval", SettingKind.Bool, "false");
        Add("Moderation", "commentApproval", SettingKind.Bool, "true");
        Add("Moderation", "guestTags", SettingKind.Bool, "true");
        Add("Moderation", "newTags", SettingKind.Bool, "true");
        Add("Moderation", "showTable", SettingKind.Bool, "false");
        Add("Files", "guestUpload", SettingKind.Bool, "true");
        Add("Files", "maxUpload", SettingKind.Number, "25", min: 1, max: 500);
        Add("Files", "downloads", SettingKind.Select, "original", options: [("original", "moments.set.dlOriginal"), ("view", "moments.set.dlView"), ("off", "moments.set.dlOff")]);
        Add("Files", "uploadTags", SettingKind.List, "", add: "moments.set.uploadTagsAdd");
        Add("Files", "uploadTagsLabel", SettingKind.Text, "");
        Add("Files", "videos", SettingKind.Bool, "false");
        Add("Files", "maxVideo", SettingKind.Number, "500", min: 1, max: 2000);
    }

    static string Text(IPluginContext ctx, string key) => (ctx.Settings.Get(key) ?? "").Trim();

    static int Number(IPluginContext ctx, string key, int fallback, int min, int max)
        => int.TryParse(Text(ctx, key), NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? Math.Clamp(n, min, max) : fallback;

    /// <summary>The name of the occasion; empty means the site's name.</summary>
    public static string Event(IPluginContext ctx) => Text(ctx, "eventName") is { Length: > 0 } e ? e : ctx.Site.Name;

    /// <summary>How the hosts sign; empty means the occasion's name.</summary>
    public static string Hosts(IPluginContext ctx) => Text(ctx, "hostName") is { Length: > 0 } h ? h : Event(ctx);

    /// <summary>The gallery's heading; empty means the default heading.</summary>
    public static string GalleryTitle(IPluginContext ctx) => Text(ctx, "title") is { Length: > 0 } t ? t : ctx.T("moments.galleryTitle");

    /// <summary>The header menu entry; empty means the gallery's heading.</summary>
    public static string Menu(IPluginContext ctx) => Text(ctx, "menuLabel") is { Length: > 0 } m ? m : GalleryTitle(ctx);

    /// <summary>code, password or both.</summary>
    public static string Mode(IPluginContext ctx) => Text(ctx, "loginMode") is var m && m is "password" or "both" ? m : "code";

    public static bool CodeLogin(IPluginContext ctx) => Mode(ctx) != "password";
    public static bool PasswordLogin(IPluginContext ctx) => Mode(ctx) != "code";

    /// <summary>Length (6 to 12) and alphabet of new codes.</summary>
    public static (int Length, string Alphabet) CodeFormat(IPluginContext ctx)
        => (Number(ctx, "codeLength", 8, 6, 12), Text(ctx, "codeChars") switch { "digits" => Codes.Digits, "letters" => Codes.Letters, _ => Codes.Mixed });

    /// <summary>
    /// Whether only codes sign in and every household's code has at least 8 characters and is not
    /// digits only; the throttle then lets a shared network try longer.
    /// </summary>
    public static async Task<bool> StrongCodesAsync(IPluginContext ctx, MomentsStore store, CancellationToken ct)
        => Mode(ctx) == "code" && (await store.GuestsAsync(ct)).All(g => g.Code.Length >= 8 && !g.Code.All(char.IsAsciiDigit));

    /// <summary>The largest original photo, in bytes.</summary>
    public static long MaxBytes(IPluginContext ctx) => Megabytes(ctx, "maxUpload", 25, 500);

    /// <summary>original, view or off.</summary>
    public static string DownloadMode(IPluginContext ctx) => Text(ctx, "downloads") is var d && d is "view" or "off" ? d : "original";

    /// <summary>The keywords offered while uploading, one per line of the setting.</summary>
    public static IReadOnlyList<string> UploadTagList(IPluginContext ctx)
        => Text(ctx, "uploadTags").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>A size setting in MB as bytes; MomentsVideo reads its limit through it.</summary>
    internal static long Megabytes(IPluginContext ctx, string key, int fallback, int max) => Number(ctx, key, fallback, 1, max) * 1024L * 1024;
}
