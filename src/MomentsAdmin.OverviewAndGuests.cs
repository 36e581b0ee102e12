/*
 * Builds two admin pages for the Moments plugin: a dashboard of counts and shortcuts, and a guest
 * list that also imports many households from pasted text. Each page creates a MomentsStore over
 * ctx.Data and reads the collections it needs on every request. The dashboard only reads. The
 * guest page first checks for a posted "bulk" action, saves the valid lines and redirects back, so
 * the GET branch rebuilds the table from the updated store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace NorreRo.Plugin.Moments;

public static partial class MomentsAdmin
{
   public static async Task<PluginResult> OverviewAsync(IPluginContext ctx, CancellationToken ct)
   {
      var store = new MomentsStore(ctx.Data);
      var photos = await store.PhotosAsync(null, ct);
      var guests = await store.GuestsAsync(ct);
      var comments = await store.CommentsAsync(ct);
      var hearts = await store.HeartsAsync(ct);
      // Adds up the sizes of all the heart lists, so two photos with 3 and 1 hearts give 4.
      var hearted = hearts.Sum(kv => kv.Value.Count);
      // Oldest first, so the 12 tiles shown further down are the photos that have waited longest.
      var waiting = photos.Where(p => p.Pending).OrderBy(p => p.Created).ToList();
      // Lookup by guest id that CommentRow uses to find the author of each of the latest comments.
      var byGuest = guests.ToDictionary(g => g.Id);
      // A guest counts as signed in once it has at least one visit, so it shows as "x of y"
      // against all guests.
      var signedIn = guests.Count(g => g.Visits > 0);

      var head = Ui.PageHead(MomentsSettings.Event(ctx), "Moments",
         Ui.Button(ctx.T("moments.admin.openArea"), B, UiButtonKind.Secondary, "ti-external-link") with { NewTab = true },
         Ui.Button(ctx.T("moments.uploadPhotos"), "/moments/hochladen", icon: "ti-camera-plus") with { NewTab = true });

      var albums = await store.AlbumsAsync(ct);

      // Each alert and card below is null when its condition fails, for example the waiting card
      // when nothing is pending.
      return PluginResult.Page(Ui.Stack(head,
         albums.Count == 0 ? Ui.Alert(ctx.T("moments.admin.albumTip"), UiTone.Warning) : null,
         guests.Count == 0 ? Ui.Alert(ctx.T("moments.admin.guestsFirst"), UiTone.Warning) : null,
         Ui.Stats(
            Ui.Stat(ctx.T("moments.photos"), M.N(photos.Count(p => p.Approved)),
               M.Count(ctx, photos.Count(p => p.Featured), "moments.count.highlight."), UiTone.Neutral, "/admin/p/moments/photos"),
            Ui.Stat(ctx.T("moments.admin.waiting"), M.N(waiting.Count), ctx.T(waiting.Count > 0 ? "moments.admin.lookNow" : "moments.admin.allDone"),
               waiting.Count > 0 ? UiTone.Accent : UiTone.Success, "/admin/p/moments/review"),
            Ui.Stat(ctx.T("moments.admin.signedIn"), ctx.T("moments.admin.xOfY", M.N(signedIn), M.N(guests.Count)),
               M.Count(ctx, guests.Sum(g => g.PeopleList.Count), "moments.count.person."), UiTone.Neutral, "/admin/p/moments/guests"),
            Ui.Stat(ctx.T("moments.comments"), M.N(comments.Count(c => c.Visible)), M.Count(ctx, hearted, "moments.count.heart."), UiTone.Neutral, "/admin/p/moments/comments")),
         waiting.Count == 0 ? null : Ui.Card(ctx.T("moments.admin.waiting"),
            Ui.Grid(110, waiting.Take(12).Select(p => PendingTile(ctx, p)).ToArray()),
            Ui.Inline(Ui.Button(M.Count(ctx, waiting.Count, "moments.admin.reviewAll."), "/admin/p/moments/review", icon: "ti-checks"))),
         comments.Count == 0 ? null : Ui.Card(ctx.T("moments.admin.latestComments"),
            Ui.Table(new[] { Ui.Column(ctx.T("moments.col.from")), Ui.Column(ctx.T("moments.comment")), NotOnPhone(Ui.Column(ctx.T("moments.col.when"))) },
               comments.Take(5).Select(c => CommentRow(ctx, c, byGuest))),
            Ui.Inline(Ui.Button(ctx.T("moments.admin.allComments"), "/admin/p/moments/comments", UiButtonKind.Secondary)))),
         "Moments");
   }

   /// <summary>
   /// Who has been invited, and adding more — one at a time, or a whole dinner list pasted in one go.
   /// </summary>
   public static async Task<PluginResult> GuestsAsync(IPluginContext ctx, CancellationToken ct)
   {
      var store = new MomentsStore(ctx.Data);
      var mode = MomentsSettings.Mode(ctx);

      // Only a POST whose action is "bulk" imports; any other request falls through to render the
      // list.
      if (ctx.Request.IsPost && ctx.Request.Action == "bulk")
      {
         // Drops carriage returns so Windows line ends split cleanly, then trims each line, skips
         // blank ones and keeps at most the first 500.
         var lines = ctx.Request.F("lines").Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Take(500).ToList();
         var existing = await store.GuestsAsync(ct);
         // Names compare without case, so "Meyer" in the paste matches an existing "meyer".
         var have = existing.Select(g => g.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
         // Guests without a login are left out, so an empty login never counts as taken.
         var taken = existing.Where(g => g.Login.Length > 0).Select(g => g.Login).ToHashSet(StringComparer.OrdinalIgnoreCase);
         var format = MomentsSettings.CodeFormat(ctx);
         var added = 0;
         var skipped = new List<string>();

         foreach (var line in lines)
         {
            // A line without pipes gives one cell, which becomes the name and also the people
            // value.
            var cells = line.Split('|').Select(x => x.Trim()).ToArray();
            var name = M.Name(cells[0], 120);

            // Empty or duplicate names are dropped silently, not listed as skipped; this includes
            // repeats inside the same paste, because each saved name is added to the set further
            // down.
            if (name.Length == 0 || have.Contains(name))
               continue;

            // A taken or invalid login rejects the line like a taken name does, checked before the guest is saved.
            var login = cells.Length > 3 ? Passwords.CleanLogin(cells[3]) : "";
            var password = cells.Length > 4 ? cells[4] : "";

            // CleanLogin gives null for a login it rejects, while an empty string means the line
            // asks for no login.
            if (login == null)
            {
               skipped.Add(name + " (" + ctx.T("moments.bulk.userInvalid") + ")");
               continue;
            }

            if (login.Length > 0 && taken.Contains(login))
            {
               skipped.Add(name + " (" + ctx.T("moments.bulk.userTaken") + ")");
               continue;
            }

            // The password must be 6 to 128 characters, and this applies only when a login is
            // given; a guest without a login needs no password.
            if (login.Length > 0 && password.Length is < 6 or > 128)
            {
               skipped.Add(name + " (" + ctx.T("moments.bulk.passwordLength") + ")");
               continue;
            }

            // "Name | people | table | login | password"
            var people = cells.Length > 1 && cells[1].Length > 0 ? cells[1] : name;
            // When the people cell is missing or empty, the household name stands in, so "Meyer"
            // alone stores "Meyer" as its people.
            var id = await store.SaveGuestAsync(0, name, M.Clip(string.Join(", ", MomentsStore.SplitPeople(people)), 400), cells.Length > 2 ? M.Line(cells[2], 60) : "", "", true, format, ct);

            if (login.Length > 0)
            {
               // Login and hashed password are written in a second update, after the guest has
               // been created and has an id.
               await store.Guests.UpdateAsync(id, new Dictionary<string, object?> { ["login"] = login, ["password"] = Passwords.Hash(password) }, ct);
               // Marks the login as taken, so a later line in the same paste that reuses it is
               // skipped.
               taken.Add(login);
            }

            have.Add(name);
            added++;
         }

         var message = added == 0 ? ctx.T("moments.bulk.none") : M.Count(ctx, added, "moments.bulk.added.");

         // Lists at most ten skipped entries with their reasons, for example "Meyer (taken)", and
         // appends an ellipsis when there are more.
         if (skipped.Count > 0)
            message += " " + ctx.T("moments.bulk.skipped", string.Join(", ", skipped.Take(10)) + (skipped.Count > 10 ? " …" : ""));

         // The flag is true only when every usable line was skipped and none was added.
         return PluginResult.Redirect("/admin/p/moments/guests", message, skipped.Count > 0 && added == 0);
      }

      var guests = await store.GuestsAsync(ct);
      // Photo counts keyed by guest id; a guest with no photos has no entry.
      var byGuest = (await store.PhotosAsync(null, ct)).GroupBy(p => p.GuestId).ToDictionary(g => g.Key, g => g.Count());
      var signedIn = guests.Count(g => g.Visits > 0);
      // The code column is shown in every mode except "password".
      var codes = mode != "password";
      var showLogins = mode != "code" || guests.Any(g => g.Login.Length > 0);

      var columns = new List<UiColumn> { Ui.Column(ctx.T("moments.guest.household")), Ui.Column(ctx.T("moments.guest.people")), NotOnPhone(Ui.Column(ctx.T("moments.guest.table"))) };

      if (codes)
         columns.Add(Ui.Column(ctx.T("moments.cards.code")));

      // In code mode only once someone has a login, so a deployment sticking to the letter code gets no empty column.
      if (showLogins)
         columns.Add(Ui.Column(ctx.T("moments.login.user")));

      columns.AddRange(new[] { NotOnPhone(Ui.Column(ctx.T("moments.guest.lastSeen"))), NotOnPhone(Ui.Column(ctx.T("moments.photos"), right: true)), Ui.Column(ctx.T("moments.col.status")) });

      // The same codes and showLogins flags that chose the columns are passed to GuestRow, so each
      // row builds cells for the same columns.
      return PluginResult.Page(Ui.Stack(
         Ui.PageHead(ctx.T(mode == "password" ? "moments.guests.introPassword" : mode == "both" ? "moments.guests.introBoth" : "moments.guests.introCode"),
            ctx.T("moments.guests"), guests.Count > 0 ? Ui.Button(ctx.T("moments.cards.title"), "/moments/karten", UiButtonKind.Secondary, "ti-printer") with { NewTab = true } : null),
         Ui.Table(columns, guests.Select(g => GuestRow(ctx, g, byGuest, codes, showLogins)), ctx.T("moments.guests.search"), 100, ctx.T("moments.guests.empty"))
            with { Below = new UiNode[] { Ui.Button(ctx.T("moments.guest.new"), "/admin/p/moments/guests/new", icon: "ti-plus") } },
         Ui.Muted(ctx.T("moments.guests.visited", M.N(signedIn), M.N(guests.Count))),
         Ui.Card(ctx.T("moments.bulk.title"),
            Ui.Form(Ui.Hidden("action", "bulk"), Ui.TextArea("lines", ctx.T("moments.bulk.lines"), "", 8) with { Help = ctx.T("moments.bulk.help") },
               Ui.FormActions(Ui.Submit(ctx.T("moments.create")))))),
         ctx.T("moments.guests"));
   }

   /// <summary>One of the longest-waiting photos on the overview, linked to its admin page.</summary>
   static UiNode PendingTile(IPluginContext ctx, Photo p)
      => Ui.Html("<a href=\"" + Root + "photos/" + M.N(p.Id) + "\" title=\"" + M.H(ctx.T("moments.review.uploaded", M.Stamp(p.Created))) + "\"><img src=\"" + Thumb(p.Id) + "\" alt=\"" + M.H(p.FileName) + "\" width=\"110\" height=\"110\" loading=\"lazy\" style=\"object-fit:cover\"></a>");

   /// <summary>One of the latest comments on the overview: from, the comment linked to its photo, when.</summary>
   static UiTableRow CommentRow(IPluginContext ctx, Comment c, IReadOnlyDictionary<long, Guest> guests)
      => Ui.RowFor(c.Text, MomentsPublic.AuthorName(ctx, c.GuestId, guests), Ui.Link(Short(c.Text, 90), Root + "photos/" + M.N(c.PhotoId)), M.Stamp(c.Created));

   /// <summary>
   /// One household in the guest list, with a cell for each column the list built: household,
   /// people, table, [code], [login], last seen, photos, status.
   /// </summary>
   static UiTableRow GuestRow(IPluginContext ctx, Guest g, IReadOnlyDictionary<long, int> photos, bool codes, bool showLogins)
   {
      var cells = new List<object?> { Ui.Link(g.Name, Root + "guests/" + M.N(g.Id)), g.People, g.Table };
      if (codes) cells.Add(g.CodeShown);
      if (showLogins) cells.Add(g.Login.Length == 0 ? "–" : g.HasPassword ? g.Login : g.Login + " (" + ctx.T("moments.guests.noPassword") + ")");
      cells.Add(g.LastSeen is null ? ctx.T("moments.guests.never") : M.Stamp(g.LastSeen));
      cells.Add(M.N(photos.TryGetValue(g.Id, out var n) ? n : 0));
      cells.Add(!g.Active ? Ui.Badge(ctx.T("moments.guests.locked"), UiTone.Error)
         : g.MemberId > 0 ? Ui.Badge(ctx.T("moments.guests.signedIn"), UiTone.Success)
         : g.Visits == 0 ? Ui.Badge(ctx.T("moments.guests.notYet"), UiTone.Neutral) : null);
      return Ui.RowFor(g.Name + " " + g.People + " " + g.Table + " " + g.Login, [.. cells]);
   }
}
