/*
 * Calls named admin operations through site.OpAsync with JSON arguments and checks each answer's
 * status, data and undo. Every changing operation answers with an undo that holds an operation
 * name and its args. UndoAsync replays that undo, expects applied, and can replay it once more
 * expecting a skipped status, so these undo steps must be safe to repeat. Each test starts from
 * Site.GalleryAsync, which supplies the site, an admin client, a guest client and a photo id; the
 * site is disposed through a discard-named local.
 */
using System.Text.Json.Nodes;

namespace Moments.Tests;

/// <summary>The named operations, each family with its undo step run twice.</summary>
public class OpsTests
{
    /// <summary>Runs the undo step of an applied answer; with twice, again, when it has nothing left to do.</summary>
    static async Task UndoAsync(Site site, Client admin, JsonNode applied, bool twice = true)
    {
        Assert.Equal("applied", (string)applied["status"]!);
        var undo = applied["undo"]!;
        Assert.Equal("applied", (string)(await site.OpAsync(admin, (string)undo["name"]!, undo["args"]!.ToJsonString()))["status"]!);
        // The update tests pass twice: false. Only the create, delete, tag and untag undos are
        // checked for a skipped second run.
        if (twice) Assert.StartsWith("skipped", (string)(await site.OpAsync(admin, (string)undo["name"]!, undo["args"]!.ToJsonString()))["status"]!);
    }

    [Fact]
    public async Task The_read_operations_answer_without_codes_or_passwords()
    {
        var (site, admin, _, photo) = await Site.GalleryAsync();
        await using var _s = site;
        Assert.Contains("album.list", await admin.HtmlAsync("/admin/ops"));
        // The search term is lower-case, and the household named on the next line must still be
        // found.
        var guests = await site.OpAsync(admin, "guest.list", "{\"search\":\"ben\"}");
        Assert.Equal("applied", (string)guests["status"]!);
        Assert.Equal("Meyer", (string)guests["data"]![0]!["name"]!);
        var read = await site.OpAsync(admin, "guest.read", $"{{\"id\":{guests["data"]![0]!["id"]}}}");
        // The read answer must not contain the household's code anywhere in its JSON.
        Assert.DoesNotContain("MEYER123", read.ToJsonString());
        Assert.Equal(photo, (long)(await site.OpAsync(admin, "photo.read", $"{{\"id\":{photo}}}"))["data"]!["id"]!);
        // A status written with a capital letter fails instead of matching approved.
        Assert.Equal("failed", (string)(await site.OpAsync(admin, "photo.list", "{\"status\":\"Approved\"}"))["status"]!);
        // Reading an album id that does not exist fails.
        Assert.Equal("failed", (string)(await site.OpAsync(admin, "album.read", "{\"id\":9}"))["status"]!);
    }

    [Fact]
    public async Task An_album_created_by_operation_is_undone()
    {
        var (site, admin, _, photo) = await Site.GalleryAsync();
        await using var _s = site;
        var created = await site.OpAsync(admin, "album.create", "{\"name\":\"Fotobox\",\"guests\":true}");
        // A second create with the same name in another case is skipped as existing, so album
        // names compare without regard to case.
        Assert.Equal("skipped-exists", (string)(await site.OpAsync(admin, "album.create", "{\"name\":\"fotobox\"}"))["status"]!);
        await UndoAsync(site, admin, created);
        // Undoing the create leaves no albums at all.
        Assert.Empty((await site.OpAsync(admin, "album.list", "{}"))["data"]!.AsArray());
        var again = await site.OpAsync(admin, "album.create", "{\"name\":\"Feier\"}");
        var id = again["data"]!["id"]!.ToString();
        await UndoAsync(site, admin, await site.OpAsync(admin, "album.update", $"{{\"id\":{id},\"name\":\"Fest\"}}"), twice: false);
        // Deleting and then undoing must bring the album back under the name it had before the
        // rename, which had been undone just before.
        await UndoAsync(site, admin, await site.OpAsync(admin, "album.delete", $"{{\"id\":{id}}}"));
        Assert.Equal("Feier", (string)(await site.OpAsync(admin, "album.list", "{}"))["data"]![0]!["name"]!);
    }

    [Fact]
    public async Task A_household_made_and_changed_by_operation_is_undone()
    {
        var (site, admin, _, _) = await Site.GalleryAsync();
        await using var _s = site;
        var created = await site.OpAsync(admin, "guest.create", "{\"name\":\"Huber\",\"table\":\"7\"}");
        var id = created["data"]!["id"]!.ToString();
        // A null code is refused, so a household cannot lose its code through an update.
        Assert.Equal("failed", (string)(await site.OpAsync(admin, "guest.update", $"{{\"id\":{id},\"code\":null}}"))["status"]!);
        // Only the table is changed, and its undo has to put back 7.
        await UndoAsync(site, admin, await site.OpAsync(admin, "guest.update", $"{{\"id\":{id},\"table\":\"8\"}}"), twice: false);
        Assert.Equal("7", (string)(await site.OpAsync(admin, "guest.read", $"{{\"id\":{id}}}"))["data"]!["table"]!);
        await UndoAsync(site, admin, created);
        // After the create's undo, the household is gone and reading it fails.
        Assert.Equal("failed", (string)(await site.OpAsync(admin, "guest.read", $"{{\"id\":{id}}}"))["status"]!);
        await site.OpAsync(admin, "guest.create", "{\"name\":\"Berger\"}");
        // Replaying the same undo after another household is created is skipped. The undo removes
        // only its own id and nothing newer.
        Assert.StartsWith("skipped", (string)(await site.OpAsync(admin, (string)created["undo"]!["name"]!, created["undo"]!["args"]!.ToJsonString()))["status"]!);
    }

