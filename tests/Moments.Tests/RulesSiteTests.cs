/*
 * Checks the refusals users see and the rules for who may see an upload, using a fresh site with
 * an admin and signed-in guest households. The first test expects readable messages for bad input,
 * 400 answers when the form token is left out, and a redirect for a guest on an admin page. The
 * second test switches approval on, adds a guest album and two households, and checks the album,
 * status and visibility of a guest upload and an admin upload.
 */
using System.Net;

namespace Moments.Tests;

/// <summary>The mistakes the code checks for, and the rules that decide who sees an upload.</summary>
public class RulesSiteTests
{
    [Fact]
    public async Task Harmless_mistakes_are_refused_with_a_message()
    {
        await using var site = await Site.StartAsync();
        var admin = await site.AdminAsync();
        await site.GuestAsync(admin, "Meyer", "MEYER123");
        var guest = await site.SignedInAsync("MEYER123");
        var photo = await site.UploadAsync(guest);
        var url = "/moments/foto/" + photo;
        // The page HTML-encodes the message, so it is decoded before the text is compared.
        Assert.Contains("Bitte schreib etwas.", WebUtility.HtmlDecode(await (await guest.PostAsync(url, new() { ["action"] = "comment", ["text"] = "  " })).Content.ReadAsStringAsync()));
        Assert.Contains("Bitte gib einen Namen oder ein Stichwort ein.", WebUtility.HtmlDecode(await (await guest.PostAsync(url, new() { ["action"] = "tag", ["tag"] = "A" })).Content.ReadAsStringAsync()));
        Assert.Contains("Bitte einen Namen eingeben.", await admin.FollowAsync(await admin.PostAsync("/admin/p/moments/guests/new", new() { ["action"] = "save", ["name"] = " " })));
        // token: false leaves out the form token, and the post is then refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await guest.PostAsync(url, new() { ["action"] = "heart" }, token: false)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync("/admin/p/moments/tags", new() { ["action"] = "add", ["names"] = "Torte" }, token: false)).StatusCode);
        // A guest asking for an admin page is redirected to /admin instead of being shown it.
        Assert.Equal("/admin", (await guest.GetAsync("/admin/p/moments/overview")).Headers.Location?.OriginalString);
    }

    [Fact]
    public async Task Approval_and_the_guest_album_decide_where_an_upload_lands_and_who_sees_it()
    {
        await using var site = await Site.StartAsync();
        var admin = await site.AdminAsync();
        await site.SettingsAsync(admin, new() { ["uploadApproval"] = "true", ["commentApproval"] = null });
        // Checking "guests" marks this album as the one guest uploads go to.
        await admin.PostAsync("/admin/p/moments/albums", new() { ["action"] = "add", ["name"] = "Gäste", ["guests"] = "on" });
        await site.GuestAsync(admin, "Meyer", "MEYER123");
        await site.GuestAsync(admin, "Huber", "HUBER123");
        var guest = await site.SignedInAsync("MEYER123");
        var other = await site.SignedInAsync("HUBER123");
        var waiting = await site.UploadAsync(guest);
        var read = (await site.OpAsync(admin, "photo.read", $"{{\"id\":{waiting}}}"))["data"]!;
        Assert.Equal("pending", (string)read["status"]!);
        // A guest upload is placed in an album (id other than 0) even while it waits for approval.
        Assert.NotEqual(0, (long)read["album_id"]!);
        Assert.Equal(HttpStatusCode.OK, (await guest.GetAsync("/moments/foto/" + waiting)).StatusCode);
        // Another household gets 404 for the waiting photo, on its page and on its /t image path
        // alike.
        Assert.Equal(HttpStatusCode.NotFound, (await other.GetAsync("/moments/foto/" + waiting)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await other.GetAsync($"/moments/bild/{waiting}/t")).StatusCode);

        // The admin chooses album 0, which is kept, and the upload is approved even though
        // approval is on.
        var hosts = await site.UploadAsync(admin, fields: new() { ["album"] = "0" });
        read = (await site.OpAsync(admin, "photo.read", $"{{\"id\":{hosts}}}"))["data"]!;
        Assert.Equal("approved", (string)read["status"]!);
        Assert.Equal(0, (long)read["album_id"]!);
        // The other household can comment on the approved photo; the redirect's ok=kommentar marks
        // success.
        Assert.EndsWith("ok=kommentar", (await other.PostAsync("/moments/foto/" + hosts, new() { ["action"] = "comment", ["text"] = "Super" })).Headers.Location!.OriginalString);
    }
}
