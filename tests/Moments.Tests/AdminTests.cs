/*
 * Exercises the plug-in's admin pages under P with a fresh Site for each test. A test first builds
 * one household with HouseholdAsync, then acts as the admin client: it GETs a page, POSTs a form
 * whose action field names the job, and follows the redirect to read the notice. Stored state is
 * then checked through the site's op calls, such as photo.list or comment.list, or by direct SQL
 * against the host data. Each test disposes its own site through the await using that follows the
 * tuple deconstruction.
 */
using System.Net;

namespace Moments.Tests;

/// <summary>The admin pages, each opened and one of its posted actions run.</summary>
public class AdminTests
{
    /// <summary>
    /// Prefix of every admin page of the plug-in; tests append page names and ids to it, as in P +
    /// "photos/" + id.
    /// </summary>
    const string P = "/admin/p/moments/";

    /// <summary>
    /// Starts a site, signs in an admin and creates the household Meyer with code MEYER123 and the
    /// people Anna and Ben. It returns the site, the admin, a second client signed in with that
    /// code, and the new household's id. The caller owns the site and must dispose it.
    /// </summary>
    static async Task<(Site Site, Client Admin, Client Guest, long Household)> HouseholdAsync()
    {
        var site = await Site.StartAsync();
        var admin = await site.AdminAsync();
        var id = await site.GuestAsync(admin, "Meyer", "MEYER123", people: "Anna, Ben");
        return (site, admin, await site.SignedInAsync("MEYER123"), id);
    }

    [Fact]
    public async Task The_review_queue_shows_waiting_photos_and_approves_them_all()
    {
        var (site, admin, guest, _) = await HouseholdAsync();
        // A deconstructed tuple cannot itself be an await using declaration, so the site is bound
        // to a separate variable to be disposed at the end of the test.
        await using var _s = site;
        // Before approval is switched on, the queue is empty and shows its empty-state notice.
        Assert.Contains("Nichts wartet auf Freigabe.", await admin.HtmlAsync(P + "review"));
        // Only with uploadApproval on do the next two uploads wait in the queue; a is kept so its
        // lightbox marker can be found on the page.
        await site.SettingsAsync(admin, new() { ["uploadApproval"] = "true" });
        var a = await site.UploadAsync(guest);
        await site.UploadAsync(guest);
        var page = await admin.HtmlAsync(P + "review");
        Assert.Contains($"data-mo-lb=\"{a}\"", page);
        // The approve-all button names the number of waiting photos, here 2.
        Assert.Contains("Alle 2 freigeben", page);
        // approveall clears both in one post, and the notice on the redirect target repeats the
        // count.
        Assert.Contains("2 Fotos freigegeben.", await admin.FollowAsync(await admin.PostAsync(P + "review", new() { ["action"] = "approveall" })));
        Assert.Equal(0, (int)(await site.OpAsync(admin, "photo.list", "{\"status\":\"pending\"}"))["data"]!.AsArray().Count);
    }

    [Fact]
    public async Task The_photo_list_has_tabs_and_its_actions_return_to_the_tab()
    {
        var (site, admin, guest, _) = await HouseholdAsync();
        await using var _s = site;
        var id = await site.UploadAsync(guest);
        // The status query sichtbar picks the tab; approval is not switched on in this test, so
        // the upload lands there.
        var list = await admin.HtmlAsync(P + "photos?status=sichtbar");
        Assert.Contains(P + "photos/" + id, list);
        // Each row shows the file name, then the household name, in adjacent cells, and the tab
        // label carries its count (1).
        Assert.Contains("<td>foto.jpg</td><td>Meyer</td>", list);
        Assert.Contains("(1)", list);
        // The redirect must return to the tab's own address with its status query, not to the
        // other address passed as the third argument.
        var r = await admin.PostAsync(P + "photos?status=sichtbar", new() { ["action"] = "hide", ["id"] = id.ToString() }, "/admin/settings");
        Assert.Equal(P + "photos?status=sichtbar", r.Headers.Location!.OriginalString);
        Assert.Contains("Ausgeblendet – die Gäste sehen es nicht mehr.", await admin.FollowAsync(r));
    }