    [Fact]
    public async Task A_photo_changed_by_operation_is_restored()
    {
        var (site, admin, _, photo) = await Site.GalleryAsync();
        await using var _s = site;
        // Moving the photo to an album that does not exist fails.
        Assert.Equal("failed", (string)(await site.OpAsync(admin, "photo.update", $"{{\"id\":{photo},\"album_id\":999}}"))["status"]!);
        // Three fields change in one call, and the single undo must restore all of them, checked
        // through status and caption below.
        var changed = await site.OpAsync(admin, "photo.update", $"{{\"id\":{photo},\"status\":\"hidden\",\"featured\":true,\"caption\":\"Tanz\"}}");
        await UndoAsync(site, admin, changed, twice: false);
        var read = (await site.OpAsync(admin, "photo.read", $"{{\"id\":{photo}}}"))["data"]!;
        Assert.Equal("approved", (string)read["status"]!);
        Assert.Equal("", (string)read["caption"]!);
    }

    [Fact]
    public async Task A_tag_set_by_operation_is_undone_and_set_again()
    {
        var (site, admin, _, photo) = await Site.GalleryAsync();
        await using var _s = site;
        var tagged = await site.OpAsync(admin, "photo.tag", $"{{\"id\":{photo},\"name\":\"zoe\"}}");
        // The same name in another case is skipped, so tags match without regard to case.
        Assert.Equal("skipped-exists", (string)(await site.OpAsync(admin, "photo.tag", $"{{\"id\":{photo},\"name\":\"Zoe\"}}"))["status"]!);
        await UndoAsync(site, admin, tagged);
        await site.OpAsync(admin, "photo.tag", $"{{\"id\":{photo},\"name\":\"Zoe\"}}");
        // An untag answers with its own undo, which puts the tag back; a second run is skipped
        // because the tag is then already there.
        await UndoAsync(site, admin, await site.OpAsync(admin, "photo.untag", $"{{\"id\":{photo},\"name\":\"Zoe\"}}"));
        // A one-letter name fails, matching the guest form that refuses a one-letter tag.
        Assert.Equal("failed", (string)(await site.OpAsync(admin, "photo.tag", $"{{\"id\":{photo},\"name\":\"Z\"}}"))["status"]!);
    }

    [Fact]
    public async Task A_comment_approved_by_operation_goes_back_to_the_queue()
    {
        var (site, admin, guest, photo) = await Site.GalleryAsync();
        await using var _s = site;
        await guest.PostAsync("/moments/foto/" + photo, new() { ["action"] = "comment", ["text"] = "Hallo" });
        // The guest's comment is the only comment, so the first list entry is the one to act on.
        var id = (await site.OpAsync(admin, "comment.list", "{}"))["data"]![0]!["id"]!.ToString();
        // pending cannot be set by update, yet undoing the visible change below must return the
        // comment to pending.
        Assert.Equal("failed", (string)(await site.OpAsync(admin, "comment.update", $"{{\"id\":{id},\"status\":\"pending\"}}"))["status"]!);
        await UndoAsync(site, admin, await site.OpAsync(admin, "comment.update", $"{{\"id\":{id},\"status\":\"visible\"}}"), twice: false);
        Assert.Equal("pending", (string)(await site.OpAsync(admin, "comment.list", "{}"))["data"]![0]!["status"]!);
    }

    [Fact]
    public async Task A_renamed_tag_gets_its_old_name_back()
    {
        var (site, admin, _, photo) = await Site.GalleryAsync();
        await using var _s = site;
        // photo.tag reports the id of the tag it created or reused, and the rename below acts on
        // that id.
        var tag = (await site.OpAsync(admin, "photo.tag", $"{{\"id\":{photo},\"name\":\"Ben\"}}"))["data"]!["tag_id"]!.ToString();
        await site.OpAsync(admin, "photo.tag", $"{{\"id\":{photo},\"name\":\"Torte\"}}");
        // Renaming to another tag's name in a different case fails, which keeps tag names unique
        // without regard to case.
        Assert.Equal("failed", (string)(await site.OpAsync(admin, "tag.update", $"{{\"id\":{tag},\"name\":\"torte\"}}"))["status"]!);
        await UndoAsync(site, admin, await site.OpAsync(admin, "tag.update", $"{{\"id\":{tag},\"name\":\"Benjamin\"}}"), twice: false);
        Assert.Contains("Ben", (await site.OpAsync(admin, "tag.list", "{}"))["data"]!.AsArray().Select(t => (string)t!["name"]!));
    }
}
