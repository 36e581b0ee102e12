/*
 * Builds the moderation screens as HTML strings and page models, and handles their posted actions.
 * The photo and comment lists both read the status query, let a posted action run first and
 * redirect back to the same tab, and otherwise load every record from the store and filter it in
 * memory by the chosen tab. The review lightbox and the video player are blocks of markup and
 * script that other admin pages embed. The lightbox posts the very form a tile already carries, so
 * the server sees a lightbox action exactly as it sees a plain form post. Saving tags turns a
 * comma list into person or topic tags and drops the tags no longer named.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NorreRo.Plugin.Abstractions;

namespace NorreRo.Plugin.Moments;

public static partial class MomentsAdmin
{
    /// <summary>One lightbox per page for the review tiles. Arrows, swipe and keys step through the tiles, a video plays in place,
    /// and Approve/Delete post the tile's own form. The item an action is for travels by id, not by index, so the answer
    /// removes that tile and no other. The viewer cannot be left while a request is running.</summary>
    internal static string ReviewLightbox(IPluginContext ctx)
    {
        // The empty root carries the translated labels that the script reads through T, and its
        // data-on flag makes a second copy of the block return early, so only one dialog is ever
        // built. Tiles are any element with data-mo-lb, and the list is queried again on every
        // step, so a removed tile simply drops out of the order. A successful action removes the
        // tile's .ui-stack cell and marks the page dirty, so closing reloads it. Clicks with Ctrl,
        // Meta, Shift or Alt held, or with another button, are left to the browser.
        return "<div data-mo-lb-root hidden"
            + " data-title=\"" + M.H(ctx.T("moments.review.viewLarge")) + "\""
            + " data-approve=\"" + M.H(ctx.T("moments.approve")) + "\""
            + " data-delete=\"" + M.H(ctx.T("moments.delete")) + "\""
            + " data-confirm=\"" + M.H(ctx.T("moments.review.deleteConfirm")) + "\""
            + " data-close=\"" + M.H(ctx.T("moments.review.close")) + "\""
            + " data-prev=\"" + M.H(ctx.T("moments.photo.prev")) + "\""
            + " data-next=\"" + M.H(ctx.T("moments.photo.next")) + "\""
            + " data-fail=\"" + M.H(ctx.T("moments.review.actionFailed")) + "\"></div>"
            + "<style>"
            + ".mo-rv{position:relative;display:block;width:140px;height:140px;border-radius:6px;overflow:hidden;cursor:zoom-in;flex:none}"
            + ".mo-rv img{display:block;width:140px;height:140px;max-width:none;object-fit:cover}"
            + ".mo-rv-play{position:absolute;inset:0;display:grid;place-items:center;color:#fff;font-size:36px;background:rgba(0,0,0,.18);pointer-events:none}"
            + ".mo-rv-play i{filter:drop-shadow(0 1px 3px rgba(0,0,0,.6))}"
            + ".mo-rv:hover img{filter:brightness(.92)}"
            + ".mo-rv:focus-visible{outline:2px solid var(--mat-accent,#2563eb);outline-offset:2px}"
            + "dialog.mo-lb{position:fixed;inset:0;width:100vw;height:100vh;height:100dvh;max-width:none;max-height:none;margin:0;padding:0;border:0;border-radius:0;background:rgba(12,12,14,.96);color:#fff;overflow:hidden}"
            + "dialog.mo-lb[open]{display:grid;grid-template-rows:auto minmax(0,1fr) auto}"
            + "dialog.mo-lb::backdrop{background:rgba(0,0,0,.7)}"
            + ".mo-lb-top{display:flex;align-items:center;gap:12px;padding:10px 12px 10px 18px;font-size:14px}"
            + ".mo-lb-meta{flex:1;min-width:0;opacity:.85;white-space:nowrap;overflow:hidden;text-overflow:ellipsis}"
            + ".mo-lb-x,.mo-lb-nav{border:0;color:#fff;cursor:pointer;display:grid;place-items:center;padding:0}"
            + ".mo-lb-x{width:40px;height:40px;border-radius:50%;background:none;font-size:24px}"
            + ".mo-lb-x:hover{background:rgba(255,255,255,.12)}"
            + ".mo-lb-stage{position:relative;min-height:0;display:grid;place-items:center;padding:0 64px}"
            + ".mo-lb-media{width:100%;height:100%;min-height:0;display:flex;align-items:center;justify-content:center}"
            + ".mo-lb-media img,.mo-lb-media video{display:block;width:auto;height:auto;max-width:100%;max-height:100%;object-fit:contain;background:#000}"
            + ".mo-lb-nav{position:absolute;top:50%;transform:translateY(-50%);width:46px;height:46px;border-radius:50%;background:rgba(255,255,255,.12);font-size:24px}"
            + ".mo-lb-nav:hover{background:rgba(255,255,255,.24)}"
            + ".mo-lb-nav[disabled]{opacity:.2;cursor:default}"
            + ".mo-lb-nav.prev{left:10px}.mo-lb-nav.next{right:10px}"
            + ".mo-lb-foot{display:flex;justify-content:center;gap:10px;padding:12px 14px calc(12px + env(safe-area-inset-bottom,0px))}"
            + "dialog.mo-lb.busy .mo-lb-foot .btn{opacity:.5;pointer-events:none}"
            + "@media (max-width:600px){.mo-lb-stage{padding:0}.mo-lb-nav{background:rgba(0,0,0,.45)}}"
            + "</style>"
            + "<script>(function(){var root=document.querySelector('[data-mo-lb-root]');if(!root||root.getAttribute('data-on'))return;root.setAttribute('data-on','1');"
            + "function T(k){return root.getAttribute('data-'+k)||'';}"
            + "function el(tag,cls,html){var e=document.createElement(tag);if(cls)e.className=cls;if(html)e.innerHTML=html;return e;}"
            + "var d=el('dialog','mo-lb'),top=el('div','mo-lb-top'),meta=el('span','mo-lb-meta'),x=el('button','mo-lb-x','<i class=\"ti ti-x\" aria-hidden=\"true\"></i>'),"
            + "stage=el('div','mo-lb-stage'),media=el('div','mo-lb-media'),pv=el('button','mo-lb-nav prev','<i class=\"ti ti-chevron-left\" aria-hidden=\"true\"></i>'),"
            + "nx=el('button','mo-lb-nav next','<i class=\"ti ti-chevron-right\" aria-hidden=\"true\"></i>'),foot=el('div','mo-lb-foot'),"
            + "ok=el('button','btn','<i class=\"ti ti-check\" aria-hidden=\"true\"></i> '),del=el('button','btn btn-danger','<i class=\"ti ti-trash\" aria-hidden=\"true\"></i> ');"
            + "[x,pv,nx,ok,del].forEach(function(b){b.type='button';});"
            + "d.setAttribute('aria-label',T('title'));x.setAttribute('aria-label',T('close'));x.title=T('close');pv.setAttribute('aria-label',T('prev'));nx.setAttribute('aria-label',T('next'));"
            + "ok.appendChild(document.createTextNode(T('approve')));del.appendChild(document.createTextNode(T('delete')));"
            + "top.appendChild(meta);top.appendChild(x);stage.appendChild(pv);stage.appendChild(media);stage.appendChild(nx);foot.appendChild(ok);foot.appendChild(del);"
            + "d.appendChild(top);d.appendChild(stage);d.appendChild(foot);document.body.appendChild(d);"
            + "var cur=null,dirty=false,busy=false;"
            + "function items(){return Array.prototype.slice.call(document.querySelectorAll('[data-mo-lb]'));}"
            + "function stop(){var v=media.querySelector('video');if(v){try{v.pause();v.removeAttribute('src');v.load();}catch(e){}}media.textContent='';}"
            + "function show(i){var list=items();if(!list.length){d.close();return;}i=Math.max(0,Math.min(i,list.length-1));cur=list[i];stop();"
            + "var a=cur.getAttribute.bind(cur),m;"
            + "if(a('data-kind')==='video'){m=document.createElement('video');m.controls=true;m.playsInline=true;m.setAttribute('playsinline','');m.preload='metadata';m.poster=a('data-large');m.src=a('data-video');m.autoplay=true;}"
            + "else{m=document.createElement('img');m.src=a('data-large');m.alt=cur.querySelector('img')?cur.querySelector('img').alt:'';}"
            + "media.appendChild(m);"
            + "meta.textContent=(i+1)+' / '+list.length+(a('data-name')?' · '+a('data-name'):'')+(a('data-time')?' · '+a('data-time'):'');"
            + "pv.disabled=i===0;nx.disabled=i===list.length-1;}"
            + "function idx(){return items().indexOf(cur);}"
            + "function go(k){if(!busy&&cur)show(idx()+k);}"
            + "function shut(){if(!busy)d.close();}"
            + "function open(id){if(busy)return;var list=items();for(var i=0;i<list.length;i++)if(list[i].getAttribute('data-mo-lb')===id){if(!d.open)d.showModal();show(i);return;}}"
            + "function form(act,id){var fs=document.querySelectorAll('form');for(var k=0;k<fs.length;k++){var f=fs[k],a=f.querySelector('input[name=action]'),n=f.querySelector('input[name=id]');"
            + "if(a&&n&&a.value===act&&n.value===id&&!d.contains(f))return f;}return null;}"
            + "function failed(){if(window.MatDialog)MatDialog.alert(T('fail'));}"
            + "function idle(){busy=false;d.classList.remove('busy');ok.disabled=del.disabled=false;}"
            // The item the action is FOR is passed in and kept: the answer must remove that tile, not whatever is shown when it arrives. While a request
            // runs, nothing moves (arrows, swipe, close, Escape, a second press) — and an answer that is not the review page again (a sign-in page after
            // the session ran out, a 2FA gate) is a failure, never \"done\". X-Requested-With makes an expired session a 401 instead of a followed redirect.
            + "function send(tile,act){if(busy||!tile)return;var f=form(act,tile.getAttribute('data-mo-lb'));if(!f)return;busy=true;d.classList.add('busy');ok.disabled=del.disabled=true;"
            + "fetch(location.href,{method:'POST',body:new FormData(f),credentials:'same-origin',headers:{'X-Requested-With':'XMLHttpRequest'}}).then(function(r){"
            + "if(!r.ok||(r.redirected&&new URL(r.url,location.href).pathname!==location.pathname)){failed();return;}"
            + "dirty=true;var i=items().indexOf(tile),cell=tile.closest('.ui-stack')||tile;if(cell.parentNode)cell.parentNode.removeChild(cell);"
            + "if(!d.open){location.reload();return;}"
            + "idle();if(!items().length){d.close();return;}if(cur===tile){cur=null;show(i);}else show(idx());},failed).then(idle,idle);}"
            + "ok.addEventListener('click',function(){send(cur,'approve');});"
            + "del.addEventListener('click',function(){if(busy||!cur||!window.MatDialog)return;var tile=cur,v=media.querySelector('video');if(v)v.pause();"
            + "MatDialog.confirm(T('confirm'),{danger:true}).then(function(y){if(y)send(tile,'delete');});});"
            + "pv.addEventListener('click',function(){go(-1);});nx.addEventListener('click',function(){go(1);});"
            + "x.addEventListener('click',shut);"
            + "stage.addEventListener('click',function(e){if(e.target===stage||e.target===media)shut();});"
            + "d.addEventListener('cancel',function(e){if(busy)e.preventDefault();});"
            + "d.addEventListener('keydown',function(e){if(e.target&&e.target.tagName==='VIDEO')return;if(e.key==='ArrowLeft'){e.preventDefault();go(-1);}else if(e.key==='ArrowRight'){e.preventDefault();go(1);}});"
            // a swipe only off the player: dragging along the video's own timeline must not jump to the next item
            + "var sx=null;stage.addEventListener('touchstart',function(e){var t=e.target;sx=e.touches.length===1&&!(t&&t.closest&&t.closest('video'))?e.touches[0].clientX:null;},{passive:true});"
            + "stage.addEventListener('touchend',function(e){if(sx===null)return;var dx=e.changedTouches[0].clientX-sx;sx=null;if(Math.abs(dx)>60)go(dx<0?1:-1);});"
            + "d.addEventListener('close',function(){stop();cur=null;if(dirty)location.reload();});"
            + "document.addEventListener('click',function(e){if(e.defaultPrevented||e.button!==0||e.ctrlKey||e.metaKey||e.shiftKey||e.altKey)return;"
            + "var t=e.target.closest&&e.target.closest('[data-mo-lb],[data-mo-lb-open]');if(!t||d.contains(t))return;e.preventDefault();"
            + "open(t.getAttribute('data-mo-lb')||t.getAttribute('data-mo-lb-open'));});})();"
            + "</script>";
    }

    /// <summary>
    /// Lists every photo under status tabs. A posted photo action is handled first; only when it
    /// yields no result is the list built.
    /// </summary>
    static async Task<PluginResult> PhotosAsync(IPluginContext ctx, CancellationToken ct)
    {
        // A fresh store over the plugin's data for this request; the page keeps no state between
        // requests.
        var store = new MomentsStore(ctx.Data);
        var status = ctx.Request.Q("status");
        // The raw status value, even one that matches no tab, is kept in the return URL, so an
        // action lands the moderator back where they came from.
        var back = "/admin/p/moments/photos" + (status.Length > 0 ? "?status=" + M.U(status) : "");
        // A non-null result here, such as a redirect to back, ends the request before any list is
        // loaded.
        if (await PhotoActionAsync(ctx, store, back, ct) is { } done) return done;

        // Everything is loaded once and filtered in memory, which is also how every tab can show
        // its count from the same list.
        var all = await store.PhotosAsync(null, ct);
        // Guests are keyed by id for AuthorName; a photo whose guest is missing from the
        // dictionary is left to AuthorName to handle.
        var guests = (await store.GuestsAsync(ct)).ToDictionary(g => g.Id);
        var hearts = await store.HeartsAsync(ct);
        // Comments are reduced to a count per photo, because only the sum of reactions is shown.
        var comments = (await store.CommentsAsync(ct)).GroupBy(c => c.PhotoId).ToDictionary(g => g.Key, g => g.Count());

        var albums = (await store.AlbumsAsync(ct)).ToDictionary(a => a.Id);
        // Resolves an album id to its title. A null id, or an album that no longer exists, falls
        // back to the all-gallery label.
        string Where(long? id) => id is { } v && albums.TryGetValue(v, out var a) ? a.Name : ctx.T("moments.allPhotos");
        // Each tab is a query key, a label and a filter. The keys are used as they stand in the
        // status query. The highlights tab also requires Approved, so a featured photo that is not
        // yet approved is not counted there.
        var tabs = new[]
        {
            ("", ctx.T("moments.tab.all"), new Func<Photo, bool>(_ => true)),
            ("sichtbar", ctx.T("moments.tab.visible"), p => p.Approved),
            ("highlights", ctx.T("moments.highlights"), p => p.Featured && p.Approved),
            ("wartet", ctx.T("moments.tab.waiting"), p => p.Pending),
            ("ausgeblendet", ctx.T("moments.tab.hidden"), p => p.Status == "hidden"),
        };
        // An unknown status matches nothing, and FirstOrDefault then returns the default tuple,
        // whose label is null; the Item2 test keeps a null label from ever counting as a match.
        var tab = tabs.FirstOrDefault(t => t.Item2 != null && t.Item1 == status);
        // For example ?status=foo gives the default tuple, which is replaced by the all tab, so a
        // bad link still shows a full list.
        if (tab.Item2 == null) tab = tabs[0];

        // Newest uploads come first. The tab counts below use all, not view, so every tab shows
        // its own total whichever one is open.
        var view = all.Where(tab.Item3).OrderByDescending(p => p.Created).ToList();
        return PluginResult.Page(Ui.Stack(
            Ui.PageHead(ctx.T("moments.photos.intro"), ctx.T("moments.photos"),
                Ui.Button(ctx.T("moments.uploadPhotos"), B + "/hochladen", icon: "ti-camera-plus") with { NewTab = true }),
            Ui.Tabs(tabs.Select(t => Ui.Tab(
                t.Item2 + " (" + all.Count(t.Item3) + ")",
                "/admin/p/moments/photos" + (t.Item1.Length > 0 ? "?status=" + t.Item1 : ""), t.Item1 == tab.Item1)).ToArray()),
            Ui.Table(new[]
            {
                Ui.Column(""), Ui.Column(ctx.T("moments.photo")), Ui.Column(ctx.T("moments.col.from")),
                NotOnPhone(Ui.Column(ctx.T("moments.album"))), NotOnPhone(Ui.Column(ctx.T("moments.col.taken"))),
                NotOnPhone(Ui.Column(ctx.T("moments.col.reactions"))), Ui.Column(ctx.T("moments.col.status")), Ui.Column("", false, true),
            }, view.Select(p =>
            {
                // Reactions are hearts plus comments; a photo with 3 hearts and 2 comments shows
                // 5, and one with neither shows a dash rather than 0.
                var reactions = (hearts.TryGetValue(p.Id, out var hs) ? hs.Count : 0) + (comments.TryGetValue(p.Id, out var c) ? c : 0);
                // The first argument is the text the table search runs against: title, file name,
                // origin, author and album, so a search for any of them finds the row.
                return Ui.RowFor(p.Caption + " " + p.File + " " + p.FileName + " "
                    + MomentsPublic.AuthorName(ctx, p.GuestId, guests) + " " + Where(p.AlbumId),
                    Ui.Img(B + "/bild/" + p.Id + "/t", "", 48), p.Caption.Length > 0 ? p.Caption : p.FileName,
                    MomentsPublic.AuthorName(ctx, p.GuestId, guests), Where(p.AlbumId),
                    p.Taken.Length > 0 ? M.Taken(ctx, p.Taken) : M.Stamp(p.Created), reactions == 0 ? "—" : reactions.ToString(),
                    StatusBadge(ctx, p),
                    Ui.Link(ctx.T("moments.edit"), "/admin/p/moments/photos/" + p.Id));
            }), ctx.T("moments.photos.search"), 50, ctx.T("moments.photos.empty"))), ctx.T("moments.photos"));
    }

    /// <summary>The player on the admin's page of a video, with a button that draws the frame shown in the browser
    /// and posts it back as the poster and its thumbnail.</summary>
    internal static string VideoPlayer(IPluginContext ctx, Photo p)
    {
        // The view file's name versions the poster URL, so a new poster is not served from the browser's cache.
        var version = p.View.Length > 0 ? Path.GetFileNameWithoutExtension(p.View) : "0";
        // The wrapper's data-busy and data-fail labels, the take button and the state line are
        // marked with data attributes for PosterScript, which is appended after this markup.
        var h = new System.Text.StringBuilder("<div data-mo-poster");
        h.Append(" data-busy=\"" + M.H(ctx.T("moments.video.posterBusy")) + "\"");
        h.Append(" data-fail=\"" + M.H(ctx.T("moments.video.posterFailed")) + "\">");
        h.Append("<video controls playsinline preload=\"metadata\"");
        h.Append(" style=\"display:block;width:100%;max-height:70vh;background:black;border-radius:var(--mat-radius-lg,8px)\"");
        // For a view file named abc.jpg the poster URL ends in ?r=abc; with no view file yet it
        // ends in ?r=0.
        h.Append(" poster=\"" + B + "/bild/" + p.Id + "/v?r=" + M.H(version) + "\"");
        h.Append(" src=\"" + B + "/video/" + p.Id + "\"></video>");
        h.Append("<p style=\"margin:.75rem 0 0;display:flex;gap:.75rem;align-items:center;flex-wrap:wrap\">"
            + "<button type=\"button\" class=\"btn btn-sm\" data-mo-poster-take>"
            + "<i class=\"ti ti-photo-check\" aria-hidden=\"true\"></i> " + M.H(ctx.T("moments.video.posterTake")) + "</button>"
            + "<small class=\"muted\" data-mo-poster-state>" + M.H(ctx.T("moments.video.posterHint")) + "</small></p>");
        // Adding a string to the builder calls its ToString, so the method returns plain HTML.
        return h + "</div>" + PosterScript;
    }

    /// <summary>Sets a photo's tags to the posted, comma-separated names. A name that matches one a guest listed
    /// among their people becomes a person tag, any other a topic tag; tags no longer named are removed.</summary>
    static async Task SaveMarksAsync(MomentsStore store, long photoId, string posted, IReadOnlyList<Guest> guests, CancellationToken ct)
    {
        // Names are split on commas, trimmed and passed through M.Name with 40. Those shorter than
        // two characters are dropped, and duplicates are removed ignoring case, with the first
        // spelling kept. At most 30 names are used, so "Anna, anna, Beach" yields Anna and Beach.
        var wanted = posted.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(n => M.Name(n, 40)).Where(n => n.Length >= 2).Distinct(StringComparer.OrdinalIgnoreCase).Take(30).ToList();
        // The people of all guests are pooled, so a name any guest listed counts as a person on
        // every photo.
        var people = guests.SelectMany(g => g.PeopleList).ToList();
        var keep = new HashSet<long>();
        foreach (var name in wanted)
        {
            // The match ignores case, but the guest's spelling is what gets stored: posting "anna"
            // when a guest listed "Anna" gives the person tag "Anna".
            var nameOf = people.FirstOrDefault(q => string.Equals(q, name, StringComparison.OrdinalIgnoreCase));
            // Any name that matches no listed person becomes a topic tag under the posted
            // spelling.
            var tag = await store.EnsureTagAsync(nameOf ?? name, nameOf != null ? "person" : "topic", ct);
            keep.Add(tag.Id);
            // Runs for every wanted name, including ones the photo already carries.
            await store.AddTagAsync(photoId, tag.Id, 0, ct);
        }
        // Pruning runs after the adds, so keep already holds every wanted tag id. Only the link
        // from photo to tag is deleted, and the tag itself stays. An empty post leaves keep empty
        // and removes every tag from the photo.
        foreach (var x in await store.TagsOfPhotoAsync(photoId, ct))
            if (!keep.Contains(x.TagId)) await store.PhotoTags.DeleteAsync(x.Id, ct);
    }

    /// <summary>
    /// Lists comments under status tabs and handles show, hide and delete posts. Each action finds
    /// the comment by the posted id first, so a stale or malformed id changes nothing.
    /// </summary>
    static async Task<PluginResult> CommentsAsync(IPluginContext ctx, CancellationToken ct)
    {
        var store = new MomentsStore(ctx.Data);
        var status = ctx.Request.Q("status");
        var back = "/admin/p/moments/comments" + (status.Length > 0 ? "?status=" + M.U(status) : "");
        // When the id does not parse, the comment is gone, or the action is unknown, the switch
        // falls through and the list is rendered as on a GET.
        if (ctx.Request.IsPost && long.TryParse(ctx.Request.F("id"), out var cid) && await store.CommentAsync(cid, ct) is { } one)
            switch (ctx.Request.Action)
            {
                // show also serves as approval: a pending comment gets an Approve button that
                // posts show, which sets the status to visible.
                case "show": await store.Comments.UpdateAsync(one.Id, new() { ["status"] = "visible" }, ct); return PluginResult.Redirect(back, ctx.T("moments.flash.visible"));
                case "hide": await store.Comments.UpdateAsync(one.Id, new() { ["status"] = "hidden" }, ct); return PluginResult.Redirect(back, ctx.T("moments.flash.hiddenShort"));
                case "delete": await store.Comments.DeleteAsync(one.Id, ct); return PluginResult.Redirect(back, ctx.T("moments.flash.deleted"));
            }

        var all = await store.CommentsAsync(ct);
        var guests = (await store.GuestsAsync(ct)).ToDictionary(g => g.Id);
        // The same key, label and filter shape as the photo tabs. Waiting and hidden match the
        // stored status string exactly.
        var tabs = new[] { ("", ctx.T("moments.tab.all"), new Func<Comment, bool>(_ => true)), ("wartet", ctx.T("moments.tab.waiting"), new Func<Comment, bool>(x => x.Status == "pending")), ("ausgeblendet", ctx.T("moments.tab.hidden"), new Func<Comment, bool>(x => x.Status == "hidden")) };
        // Unlike the photo tabs, this match does not test the label, so only the fallback below
        // catches an unknown status.
        var tab = tabs.FirstOrDefault(t => t.Item1 == status);
        // An unknown status yields the default tuple with a null label, which is replaced by the
        // all tab.
        if (tab.Item2 == null) tab = tabs[0];

        // The intro text follows the commentApproval setting. Rows keep the store's order, and
        // each row links through its excerpt to the photo. A visible comment offers Hide; any
        // other offers Approve or Show. Delete asks for confirmation first.
        return PluginResult.Page(Ui.Stack(
            Ui.PageHead(ctx.T(ctx.Settings.GetBool("commentApproval") ? "moments.comments.introApproval" : "moments.comments.introDirect"), ctx.T("moments.comments")),
            Ui.Tabs(tabs.Select(t => Ui.Tab(t.Item2 + " (" + all.Count(t.Item3) + ")", "/admin/p/moments/comments" + (t.Item1.Length > 0 ? "?status=" + t.Item1 : ""), t.Item1 == tab.Item1)).ToArray()),
            Ui.Table(new[]
            {
                Ui.Column(""), Ui.Column(ctx.T("moments.col.from")), Ui.Column(ctx.T("moments.comment")),
                NotOnPhone(Ui.Column(ctx.T("moments.col.when"))), Ui.Column(ctx.T("moments.col.status")), Ui.Column("", false, true),
            }, all.Where(tab.Item3).Select(x => Ui.RowFor(x.Text + " " + MomentsPublic.AuthorName(ctx, x.GuestId, guests),
                Ui.Img(Thumb(x.PhotoId), "", 48), MomentsPublic.AuthorName(ctx, x.GuestId, guests),
                Ui.Link(Short(x.Text, 90), "/admin/p/moments/photos/" + x.PhotoId, false), M.Stamp(x.Created),
                x.Status == "pending" ? Ui.Badge(ctx.T("moments.status.waitingShort"), UiTone.Pending)
                    : x.Status == "hidden" ? Ui.Badge(ctx.T("moments.status.hidden"), UiTone.Danger)
                    : Ui.Badge(ctx.T("moments.status.visible"), UiTone.Success),
                Ui.Inline(x.Visible ? Act(ctx.T("moments.hide"), Do("hide", x.Id), UiButtonKind.Subtle, icon: "ti-eye-off")
                    : Act(ctx.T(x.Status == "pending" ? "moments.approve" : "moments.show"), Do("show", x.Id), icon: "ti-check"),
                    Act(ctx.T("moments.delete"), Do("delete", x.Id), UiButtonKind.Danger, ctx.T("moments.comments.deleteConfirm"), "ti-trash")))),
                ctx.T("moments.comments.search"), 50, ctx.T("moments.comments.empty"))), ctx.T("moments.comments"));
    }
}