    [Fact]
    public async Task One_photo_is_edited_on_its_admin_page()
    {
        var (site, admin, guest, _) = await HouseholdAsync();
        await using var _s = site;
        var id = await site.UploadAsync(guest);
        // The admin client gives a heart through the public photo page, so the admin page has one
        // to list.
        await admin.PostAsync("/moments/foto/" + id, new() { ["action"] = "heart" });
        var page = await admin.HtmlAsync(P + "photos/" + id);
        Assert.Contains("f-caption", page);
        Assert.Contains("Herzen</dt><dd>Moments</dd>", page);
        // Every field is posted at once: an unknown status, an album id that does not exist, a
        // local date-time without seconds, three comma-separated tag entries and the featured
        // checkbox.
        var r = await admin.PostAsync(P + "photos/" + id, new() { ["action"] = "save", ["caption"] = "Torte", ["status"] = "bogus", ["album"] = "999", ["taken"] = "2024-06-01T18:30", ["tags"] = "anna, Kuchen, x", ["featured"] = "on" });
        Assert.Contains("Gespeichert.", await admin.FollowAsync(r));
        var read = (await site.OpAsync(admin, "photo.read", $"{{\"id\":{id}}}"))["data"]!;
        // The bogus status leaves the photo approved, the time is read back with seconds added,
        // and only two of the three tag entries become tags.
        Assert.Equal("Torte", (string)read["caption"]!);
        Assert.Equal("approved", (string)read["status"]!);
        Assert.Equal("2024-06-01T18:30:00", (string)read["taken"]!);
        Assert.Equal(2, read["tags"]!.AsArray().Count);
        // An unknown photo id on the admin page answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync(P + "photos/999")).StatusCode);
    }

    [Fact]
    public async Task A_video_gets_a_new_poster_frame()
    {
        var (site, admin, guest, _) = await HouseholdAsync();
        await using var _s = site;
        // Videos must be enabled before GuestAreaTests.VideoAsync can upload one.
        await site.SettingsAsync(admin, new() { ["videos"] = "true" });
        var id = await GuestAreaTests.VideoAsync(site, guest);
        var before = (string)(await site.OpAsync(admin, "photo.read", $"{{\"id\":{id}}}"))["data"]!["video"]!.ToString();
        // poster replaces the preview with the uploaded view and thumb images.
        var r = await admin.PostAsync(P + "photos/" + id, new() { ["action"] = "poster" }, files: [("view", "poster.jpg", MediaTests.Jpeg()), ("thumb", "poster-t.jpg", MediaTests.Jpeg())]);
        Assert.Contains("Vorschaubild gespeichert.", await admin.FollowAsync(r));
        // A view part that is not an image is refused with an error notice, and the thumbnail
        // saved before is still served to the guest.
        var bad = await admin.PostAsync(P + "photos/" + id, new() { ["action"] = "poster" }, files: [("view", "poster.jpg", "kein Bild"u8.ToArray())]);
        Assert.Contains("notice error", await admin.FollowAsync(bad));
        Assert.Equal(HttpStatusCode.OK, (await guest.GetAsync($"/moments/bild/{id}/t")).StatusCode);
    }

    [Fact]
    public async Task Comments_are_approved_hidden_and_deleted()
    {
        var (site, admin, guest, _) = await HouseholdAsync();
        await using var _s = site;
        var photo = await site.UploadAsync(guest);
        // A guest's comment starts in the waiting tab, as the next check shows.
        await guest.PostAsync("/moments/foto/" + photo, new() { ["action"] = "comment", ["text"] = "Wie schön!" });
        var id = (long)(await site.OpAsync(admin, "comment.list", "{}"))["data"]![0]!["id"]!;
        Assert.Contains("Wie schön!", await admin.HtmlAsync(P + "comments?status=wartet"));
        // show approves it from the waiting tab; hidecomment and deletecomment are then run from
        // the photo's admin page, with the id in the comment field instead of id.
        Assert.Contains("Sichtbar.", await admin.FollowAsync(await admin.PostAsync(P + "comments?status=wartet", new() { ["action"] = "show", ["id"] = id.ToString() })));
        Assert.Contains("Gespeichert.", await admin.FollowAsync(await admin.PostAsync(P + "photos/" + photo, new() { ["action"] = "hidecomment", ["comment"] = id.ToString() })));
        Assert.Equal("hidden", (string)(await site.OpAsync(admin, "comment.list", "{}"))["data"]![0]!["status"]!);
        await admin.PostAsync(P + "photos/" + photo, new() { ["action"] = "deletecomment", ["comment"] = id.ToString() });
        // After deletecomment the comment list is empty, so the comment is removed rather than
        // only hidden.
        Assert.Empty((await site.OpAsync(admin, "comment.list", "{}"))["data"]!.AsArray());
    }

