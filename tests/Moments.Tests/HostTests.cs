/*
 * Drives a freshly started site end to end through an admin client and guest clients. Most tests
 * create a household with a code, sign a guest in with that code, act through form posts, job
 * posts and named operations, and then check the HTML, JSON, files or database rows that come
 * back. Site.Host.Data is used directly to read ids no page shows, to read job markers in meta,
 * and to change rows behind the site's back. Every test disposes its site with await using, except
 * the load-step test, which disposes only the site that RestartAsync returns.
 */
using System.Net;
using System.Text.Json.Nodes;

namespace Moments.Tests;

/// <summary>The admin signals, the overview, the member hooks, the load step, the jobs and the settings.</summary>
public class HostTests
{
    [Fact]
    public async Task The_badge_and_the_start_page_notes_follow_what_waits()
    {
        await using var site = await Site.StartAsync();
        var admin = await site.AdminAsync();
        Assert.DoesNotContain("data-badge", await admin.HtmlAsync("/admin"));
        // Approval is switched on before the upload, so the guest's photo has to wait.
        await site.SettingsAsync(admin, new() { ["uploadApproval"] = "true" });
        await site.GuestAsync(admin, "Meyer", "MEYER123");
        var guest = await site.SignedInAsync("MEYER123");
        var id = await site.UploadAsync(guest);
        // A heart is posted on the waiting photo, and the badge must still read 1 afterwards, so a
        // heart does not count as something waiting.
        await guest.PostAsync("/moments/foto/" + id, new() { ["action"] = "heart" });
        var start = await admin.HtmlAsync("/admin");
        Assert.Contains("<span class=\"badge\" data-badge>1</span>", start);
        Assert.Contains("1 Foto wartet auf Freigabe", start);
        // Approving the only waiting photo must remove the badge element entirely, not leave it
        // showing zero.
        await admin.PostAsync("/admin/p/moments/review", new() { ["action"] = "approve", ["id"] = id.ToString() });
        Assert.DoesNotContain("data-badge", await admin.HtmlAsync("/admin"));
    }

    [Fact]
    public async Task The_overview_shows_counts_waiting_photos_and_latest_comments()
    {
        await using var site = await Site.StartAsync();
        var admin = await site.AdminAsync();
        // With no households yet, the overview shows the hint to create guests first instead of
        // counts.
        var empty = await admin.HtmlAsync("/admin/p/moments/overview");
        Assert.Contains("Legt zuerst die Gäste an", empty);
        await site.GuestAsync(admin, "Meyer", "MEYER123");
        var guest = await site.SignedInAsync("MEYER123");
        // Approval is switched on after the guest has signed in but before that guest's upload, so
        // only that first photo waits.
        await site.SettingsAsync(admin, new() { ["uploadApproval"] = "true" });
        var waiting = await site.UploadAsync(guest);
        // A null value is sent for commentApproval, and the guest's comment is then expected on
        // the overview.
        await site.SettingsAsync(admin, new() { ["commentApproval"] = null });
        // The admin's own upload serves as a shown photo for the comment; RulesSiteTests checks
        // that admin uploads are approved even while approval is on.
        var shown = await site.UploadAsync(admin);
        await guest.PostAsync("/moments/foto/" + shown, new() { ["action"] = "comment", ["text"] = "Schönes Foto!" });
        var page = await admin.HtmlAsync("/admin/p/moments/overview");
        Assert.Contains("1 von 1", page);
        // The waiting photo must appear as a link to its admin photo page.
        Assert.Contains("/admin/p/moments/photos/" + waiting, page);
        Assert.Contains("Schönes Foto!", page);
    }

    [Fact]
    public async Task Erasing_a_member_releases_the_household_and_keeps_its_photos()
    {
        await using var site = await Site.StartAsync();
        var admin = await site.AdminAsync();
        var gid = await site.GuestAsync(admin, "Meyer", "MEYER123");
        var guest = await site.SignedInAsync("MEYER123");
        await site.UploadAsync(guest);
        // Only one member exists at this point, so the single scalar is that member's id.
        var member = site.Host.Data.Scalar("SELECT id FROM host_members", []);
        await admin.PostAsync($"/admin/members/{member}/erase", new(), "/admin/members");
        // The household is read back through the guest.read operation, because erasing acts on the
        // member and not on the household row.
        var read = (await site.OpAsync(admin, "guest.read", $"{{\"id\":{gid}}}"))["data"]!;
        Assert.False((bool)read["signed_in"]!);
        // The household's upload must survive the erase and still be counted.
        Assert.Equal(1, (int)read["photos"]!);
        Assert.Equal(HttpStatusCode.OK, (await guest.GetAsync("/moments")).StatusCode);
        // The guest's old client still gets a normal page, and that page is the login form.
        Assert.Contains("mo-login", await guest.HtmlAsync("/moments"));
    }

    [Fact]
    public async Task The_export_holds_the_members_household_and_nothing_for_others()
    {
        await using var site = await Site.StartAsync();
        var admin = await site.AdminAsync();
        // The people list supplies the names that the tag step below can use.
        await site.GuestAsync(admin, "Meyer", "MEYER123", people: "Anna, Ben");
        var guest = await site.SignedInAsync("MEYER123");
        var photo = await site.UploadAsync(guest);
        await guest.PostAsync("/moments/foto/" + photo, new() { ["action"] = "heart" });
        await guest.PostAsync("/moments/foto/" + photo, new() { ["action"] = "tag", ["tag"] = "Anna" });
        var member = site.Host.Data.Scalar("SELECT id FROM host_members", []);
        // The export is a JSON array with one entry per plugin; the first entry is taken here.
        var export = JsonNode.Parse(await admin.HtmlAsync($"/admin/members/{member}/export"))![0]!;
        Assert.Equal("moments", (string)export["plugin"]!);
        Assert.Equal("Meyer", (string)export["data"]!["guest"]!["name"]!);
        Assert.Equal(photo, (long)export["data"]!["hearts"]![0]!);
        Assert.Equal("Anna", (string)export["data"]!["marks"]![0]!["tag"]!);
        // An unknown member id exports an empty array, not an error.
        Assert.Equal("[]", await admin.HtmlAsync("/admin/members/999/export"));
    }

