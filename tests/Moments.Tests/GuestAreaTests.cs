/*
 * Exercises the guest area under /moments through three kinds of client: the signed-in guest, the
 * admin, and fresh anonymous visitors from site.Visitor(). Most tests start from
 * Site.GalleryAsync, which returns the site, both clients and a photo id. They post actions to a
 * photo or upload page and check the redirect's ok flag, the JSON of ajax calls, rows read through
 * op calls or SQL, and files under the site's files/p folder. VideoAsync is public because
 * AdminTests also needs an uploaded video.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Moments.Tests;

/// <summary>The guest area, each job started as a guest or an admin starts it.</summary>
public class GuestAreaTests
{
    /// <summary>
    /// Returns the redirect target exactly as written in the response, so relative paths can be
    /// compared as plain strings.
    /// </summary>
    static string Location(HttpResponseMessage r) => r.Headers.Location!.OriginalString;

    [Fact]
    public async Task The_link_behind_the_qr_code_signs_in_through_its_own_form()
    {
        await using var site = await Site.StartAsync();
        await site.GuestAsync(await site.AdminAsync(), "Meyer", "MEYER123");
        // The link form of the code, lowercase with a hyphen, opens a page that must not be cached
        // and whose sign-in form carries a hidden link=1 field.
        var page = await site.Visitor().GetAsync("/moments/z/meyer-123");
        Assert.Equal("no-store", page.Headers.CacheControl?.ToString());
        Assert.Contains("name=\"link\" value=\"1\"", await page.Content.ReadAsStringAsync());
        // A return address starting with two slashes is not followed; the guest lands on the
        // welcome view of the gallery instead.
        var r = await site.Visitor().PostAsync("/moments/anmelden", new() { ["code"] = "MEYER123", ["link"] = "1", ["zurueck"] = "//evil" }, token: false);
        Assert.Equal("/moments?willkommen=1", Location(r));
    }

    [Fact]
    public async Task A_household_signs_in_with_user_name_and_password()
    {
        await using var site = await Site.StartAsync();
        var admin = await site.AdminAsync();
        // loginMode both allows user name and password sign-in.
        await site.SettingsAsync(admin, new() { ["loginMode"] = "both" });
        await site.GuestAsync(admin, "Meyer", "MEYER123", login: "Meyer.Family", password: "geheim123");
        // User names match without case, since meyer.family and MEYER.family both reach
        // Meyer.Family. The password geheim124, one character off, gives the error, and the right
        // password follows the local return address /moments/meine.
        var wrong = await site.Visitor().PostAsync("/moments/anmelden", new() { ["benutzer"] = "meyer.family", ["passwort"] = "geheim124" }, token: false);
        Assert.Contains("Benutzername oder Passwort stimmt nicht", WebUtility.HtmlDecode(await wrong.Content.ReadAsStringAsync()));
        var r = await site.Visitor().PostAsync("/moments/anmelden", new() { ["benutzer"] = "MEYER.family", ["passwort"] = "geheim123", ["zurueck"] = "/moments/meine" }, token: false);
        Assert.Equal("/moments/meine", Location(r));
    }

    [Fact]
    public async Task Signing_out_ends_the_guests_session()
    {
        var (site, _, guest, _) = await Site.GalleryAsync();
        await using var _s = site;
        // Signing out redirects to the site root with a notice, after which /moments shows the
        // sign-in form again.
        var r = await guest.GetAsync("/moments/abmelden");
        Assert.Equal("/", Location(r));
        Assert.Contains("Ihr seid abgemeldet.", await guest.FollowAsync(r));
        Assert.Contains("mo-login", await guest.HtmlAsync("/moments"));
    }

    [Fact]
    public async Task The_gallery_lists_photos_and_loads_the_next_part_as_json()
    {
        var (site, admin, guest, photo) = await Site.GalleryAsync();
        await using var _s = site;
        // With alle=1, each tile link passes the flag on to the photo page.
        Assert.Contains($"href=\"/moments/foto/{photo}?alle=1\"", await guest.HtmlAsync("/moments?alle=1"));
        // teil=1 answers JSON with the tiles' html and a next address, which is empty here because
        // no further part follows.
        var part = await guest.JsonAsync(await guest.GetAsync("/moments?alle=1&seite=1&teil=1"));
        Assert.Contains($"/moments/foto/{photo}", (string)part["html"]!);
        Assert.Equal("", (string)part["next"]!);
        // An album id that does not exist redirects to the plain gallery.
        Assert.Equal("/moments", Location(await guest.GetAsync("/moments?album=999")));
        // Visitors who are not signed in get 403 for parts.
        Assert.Equal(HttpStatusCode.Forbidden, (await site.Visitor().GetAsync("/moments?teil=1")).StatusCode);
        // Once a guest album exists, the start page lists albums with album links.
        await admin.PostAsync("/admin/p/moments/albums", new() { ["action"] = "add", ["name"] = "Gäste", ["guests"] = "on" });
        var start = await guest.HtmlAsync("/moments");
        Assert.Contains("mo-albums", start);
        Assert.Contains("?album=", start);
    }

    [Fact]
    public async Task One_photo_has_its_page_and_hidden_ones_are_not_found()
    {
        var (site, admin, guest, photo) = await Site.GalleryAsync();
        await using var _s = site;
        var page = await guest.HtmlAsync("/moments/foto/" + photo);
        // The page embeds the v rendition, and its link on the household name opens a gallery
        // filtered with von and the household id.
        Assert.Contains($"/moments/bild/{photo}/v", page);
        Assert.Contains("von Meyer", await guest.HtmlAsync(Regex.Match(page, "href=\"(/moments\\?von=\\d+)\">Meyer</a>").Groups[1].Value));
        // Id -1 answers 404, and a visitor is redirected to sign in with the page as zurueck.
        Assert.Equal(HttpStatusCode.NotFound, (await guest.GetAsync("/moments/foto/-1")).StatusCode);
        Assert.StartsWith("/moments?zurueck=", Location(await site.Visitor().GetAsync("/moments/foto/" + photo)));
    }

    [Fact]
    public async Task A_heart_is_given_and_counted()
    {
        var (site, _, guest, photo) = await Site.GalleryAsync();
        await using var _s = site;
        // The first heart post redirects with ok=herz; the second, sent as ajax, toggles it off
        // and reports on false with count 0.
        Assert.EndsWith("ok=herz", Location(await guest.PostAsync("/moments/foto/" + photo, new() { ["action"] = "heart" })));
        var json = await guest.JsonAsync(await guest.PostAsync("/moments/foto/" + photo, new() { ["action"] = "heart", ["ajax"] = "1" }));
        Assert.False((bool)json["on"]!);
        Assert.Equal(0, (int)json["count"]!);
    }

    [Fact]
    public async Task A_comment_is_written_and_deleted()
    {
        var (site, admin, guest, photo) = await Site.GalleryAsync();
        await using var _s = site;
        var url = "/moments/foto/" + photo;
        // A new comment redirects with kommentar-pruefung and is listed for review. Its author
        // takes it back with uncomment, which removes it from the list altogether.
        Assert.EndsWith("ok=kommentar-pruefung", Location(await guest.PostAsync(url, new() { ["action"] = "comment", ["text"] = "Toll!" })));
        var comment = (long)(await site.OpAsync(admin, "comment.list", "{}"))["data"]![0]!["id"]!;
        Assert.EndsWith("ok=kommentar-weg", Location(await guest.PostAsync(url, new() { ["action"] = "uncomment", ["comment"] = comment.ToString() })));
        Assert.Empty((await site.OpAsync(admin, "comment.list", "{}"))["data"]!.AsArray());
    }

    [Fact]
    public async Task A_person_on_the_guest_list_is_tagged_and_untagged()
    {
        var (site, admin, guest, photo) = await Site.GalleryAsync();
        await using var _s = site;
        var url = "/moments/foto/" + photo;
        // Tagging with lowercase anna stores the tag as Anna of kind person; untag then takes the
        // id of the photo_tags row, not the tag's id.
        Assert.EndsWith("ok=markiert", Location(await guest.PostAsync(url, new() { ["action"] = "tag", ["tag"] = "anna" })));
        var tags = (await site.OpAsync(admin, "tag.list", "{}"))["data"]!;
        Assert.Equal("Anna", (string)tags[0]!["name"]!);
        Assert.Equal("person", (string)tags[0]!["kind"]!);
        var mark = site.Host.Data.Scalar("SELECT id FROM photo_tags", [])!.ToString()!;
        Assert.EndsWith("ok=entfernt", Location(await guest.PostAsync(url, new() { ["action"] = "untag", ["mark"] = mark })));
    }

    [Fact]
    public async Task The_owner_changes_the_caption_and_deletes_the_photo()
    {
        var (site, admin, guest, photo) = await Site.GalleryAsync();
        await using var _s = site;
        var url = "/moments/foto/" + photo;
        // The uploader may change the caption; another household's attempt is answered with the
        // owner-only message.
        Assert.EndsWith("ok=text", Location(await guest.PostAsync(url, new() { ["action"] = "caption", ["caption"] = "Am See" })));
        await site.GuestAsync(admin, "Huber", "HUBER123");
        var other = await site.SignedInAsync("HUBER123");
        Assert.Contains("Nur wer das Foto hochgeladen hat", WebUtility.HtmlDecode(await (await other.PostAsync(url, new() { ["action"] = "caption", ["caption"] = "x" })).Content.ReadAsStringAsync()));
        // Deleting sends the owner to My photos with ok=geloescht and leaves the files/p folder
        // empty.
        Assert.Equal("/moments/meine?ok=geloescht", Location(await guest.PostAsync(url, new() { ["action"] = "delete" })));
        Assert.Empty(Directory.GetFiles(Path.Combine(site.Dir, "files", "p")));
    }

    [Fact]
    public async Task An_admin_moderates_on_the_photo_page_and_a_guest_cannot()
    {
        var (site, admin, guest, photo) = await Site.GalleryAsync();
        await using var _s = site;
        var url = "/moments/foto/" + photo;
        // A guest's hide is ignored and redirects back to the photo without an ok flag; the
        // admin's hide and feature take effect, as photo.read confirms.
        Assert.Equal(url, Location(await guest.PostAsync(url, new() { ["action"] = "hide" })));
        Assert.EndsWith("ok=ausgeblendet", Location(await admin.PostAsync(url, new() { ["action"] = "hide" })));
        Assert.EndsWith("ok=highlight", Location(await admin.PostAsync(url, new() { ["action"] = "feature" })));
        var read = (await site.OpAsync(admin, "photo.read", $"{{\"id\":{photo}}}"))["data"]!;
        Assert.Equal("hidden", (string)read["status"]!);
        Assert.True((bool)read["featured"]!);
    }

    [Fact]
    public async Task My_photos_shows_every_upload_with_its_state()
    {
        var (site, admin, guest, photo) = await Site.GalleryAsync();
        await using var _s = site;
        // With approval on, a second upload waits and its tile shows a state badge beside the
        // approved photo.
        await site.SettingsAsync(admin, new() { ["uploadApproval"] = "true" });
        await site.UploadAsync(guest);
        var mine = await guest.HtmlAsync("/moments/meine");
        Assert.Contains($"/moments/foto/{photo}", mine);
        Assert.Contains("mo-tile-badge", mine);
        // Visitors are sent to sign in with My photos as the return address.
        Assert.StartsWith("/moments?zurueck=", Location(await site.Visitor().GetAsync("/moments/meine")));
    }

    [Fact]
    public async Task Jpeg_png_and_webp_photos_are_uploaded_with_their_renditions()
    {
        var (site, admin, guest, _) = await Site.GalleryAsync();
        await using var _s = site;
        // A PNG original sent with w and h and with JPEG view and thumb renditions is stored as
        // three files ending .png, -v.jpg and -t.jpg.
        var r = await guest.PostAsync("/moments/hochladen", new() { ["action"] = "upload", ["ajax"] = "1", ["w"] = "3", ["h"] = "2" },
            files: [("file", "bild.png", MediaTests.Png()), ("view", "view.jpg", MediaTests.Jpeg()), ("thumb", "thumb.jpg", MediaTests.Jpeg())]);
        Assert.True((bool)(await guest.JsonAsync(r))["ok"]!);
        var files = Directory.GetFiles(Path.Combine(site.Dir, "files", "p")).Select(Path.GetFileName).ToList();
        Assert.Contains(files, f => f!.EndsWith(".png"));
        Assert.Contains(files, f => f!.EndsWith("-v.jpg"));
        Assert.Contains(files, f => f!.EndsWith("-t.jpg"));
        // The stored PNG holds no tEXt chunk, PNG's text metadata.
        Assert.DoesNotContain("tEXt", Encoding.Latin1.GetString(File.ReadAllBytes(Directory.GetFiles(Path.Combine(site.Dir, "files", "p"), "*.png").Single())));
        // A WebP upload succeeds without renditions, while a post without any file returns the
        // error text in JSON.
        var webp = await guest.JsonAsync(await guest.PostAsync("/moments/hochladen", new() { ["action"] = "upload", ["ajax"] = "1" }, files: [("file", "x.webp", MediaTests.WebP())]));
        Assert.True((bool)webp["ok"]!);
        Assert.Contains("Bitte wähle ein Foto aus.", (string)(await guest.JsonAsync(await guest.PostAsync("/moments/hochladen", new() { ["action"] = "upload", ["ajax"] = "1" })))["error"]!);
    }

    /// <summary>Sends a small MP4 in two pieces with its poster; the new row's id.</summary>
    public static async Task<long> VideoAsync(Site site, Client c)
    {
        // A 7,000,000-byte buffer of zeros apart from a 16-byte ftyp box (size, type, brand, minor
        // version) and, at offset 16, a moov box whose udta holds a loci location.
        var video = new byte[7_000_000];
        Encoding.Latin1.GetBytes("\0\0\0\u0010ftypisom\0\0\0\0").CopyTo(video, 0);
        MediaTests.Box("moov", MediaTests.Box("udta", MediaTests.Box("loci", "+52.5200+013.4050/"))).CopyTo(video, 16);
        // vstart announces the name and total size and returns the upload id and the chunk size to
        // use for the parts.
        var start = await c.JsonAsync(await c.PostAsync("/moments/hochladen", new() { ["action"] = "vstart", ["ajax"] = "1", ["name"] = "fest.mp4", ["size"] = "7000000" }));
        var id = (string)start["id"]!;
        var chunk = (int)start["chunk"]!;
        // Part n covers the bytes from n*chunk up to the smaller of the end and (n+1)*chunk. With
        // a chunk of 2,000,000, parts 0 to 3 are sent and the last one is 1,000,000 bytes long.
        for (var n = 0; n * chunk < video.Length; n++)
            Assert.True((bool)(await c.JsonAsync(await c.PostAsync("/moments/hochladen", new() { ["action"] = "vpart", ["id"] = id, ["n"] = n.ToString() }, files: [("part", "part", video[(n * chunk)..Math.Min(video.Length, (n + 1) * chunk)])])))["ok"]!);
        // vdone closes the upload with width, height, duration and the poster renditions. A
        // failure prints the JSON answer, and the new id comes from site.LastPhotoAsync.
        var done = await c.JsonAsync(await c.PostAsync("/moments/hochladen", new() { ["action"] = "vdone", ["id"] = id, ["w"] = "640", ["h"] = "480", ["duration"] = "75.4" },
            files: [("view", "view.jpg", MediaTests.Jpeg()), ("thumb", "thumb.jpg", MediaTests.Jpeg())]));
        Assert.True((bool)done["ok"]!, done.ToJsonString());
        return await site.LastPhotoAsync(c);
    }

    [Fact]
    public async Task A_video_arrives_in_pieces_and_plays()
    {
        var (site, admin, guest, _) = await Site.GalleryAsync();
        await using var _s = site;
        await site.SettingsAsync(admin, new() { ["videos"] = "true" });
        var id = await VideoAsync(site, guest);
        // Streaming returns all 7,000,000 bytes as video/mp4, without the loci coordinate text.
        var stream = await guest.GetAsync($"/moments/video/{id}");
        Assert.Equal("video/mp4", stream.Content.Headers.ContentType?.MediaType);
        var played = await stream.Content.ReadAsByteArrayAsync();
        Assert.Equal(7_000_000, played.Length);
        Assert.DoesNotContain("+52.52", Encoding.Latin1.GetString(played));
        // The duration 75.4 appears in the gallery as 1:15, which is 75 seconds in minutes and
        // seconds.
        Assert.Contains("1:15", await guest.HtmlAsync("/moments?alle=1"));
        // A part for an upload id that was never started reports ok false.
        var lost = await guest.JsonAsync(await guest.PostAsync("/moments/hochladen", new() { ["action"] = "vpart", ["id"] = new string('a', 32), ["n"] = "0" }));
        Assert.False((bool)lost["ok"]!);
    }

    [Fact]
    public async Task Images_are_served_with_an_etag_and_answer_304()
    {
        var (site, _, guest, photo) = await Site.GalleryAsync();
        await using var _s = site;
        // Thumbnails carry an ETag, and sending it back in If-None-Match gives 304.
        var r = await guest.GetAsync($"/moments/bild/{photo}/t");
        Assert.Equal("image/jpeg", r.Content.Headers.ContentType?.MediaType);
        var etag = r.Headers.ETag!.Tag;
        var again = new HttpRequestMessage(HttpMethod.Get, $"/moments/bild/{photo}/t");
        again.Headers.TryAddWithoutValidation("If-None-Match", etag);
        // The guest client serves as the handler of a plain HttpClient so the conditional header
        // can be added to the request; the base address resolves the relative URI.
        Assert.Equal(HttpStatusCode.NotModified, (await new HttpClient(guest) { BaseAddress = new Uri("http://localhost/") }.SendAsync(again)).StatusCode);
        // An unknown rendition name gives 404, and visitors get 403.
        Assert.Equal(HttpStatusCode.NotFound, (await guest.GetAsync($"/moments/bild/{photo}/x")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await site.Visitor().GetAsync($"/moments/bild/{photo}/t")).StatusCode);
    }

    [Fact]
    public async Task A_photo_is_downloaded_as_the_setting_allows()
    {
        var (site, admin, guest, photo) = await Site.GalleryAsync();
        await using var _s = site;
        // Downloads come as attachments named Moments- plus the id plus .jpg, through the
        // filename* parameter.
        var r = await guest.GetAsync($"/moments/download/{photo}");
        Assert.Equal("attachment", r.Content.Headers.ContentDisposition?.DispositionType);
        Assert.Equal($"Moments-{photo}.jpg", r.Content.Headers.ContentDisposition?.FileNameStar);
        Assert.DoesNotContain("47,22", Encoding.Latin1.GetString(await r.Content.ReadAsByteArrayAsync()));
        // With downloads off, another household gets 404 while the uploader still gets the file.
        await site.SettingsAsync(admin, new() { ["downloads"] = "off" });
        await site.GuestAsync(admin, "Huber", "HUBER123");
        Assert.Equal(HttpStatusCode.NotFound, (await (await site.SignedInAsync("HUBER123")).GetAsync($"/moments/download/{photo}")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await guest.GetAsync($"/moments/download/{photo}")).StatusCode);
    }

    [Fact]
    public async Task Admins_print_the_access_cards_and_nobody_else_sees_them()
    {
        var (site, admin, guest, _) = await Site.GalleryAsync();
        await using var _s = site;
        // Ids come as a comma list; the non-numeric, empty and negative entries do not spoil the
        // page.
        var r = await admin.GetAsync("/moments/karten?ids=1,x,,-2");
        // Card pages must not be cached. They show the code split as MEYE-R123 and link to
        // /moments/z/ with the code, and the QR script they need is served. A guest gets 404 for
        // the cards.
        Assert.Equal("no-store", r.Headers.CacheControl?.ToString());
        var cards = WebUtility.HtmlDecode(await r.Content.ReadAsStringAsync());
        Assert.Contains("MEYE-R123", cards);
        Assert.Contains("/moments/z/MEYER123", cards);
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("/_content/NorreRo.Shared.Web/lib/qrcode/qrcode.min.js")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await guest.GetAsync("/moments/karten")).StatusCode);
    }
}