    [Fact]
    public async Task Albums_are_created_ordered_and_one_takes_the_guests_photos()
    {
        var (site, admin, guest, _) = await HouseholdAsync();
        await using var _s = site;
        await site.UploadAsync(guest);
        // Fotobox is added first, so albums[1] further down is Gäste.
        await admin.PostAsync(P + "albums", new() { ["action"] = "add", ["name"] = "Fotobox" });
        // With guests on, the new album becomes the target for guest photos and takes over the one
        // upload made above, as the notice counts.
        var r = await admin.PostAsync(P + "albums", new() { ["action"] = "add", ["name"] = "Gäste", ["guests"] = "on" });
        Assert.Contains("„Gäste“ angelegt. 1 Gästefoto übernommen.", await admin.FollowAsync(r));
        // Album names are compared without case, so fotobox collides with Fotobox.
        Assert.Contains("Ein Album mit diesem Namen gibt es schon.", await admin.FollowAsync(await admin.PostAsync(P + "albums", new() { ["action"] = "add", ["name"] = "fotobox" })));
        var albums = (await site.OpAsync(admin, "album.list", "{}"))["data"]!;
        // up on the second album moves it before the first, so Gäste is then at index 0.
        await admin.PostAsync(P + "albums", new() { ["action"] = "up", ["id"] = albums[1]!["id"]!.ToString() });
        Assert.Equal("Gäste", (string)(await site.OpAsync(admin, "album.list", "{}"))["data"]![0]!["name"]!);
        // noguests clears the guest album, so new guest photos go into no album.
        Assert.Contains("Fotos der Gäste kommen jetzt in kein Album mehr.", await admin.FollowAsync(await admin.PostAsync(P + "albums", new() { ["action"] = "noguests" })));
    }