    [Fact]
    public async Task The_load_step_releases_a_link_whose_member_is_gone()
    {
        // No await using here, because the site is replaced by the restarted one, which is
        // disposed instead.
        var site = await Site.StartAsync();
        var admin = await site.AdminAsync();
        var gid = await site.GuestAsync(admin, "Meyer", "MEYER123");
        await site.SignedInAsync("MEYER123");
        // Deleting the member rows directly leaves the household still linked to a member that no
        // longer exists.
        site.Host.Data.Exec("DELETE FROM host_members");
        // Restarting runs the load step, which has to notice the missing member.
        await using var again = await site.RestartAsync();
        var read = (await again.OpAsync(await again.AdminAsync(), "guest.read", $"{{\"id\":{gid}}}"))["data"]!;
        Assert.False((bool)read["signed_in"]!);
    }

    [Fact]
    public async Task The_strip_job_removes_a_location_stored_before_and_then_rests()
    {
        await using var site = await Site.StartAsync();
        var admin = await site.AdminAsync();
        await site.UploadAsync(admin);
        // The upload leaves exactly one file under files/p; Single throws if there are more or
        // none.
        var stored = Directory.GetFiles(Path.Combine(site.Dir, "files", "p")).Single();
        // The stored file is overwritten with a JPEG that still carries GPS data, as a file stored
        // with its location would be.
        await File.WriteAllBytesAsync(stored, MediaTests.Jpeg());
        Assert.Equal(HttpStatusCode.OK, (await admin.PostJsonAsync("/admin/jobs/strip-v2", "{}")).StatusCode);
        var cleaned = await File.ReadAllBytesAsync(stored);
        // StripLocation returns false when it finds nothing left to remove, which shows that the
        // job cleaned the file on disk.
        Assert.False(NorreRo.Plugin.Moments.MomentsImage.StripLocation(cleaned));
        // The job records strip.v2 as done in meta, which is the marker that lets it rest on later
        // runs.
        Assert.Equal("done", site.Host.Data.Scalar("SELECT value FROM meta WHERE name = 'strip.v2'", []));
    }

    [Fact]
    public async Task The_video_job_removes_the_pieces_of_an_abandoned_upload()
    {
        await using var site = await Site.StartAsync();
        var admin = await site.AdminAsync();
        await site.SettingsAsync(admin, new() { ["videos"] = "true" });
        // vstart announces a 7,000,000-byte video and answers with the id under which its pieces
        // are stored.
        var start = await admin.JsonAsync(await admin.PostAsync("/moments/hochladen", new() { ["action"] = "vstart", ["ajax"] = "1", ["name"] = "fest.mp4", ["size"] = "7000000" }, "/moments/hochladen"));
        var id = (string)start["id"]!;
        // Only piece 0 (6 MiB, 6,291,456 bytes) is sent, so the announced upload stays incomplete.
        await admin.PostAsync("/moments/hochladen", new() { ["action"] = "vpart", ["id"] = id, ["n"] = "0" }, files: [("part", "part", new byte[6 * 1024 * 1024])]);
        var piece = Path.Combine(site.Dir, "files", "u", id + ".0");
        Assert.True(File.Exists(piece));
        await admin.PostJsonAsync("/admin/jobs/video-pieces", "{}");
        // A piece that is still recent must survive the job.
        Assert.True(File.Exists(piece));
        // Every meta row's JSON has its at field moved far into the past, so the unfinished upload
        // now looks abandoned.
        site.Host.Data.Exec("UPDATE meta SET value = json_set(value, '$.at', '2000-01-01T00:00:00Z')");
        await admin.PostJsonAsync("/admin/jobs/video-pieces", "{}");
        Assert.False(File.Exists(piece));
        // The job removes the upload's meta row together with its pieces, which leaves meta empty
        // in this test.
        Assert.Equal(0L, site.Host.Data.Scalar("SELECT COUNT(*) FROM meta", []));
    }

    [Fact]
    public async Task A_saved_setting_takes_effect_and_a_bad_length_is_refused()
    {
        await using var site = await Site.StartAsync();
        var admin = await site.AdminAsync();
        Assert.Contains("Länge neuer Codes", await admin.HtmlAsync("/admin/settings"));
        // Guest uploads are switched off with a null value, and the event name is set in the same
        // save.
        await site.SettingsAsync(admin, new() { ["guestUpload"] = null, ["eventName"] = "Hochzeit Lena & Tom" });
        await site.GuestAsync(admin, "Meyer", "MEYER123");
        var guest = await site.SignedInAsync("MEYER123");
        var page = await guest.HtmlAsync("/moments/hochladen");
        // With guest uploads off, the upload page shows the empty state instead of a form.
        Assert.Contains("mo-empty", page);
        Assert.Contains("Hochzeit Lena & Tom", await guest.HtmlAsync("/moments"));
        // A code length of 13 is refused with an error notice.
        Assert.Contains("notice error", await admin.FollowAsync(await site.SettingsAsync(admin, new() { ["codeLength"] = "13" })));
        // The refused save leaves codeLength at 8.
        Assert.Equal("8", site.Host.Setting("codeLength"));
    }
}
