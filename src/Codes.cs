/*
 * Access codes: the stored form (upper case, no spaces or dashes), the shown form in groups of
 * four, the check of a code an admin types, and new random codes from one of three alphabets.
 */
using System.Security.Cryptography;

namespace NorreRo.Plugin.Moments;

/// <summary>Access codes of the households.</summary>
public static class Codes
{
    /// <summary>Letters and digits without the ones people mix up (0/O, 1/I/L).</summary>
    public const string Mixed = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";
    public const string Digits = "0123456789";
    public const string Letters = "ABCDEFGHJKMNPQRSTUVWXYZ";

    /// <summary>The shortest code an admin may type.</summary>
    public const int MinLength = 6;

    /// <summary>The code as printed: groups of four joined by dashes, K7XM-4QPA.</summary>
    public static string Shown(string? code) => string.Join('-', (code ?? "").Chunk(4).Select(c => new string(c)));

    /// <summary>The stored form of a typed code: upper case, spaces and dashes dropped.</summary>
    public static string Normalize(string? typed)
        => new string([.. (typed ?? "").Where(c => !char.IsWhiteSpace(c) && c != '-')]).ToUpperInvariant();

    /// <summary>Why a typed code can't be used, or null when it can.</summary>
    public static string? Problem(IPluginContext ctx, string? typed)
    {
        var code = Normalize(typed);
        if (!code.All(c => c is >= 'A' and <= 'Z' or >= '0' and <= '9')) return ctx.T("moments.code.onlyLetters");
        return code.Length < MinLength ? ctx.T("moments.code.tooShort", M.N(MinLength)) : null;
    }

    /// <summary>A new random code of that length from that alphabet.</summary>
    public static string New(int length, string alphabet) => RandomNumberGenerator.GetString(alphabet, length);
}