    [Fact]
    public async Task One_album_is_renamed_adopts_loose_photos_and_is_deleted()
    {
        var (site, admin, guest, _) = await HouseholdAsync();
        await using var _s = site;
        await site.UploadAsync(guest);
        await admin.PostAsync(P + "albums", new() { ["action"] = "add", ["name"] = "Feier" });
        var id = (long)(await site.OpAsync(admin, "album.list", "{}"))["data"]![0]!["id"]!;
        // The new album's page offers the photos that have no album, here the one upload.
        Assert.Contains("Fotos ohne Album", await admin.HtmlAsync(P + "albums/" + id));
        Assert.Contains("Gespeichert.", await admin.FollowAsync(await admin.PostAsync(P + "albums/" + id, new() { ["action"] = "save", ["name"] = "Fest" })));
        // adopt with an empty who value takes over the loose photos; the single upload gives the
        // count 1.
        Assert.Contains("1 Foto übernommen.", await admin.FollowAsync(await admin.PostAsync(P + "albums/" + id, new() { ["action"] = "adopt", ["who"] = "" })));
        var r = await admin.PostAsync(P + "albums/" + id, new() { ["action"] = "delete" });
        // Deleting an album redirects to the album list, and the album's page then answers 404.
        Assert.Equal(P + "albums", r.Headers.Location!.OriginalString);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync(P + "albums/" + id)).StatusCode);
    }

    [Fact]
    public async Task Households_are_listed_and_imported_in_bulk()
    {
        var (site, admin, _, _) = await HouseholdAsync();
        await using var _s = site;
        // Lines split on newlines and fields on pipes, and the fourth field is the user name.
        // Huber and Schmidt are created (2). Keller is reported as not created because its user
        // name schmidt is already taken. The bare meyer line adds no household, so the list counts
        // 3 households including Meyer.
        var r = await admin.PostAsync(P + "guests", new() { ["action"] = "bulk", ["lines"] = "Huber | Eva, Tom | 3\nSchmidt | | 4 | schmidt | geheim123\nKeller | | | schmidt | geheim456\nmeyer" });
        var page = await admin.FollowAsync(r);
        Assert.Contains("2 Haushalte angelegt", page);
        Assert.Contains("Nicht angelegt: Keller (Benutzername vergeben).", page);
        // The list links to the pages of single households.
        Assert.Contains(P + "guests/", page);
        Assert.Contains("1 von 3 Haushalten", page);
    }

    [Fact]
    public async Task A_household_is_created_edited_and_given_a_new_code()
    {
        var (site, admin, guest, id) = await HouseholdAsync();
        await using var _s = site;
        // The code MEYER123 is shown with a hyphen after its fourth character.
        Assert.Contains("MEYE-R123", await admin.HtmlAsync(P + "guests/" + id));
        // newcode replaces the code, and the guest signed in with the old code is back at the
        // sign-in form.
        var r = await admin.PostAsync(P + "guests/" + id, new() { ["action"] = "newcode" });
        Assert.Contains("Neuer Code erzeugt.", await admin.FollowAsync(r));
        Assert.Contains("mo-login", await guest.HtmlAsync("/moments"));
        // The host's member table stays empty.
        Assert.Empty(site.Host.Data.Rows("SELECT id FROM host_members", []));
        // A new household may take MEYER123X and is redirected to its own page. A second one
        // posting meyer-123x is refused, so codes match regardless of case and hyphen.
        var taken = await admin.PostAsync(P + "guests/new", new() { ["action"] = "save", ["name"] = "Huber", ["code"] = "MEYER123X" });
        Assert.Contains(P + "guests/", taken.Headers.Location!.OriginalString);
        var again = await admin.PostAsync(P + "guests/new", new() { ["action"] = "save", ["name"] = "Keller", ["code"] = "meyer-123x" });
        Assert.Contains("Diesen Code hat schon ein anderer Haushalt.", await admin.FollowAsync(again));
    }

    [Fact]
    public async Task A_household_is_removed_and_its_photos_stay()
    {
        var (site, admin, guest, id) = await HouseholdAsync();
        await using var _s = site;
        var photo = await site.UploadAsync(guest);
        // Deleting a household keeps its photos but sets their guest_id to -1, and no host member
        // row is left.
        var r = await admin.PostAsync(P + "guests/" + id, new() { ["action"] = "delete" });
        Assert.Contains("Meyer ist entfernt.", await admin.FollowAsync(r));
        Assert.Equal(-1L, site.Host.Data.Scalar("SELECT guest_id FROM photos", []));
        Assert.Empty(site.Host.Data.Rows("SELECT id FROM host_members", []));
    }

    [Fact]
    public async Task Tags_are_listed_and_preset()
    {
        var (site, admin, _, _) = await HouseholdAsync();
        await using var _s = site;
        // Commas and newlines both separate names. Of Tisch 1, Tisch 2 and x only two entries are
        // created, and the unknown kind xyz does not stop the post.
        var r = await admin.PostAsync(P + "tags", new() { ["action"] = "add", ["names"] = "Tisch 1, Tisch 2\nx", ["kind"] = "xyz" });
        Assert.Contains("2 Einträge angelegt.", await admin.FollowAsync(r));
        // Existing names are matched without case, so tisch 1 adds nothing.
        Assert.Contains("Nichts Neues.", await admin.FollowAsync(await admin.PostAsync(P + "tags", new() { ["action"] = "add", ["names"] = "tisch 1" })));
        Assert.Contains("Tisch 2", await admin.HtmlAsync(P + "tags"));
    }

    [Fact]
    public async Task A_tag_renamed_to_another_is_merged_into_it_and_deleted()
    {
        var (site, admin, _, _) = await HouseholdAsync();
        await using var _s = site;
        await admin.PostAsync(P + "tags", new() { ["action"] = "add", ["names"] = "Torte, Kuchen" });
        var tags = (await site.OpAsync(admin, "tag.list", "{}"))["data"]!.AsArray();
        var torte = (long)tags.First(t => (string)t!["name"]! == "Torte")!["id"]!;
        var kuchen = (long)tags.First(t => (string)t!["name"]! == "Kuchen")!["id"]!;
        // Saving Torte under the name kuchen, which matches Kuchen without case, merges Torte into
        // Kuchen and redirects to Kuchen's page rather than its own.
        var r = await admin.PostAsync(P + "tags/" + torte, new() { ["action"] = "save", ["name"] = "kuchen", ["kind"] = "topic" });
        Assert.Equal(P + "tags/" + kuchen, r.Headers.Location!.OriginalString);
        Assert.Contains("„Torte“ ist mit „Kuchen“ zusammengeführt.", await admin.FollowAsync(r));
        // Kuchen is then deleted, and its page answers 404.
        Assert.Contains("ist gelöscht", await admin.FollowAsync(await admin.PostAsync(P + "tags/" + kuchen, new() { ["action"] = "delete" })));
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync(P + "tags/" + kuchen)).StatusCode);
    }
}
