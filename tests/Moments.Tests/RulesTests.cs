/*
 * Checks the pure helpers behind sign-in and the pages without starting a host: code normalizing
 * and validation, password hashing and login cleaning, the miss throttle, and text counting and
 * clipping. Where a helper needs a plugin context, KeyContext supplies one that turns each text
 * lookup into its key and arguments, so the assertions compare keys instead of translated wording.
 */
using System.Reflection;
using NorreRo.Plugin.Moments;

namespace Moments.Tests;

/// <summary>The rules the sign-in and the pages rest on: codes, passwords, the throttle and the text helpers.</summary>
public class RulesTests
{
    /// <summary>A context whose T shows the key and its arguments; nothing else is asked.</summary>
    public class KeyContext : DispatchProxy
    {
        /// <summary>
        /// Only calls to T get an answer: the first argument and each string of the second are
        /// joined with "|", so T("moments.code.tooShort", ["6"]) gives "moments.code.tooShort|6";
        /// any other member returns null.
        /// </summary>
        protected override object? Invoke(MethodInfo? m, object?[]? a) => m!.Name == "T" ? string.Join("|", [a![0], .. (string[])a[1]!]) : null;
        public static IPluginContext Create() => DispatchProxy.Create<IPluginContext, KeyContext>();
    }

    [Fact]
    public void Codes_are_found_however_they_are_typed_and_refused_when_odd()
    {
        Assert.Equal("K7XM4QPA", Codes.Normalize(" k7xm-4qpa "));
        Assert.Equal("K7XM4QPA", Codes.Normalize("k7 xm 4q pa"));
        Assert.Equal("K7XM-4QPA", Codes.Shown("K7XM4QPA"));
        Assert.Equal("K7XM4QPA", Codes.Normalize(Codes.Shown("K7XM4QPA")));
        var ctx = KeyContext.Create();
        Assert.Null(Codes.Problem(ctx, "k7xm-4qpa"));
        // AB-12 normalizes to four characters, so the too-short key comes back with 6 as its
        // argument.
        Assert.Equal("moments.code.tooShort|6", Codes.Problem(ctx, "AB-12"));
        Assert.Equal("moments.code.onlyLetters", Codes.Problem(ctx, "ÄBC12345"));
        var code = Codes.New(10, Codes.Mixed);
        Assert.Equal(10, code.Length);
        Assert.All(code, c => Assert.Contains(c, Codes.Mixed));
    }

    [Fact]
    public void A_hash_verifies_its_password_and_no_other()
    {
        var hash = Passwords.Hash("geheim123");
        Assert.True(Passwords.Verify("geheim123", hash));
        Assert.False(Passwords.Verify("geheim124", hash));
        // A malformed stored hash makes Verify return false rather than throw.
        Assert.False(Passwords.Verify("geheim123", "kaputt"));
        // Two hashes of the same password differ, so stored hashes can't be compared with each
        // other; only Verify can decide.
        Assert.NotEqual(hash, Passwords.Hash("geheim123"));
        Assert.Equal("mia-jonas", Passwords.CleanLogin(" Mia-Jonas "));
        // A blank login cleans to an empty string, while a too-short login or one with a slash
        // gives null, so callers must tell the two results apart.
        Assert.Equal("", Passwords.CleanLogin("  "));
        Assert.Null(Passwords.CleanLogin("ab"));
        Assert.Null(Passwords.CleanLogin("mia/jonas"));
    }

    [Fact]
    public void The_throttle_blocks_after_twelve_misses_and_not_before()
    {
        var device = new RequestData { RemoteAddress = "throttle-device", Headers = new Dictionary<string, string> { ["User-Agent"] = "a" } };
        // Eleven misses leave the device unblocked; the twelfth, just below, blocks it.
        for (var i = 0; i < 11; i++) Throttle.Miss(device);
        Assert.False(Throttle.Blocked(device, false));
        Throttle.Miss(device);
        Assert.True(Throttle.Blocked(device, true));

        // A shared network with strong codes only: other devices there go on until 60 misses.
        var other = new RequestData { RemoteAddress = "throttle-device", Headers = new Dictionary<string, string> { ["User-Agent"] = "b" } };
        Assert.True(Throttle.Blocked(other, false));
        Assert.False(Throttle.Blocked(other, true));
    }

    [Fact]
    public void Texts_are_counted_and_clipped_as_their_callers_rely_on()
    {
        var ctx = KeyContext.Create();
        Assert.Equal("moments.count.photo.1|1", M.Count(ctx, 1, "moments.count.photo."));
        Assert.Equal("moments.count.photo.n|0", M.Count(ctx, 0, "moments.count.photo."));
        Assert.Equal("a b", M.Line(" a\r\nb ", 40));
        Assert.Equal("abc", M.Line("abcdef", 3));
        Assert.Equal("Zoe Fabian", M.Name("  Zoe \t  Fabian ", 40));
        Assert.Equal("eins\nzwei", M.Clip("eins\r\nzwei\u0007", 1000));
        Assert.Equal("&lt;b&gt; &amp; &quot;x&quot;<br>y", M.Text("<b> & \"x\"\ny"));
    }
}
