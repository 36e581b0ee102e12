/*
 * Runs the whole host in-process through Site: the admin signs in and saves a household with a
 * code, then a fresh client posts that code to the sign-in route. The tests then check the
 * gallery, the entrance block and the header menu. Each test gets a new site on its own temporary
 * data folder, which is disposed when the test ends.
 */
using System.Net;

namespace Moments.Tests;

/// <summary>Signing in and out, the entrance block and the header menu.</summary>
public class SignInTests
{
    [Fact]
    public async Task A_guest_signs_in_with_the_code_from_the_card()
    {
        await using var site = await Site.StartAsync();
        var admin = await site.AdminAsync();
        await site.GuestAsync(admin, "Zoe & Fabian", "K7XM-4QPA");
        // Typed in lower case with a space, the code still matches the one saved as K7XM-4QPA.
        var guest = await site.SignedInAsync("k7xm 4qpa");
        var gallery = await guest.HtmlAsync("/moments?willkommen=1");
        Assert.Contains("Zoe & Fabian", gallery);
        Assert.DoesNotContain("name=\"code\"", gallery);

        var stranger = site.Visitor();
        // The post carries no antiforgery token; the unknown code is refused and written back into
        // the field.
        var page = WebUtility.HtmlDecode(await (await stranger.PostAsync("/moments/anmelden", new() { ["code"] = "nope-nope" }, token: false)).Content.ReadAsStringAsync());
        Assert.Contains("Diesen Code kennen wir leider nicht", page);
        Assert.Contains("value=\"nope-nope\"", page);
    }

    [Fact]
    public async Task The_entrance_block_shows_the_login_card_then_the_welcome()
    {
        await using var site = await Site.StartAsync();
        var admin = await site.AdminAsync();
        await site.GuestAsync(admin, "Meyer", "MEYER123");
        Assert.Contains("mo-login", await site.Visitor().HtmlAsync("/"));
        var guest = await site.SignedInAsync("MEYER123");
        var home = await guest.HtmlAsync("/");
        Assert.Contains("mo-welcome", home);
        Assert.Contains("Meyer", home);
        // With preview=1 the login card shows even to a signed-in guest.
        Assert.Contains("mo-login", await guest.HtmlAsync("/?preview=1"));
    }

    [Fact]
    public async Task A_signed_in_guest_gets_the_header_menu()
    {
        await using var site = await Site.StartAsync();
        var admin = await site.AdminAsync();
        await site.GuestAsync(admin, "Meyer", "MEYER123");
        Assert.DoesNotContain("/moments/abmelden", await site.Visitor().HtmlAsync("/"));
        var guest = await site.SignedInAsync("MEYER123");
        var home = await guest.HtmlAsync("/");
        Assert.Contains("href=\"/moments?alle=1\"", home);
        Assert.Contains("href=\"/moments/hochladen\"", home);
        Assert.Contains("href=\"/moments/abmelden\"", home);
    }
}
