/*
 * Builds the plugin's admin side. Configure registers the section's pages and links, a navigation
 * badge and start-page notes; the badge and notes query MomentsStore again on every call, so they
 * change only when a status changes. The page handlers share PhotoActionAsync, which reads a
 * POST's action field, changes one or many photos through the store and answers with a redirect
 * back plus a notice, or null when the request is not one of its actions. The review queue groups
 * waiting photos by guest (ByGuest) and renders each group as a card (ReviewGroup) of anchor tiles
 * (ReviewTile). The ReviewLightbox script turns those tiles into a full-screen viewer that submits
 * the same approve and delete forms in the background, and PosterScript captures a video frame in
 * the browser and posts it back as a poster.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NorreRo.Plugin;
using NorreRo.Plugin.Abstractions;
using NorreRo.Plugin.Moments;
using static NorreRo.Plugin.Moments.M;

namespace NorreRo.Plugin.Moments;

/// <summary>
/// The admin area: an overview, a review queue for waiting photos, and the pages for photos, albums, comments, guests and tags.
/// </summary>
public static partial class MomentsAdmin
{
    /// <summary>The admin base; the link on the start page and MomentsOps.AdminRoot stand in for it.</summary>
    public const string Root = "/admin/p/moments/";

    /// <summary>The plugin's public base path.</summary>
    const string B = "/moments";

    #region Configuration

    /// <summary>Registers the admin section, its pages and links, the navigation badge and the start page's notes.</summary>
    public static void Configure(IPluginBuilder b)
    {
        // The section sits in the Content group with 26 as its position argument. Each Page ties a
        // path to its handler, so the review page is reached at Root + "review", the path the
        // start-page note links to. The list links for photos, albums, guests and tags end with
        // the prefix of their {id} pages.
        b.Admin.Section("Moments", "ti-photo-heart", AdminGroup.Content, 26)
         .Page("overview", null, OverviewAsync)
         .Page("review", null, ReviewAsync)
         .Page("photos",   null, PhotosAsync)
         .Page("photos/{id}", null, PhotoAsync)
         .Page("albums",   null, AlbumsAsync)
         .Page("albums/{id}", null, AlbumAsync)
         .Page("comments", null, CommentsAsync)
         .Page("guests",   null, GuestsAsync)
         .Page("guests/{id}", null, GuestAsync)
         .Page("tags",     null, TagsAsync)
         .Page("tags/{id}", null, TagAsync)
         .Link("moments.nav.overview", "overview", "ti-layout-dashboard")
         .Link("moments.nav.review",   "review", "ti-checks", null, true)
         .Link("moments.photos", "photos", "ti-photo", null, false, "photos/")
         .Link("moments.albums",   "albums", "ti-album", null, false, "albums/")
         .Link("moments.comments", "comments", "ti-message-circle")
         .Link("moments.guests", "guests", "ti-users", null, false, "guests/")
         .Link("moments.nav.tags",     "tags", "ti-tags", null, false, "tags/")
         .Link("moments.nav.settings", "_settings", "ti-settings")
         // The permanent signal: how many photos are waiting. A read, never a step that is performed — looking at the start page or the
         // section's front page does not clear it; only telling each one whether it really belongs there does.
         .Badge(async (ctx, ct) =>
         {
             // A new store over ctx.Data is made on every call, so the badge shows the current
             // count: 0 yields null rather than "0", and 12 yields "12", written with the
             // invariant culture.
             var n = await new MomentsStore(ctx.Data).PendingCountAsync(ct);
             return n > 0 ? n.ToString(CultureInfo.InvariantCulture) : null;
         });
        // A note is added only for a nonzero count, photos before comments, so an empty queue
        // returns an empty list.
        b.Admin.Attention(async (ctx, ct) =>
        {
            var store = new MomentsStore(ctx.Data);
            var photos = await store.PendingCountAsync(ct);
            // Comments are counted straight from their collection with an equality filter on
            // status "pending", the same status string a waiting photo carries.
            var comments = await store.Comments.CountAsync(DataQuery.Everything.Eq("status", "pending"), ct);
            List<AttentionNote> n = new();
            if (photos > 0)
            {
                // With 3 waiting photos the text comes from the "moments.attention.photos." key
                // family with 3, and the note links to the review queue, not to the photo list.
                n.Add(new("Moments", M.Count(ctx, photos, "moments.attention.photos."), Root + "review")
                {
                    Tone = UiTone.Warning
                });
            }
            if (comments > 0)
            {
                // The comment note links to the comments page with a status value in its query
                // string, not to the review queue.
                n.Add(new("Moments", M.Count(ctx, comments, "moments.attention.comments."), Root + "comments?status=wartet")
                {
                    Tone = UiTone.Warning
                });
            }
            return n;
        });
    }

    /// <summary>
    /// On a click of the data-mo-poster-take button the video pauses, then ready() waits for a
    /// decoded frame: at once if readyState is at least 2, otherwise after seeking forward to min(1
    /// s, a third of the duration), on loadeddata or seeked, or after 8 seconds. Two JPEGs are
    /// drawn with the longer edge capped at 2048 and at 640, never enlarged: a 1920×1080 video
    /// gives 1920×1080 and 640×360. They post with action "poster", the antiforgery token if
    /// present, and the video's size; only an ok answer on the same path reloads.
    /// </summary>
    const string PosterScript = "<script>(function(){var box=document.querySelector('[data-mo-poster]');if(!box)return;var v=box.querySelector('video'),b=box.querySelector('[data-mo-poster-take]'),st=box.querySelector('[data-mo-poster-state]');\n"
        + "function ready(){return v.readyState>=2?Promise.resolve():new Promise(function(r){var t=setTimeout(r,8000);function go(){clearTimeout(t);r();}v.addEventListener('loadeddata',go,{once:true});v.addEventListener('seeked',go,{once:true});try{v.currentTime=Math.max(v.currentTime,Math.min(1,(v.duration||3)/3));}catch(e){}});}\n"
        + "function shot(edge,q){var w=v.videoWidth,h=v.videoHeight,s=Math.min(1,edge/Math.max(w,h)),c=document.createElement('canvas');c.width=Math.max(1,Math.round(w*s));c.height=Math.max(1,Math.round(h*s));\n"
        + "var g=c.getContext('2d');g.imageSmoothingQuality='high';g.drawImage(v,0,0,c.width,c.height);return new Promise(function(r){c.toBlob(r,'image/jpeg',q);});}\n"
        + "function fail(){b.disabled=false;st.textContent=box.getAttribute('data-fail');}\n"
        + "b.addEventListener('click',function(){b.disabled=true;st.textContent=box.getAttribute('data-busy');v.pause();\n"
        + "ready().then(function(){if(!v.videoWidth||!v.videoHeight)throw 0;return Promise.all([shot(2048,0.86),shot(640,0.8)]);}).then(function(r){if(!r[0]||!r[1])throw 0;\n"
        + "var fd=new FormData(),t=document.querySelector('input[name=__RequestVerificationToken]');if(t)fd.append(t.name,t.value);fd.append('action','poster');\n"
        + "fd.append('view',r[0],'poster.jpg');fd.append('thumb',r[1],'poster-t.jpg');fd.append('w',String(v.videoWidth));fd.append('h',String(v.videoHeight));\n"
        + "return fetch(location.pathname,{method:'POST',body:fd,credentials:'same-origin',headers:{'X-Requested-With':'XMLHttpRequest'}});}).then(function(x){if(!x.ok||(x.redirected&&new URL(x.url,location.href).pathname!==location.pathname))throw 0;location.reload();}).catch(fail);});})();</script>";

    /// <summary>
    /// Styles the 140 px tiles and a full-screen dialog. The script runs once per page, because the
    /// data-on mark on the data-mo-lb-root element stops a second run, and it takes its labels from
    /// that root's data-* attributes. Items are read again from the DOM at every step, so removed
    /// tiles drop out and the index is clamped. Approve and delete submit the tile's own form,
    /// found outside the dialog. After success the tile's stack is removed and the item now at that
    /// index is shown, so deleting the last of five shows the new fourth; closing after any change
    /// reloads.
    /// </summary>
    const string LightboxAssets = "<style>\n"
        + ".mo-rv{position:relative;display:block;width:140px;height:140px;border-radius:6px;overflow:hidden;cursor:zoom-in;flex:none}\n"
        + ".mo-rv img{display:block;width:140px;height:140px;max-width:none;object-fit:cover}\n"
        + ".mo-rv-play{position:absolute;inset:0;display:grid;place-items:center;color:#fff;font-size:36px;background:rgba(0,0,0,.18);pointer-events:none}\n"
        + ".mo-rv-play i{filter:drop-shadow(0 1px 3px rgba(0,0,0,.6))}\n"
        + ".mo-rv:hover img{filter:brightness(.92)}\n"
        + ".mo-rv:focus-visible{outline:2px solid var(--mat-accent,#2563eb);outline-offset:2px}\n"
        + "dialog.mo-lb{position:fixed;inset:0;width:100vw;height:100vh;height:100dvh;max-width:none;max-height:none;margin:0;padding:0;border:0;border-radius:0;background:rgba(12,12,14,.96);color:#fff;overflow:hidden}\n"
        + "dialog.mo-lb[open]{display:grid;grid-template-rows:auto minmax(0,1fr) auto}\n"
        + "dialog.mo-lb::backdrop{background:rgba(0,0,0,.7)}\n"
        + ".mo-lb-top{display:flex;align-items:center;gap:12px;padding:10px 12px 10px 18px;font-size:14px}\n"
        + ".mo-lb-meta{flex:1;min-width:0;opacity:.85;white-space:nowrap;overflow:hidden;text-overflow:ellipsis}\n"
        + ".mo-lb-x,.mo-lb-nav{border:0;color:#fff;cursor:pointer;display:grid;place-items:center;padding:0}\n"
        + ".mo-lb-x{width:40px;height:40px;border-radius:50%;background:none;font-size:24px}\n"
        + ".mo-lb-x:hover{background:rgba(255,255,255,.12)}\n"
        + ".mo-lb-stage{position:relative;min-height:0;display:grid;place-items:center;padding:0 64px}\n"
        + ".mo-lb-media{width:100%;height:100%;min-height:0;display:flex;align-items:center;justify-content:center}\n"
        + ".mo-lb-media img,.mo-lb-media video{display:block;width:auto;height:auto;max-width:100%;max-height:100%;object-fit:contain;background:#000}\n"
        + ".mo-lb-nav{position:absolute;top:50%;transform:translateY(-50%);width:46px;height:46px;border-radius:50%;background:rgba(255,255,255,.12);font-size:24px}\n"
        + ".mo-lb-nav:hover{background:rgba(255,255,255,.24)}\n"
        + ".mo-lb-nav[disabled]{opacity:.2;cursor:default}\n"
        + ".mo-lb-nav.prev{left:10px}.mo-lb-nav.next{right:10px}\n"
        + ".mo-lb-foot{display:flex;justify-content:center;gap:10px;padding:12px 14px calc(12px + env(safe-area-inset-bottom,0px))}\n"
        + "dialog.mo-lb.busy .mo-lb-foot .btn{opacity:.5;pointer-events:none}\n"
        + "@media (max-width:600px){.mo-lb-stage{padding:0}.mo-lb-nav{background:rgba(0,0,0,.45)}}\n"
        + "</style>\n"
        + "<script>(function(){var root=document.querySelector('[data-mo-lb-root]');if(!root||root.getAttribute('data-on'))return;root.setAttribute('data-on','1');\n"
        + "function T(k){return root.getAttribute('data-'+k)||'';}\n"
        + "function el(tag,cls,html){var e=document.createElement(tag);if(cls)e.className=cls;if(html)e.innerHTML=html;return e;}\n"
        + "var d=el('dialog','mo-lb'),top=el('div','mo-lb-top'),meta=el('span','mo-lb-meta'),x=el('button','mo-lb-x','<i class=\"ti ti-x\" aria-hidden=\"true\"></i>'),\n"
        + "stage=el('div','mo-lb-stage'),media=el('div','mo-lb-media'),pv=el('button','mo-lb-nav prev','<i class=\"ti ti-chevron-left\" aria-hidden=\"true\"></i>'),\n"
        + "nx=el('button','mo-lb-nav next','<i class=\"ti ti-chevron-right\" aria-hidden=\"true\"></i>'),foot=el('div','mo-lb-foot'),\n"
        + "ok=el('button','btn','<i class=\"ti ti-check\" aria-hidden=\"true\"></i> '),del=el('button','btn btn-danger','<i class=\"ti ti-trash\" aria-hidden=\"true\"></i> ');\n"
        + "[x,pv,nx,ok,del].forEach(function(b){b.type='button';});\n"
        + "d.setAttribute('aria-label',T('title'));x.setAttribute('aria-label',T('close'));x.title=T('close');pv.setAttribute('aria-label',T('prev'));nx.setAttribute('aria-label',T('next'));\n"
        + "ok.appendChild(document.createTextNode(T('approve')));del.appendChild(document.createTextNode(T('delete')));\n"
        + "top.appendChild(meta);top.appendChild(x);stage.appendChild(pv);stage.appendChild(media);stage.appendChild(nx);foot.appendChild(ok);foot.appendChild(del);\n"
        + "d.appendChild(top);d.appendChild(stage);d.appendChild(foot);document.body.appendChild(d);\n"
        + "var cur=null,dirty=false,busy=false;\n"
        + "function items(){return Array.prototype.slice.call(document.querySelectorAll('[data-mo-lb]'));}\n"
        + "function stop(){var v=media.querySelector('video');if(v){try{v.pause();v.removeAttribute('src');v.load();}catch(e){}}media.textContent='';}\n"
        + "function show(i){var list=items();if(!list.length){d.close();return;}i=Math.max(0,Math.min(i,list.length-1));cur=list[i];stop();\n"
        + "var a=cur.getAttribute.bind(cur),m;\n"
        + "if(a('data-kind')==='video'){m=document.createElement('video');m.controls=true;m.playsInline=true;m.setAttribute('playsinline','');m.preload='metadata';m.poster=a('data-large');m.src=a('data-video');m.autoplay=true;}\n"
        + "else{m=document.createElement('img');m.src=a('data-large');m.alt=cur.querySelector('img')?cur.querySelector('img').alt:'';}\n"
        + "media.appendChild(m);\n"
        + "meta.textContent=(i+1)+' / '+list.length+(a('data-name')?' · '+a('data-name'):'')+(a('data-time')?' · '+a('data-time'):'');\n"
        + "pv.disabled=i===0;nx.disabled=i===list.length-1;}\n"
        + "function idx(){return items().indexOf(cur);}\n"
        + "function go(k){if(!busy&&cur)show(idx()+k);}\n"
        + "function shut(){if(!busy)d.close();}\n"
        + "function open(id){if(busy)return;var list=items();for(var i=0;i<list.length;i++)if(list[i].getAttribute('data-mo-lb')===id){if(!d.open)d.showModal();show(i);return;}}\n"
        + "function form(act,id){var fs=document.querySelectorAll('form');for(var k=0;k<fs.length;k++){var f=fs[k],a=f.querySelector('input[name=action]'),n=f.querySelector('input[name=id]');\n"
        + "if(a&&n&&a.value===act&&n.value===id&&!d.contains(f))return f;}return null;}\n"
        + "function failed(){if(window.MatDialog)MatDialog.alert(T('fail'));}\n"
        + "function idle(){busy=false;d.classList.remove('busy');ok.disabled=del.disabled=false;}\n"
        + "// The item the action is FOR is passed in and kept: the answer must remove that tile, not whatever is shown when it arrives. While a request\n"
        + "// runs, nothing moves (arrows, swipe, close, Escape, a second press) — and an answer that is not the review page again (a sign-in page after\n"
        + "// the session ran out, a 2FA gate) is a failure, never \"done\". X-Requested-With makes an expired session a 401 instead of a followed redirect.\n"
        + "function send(tile,act){if(busy||!tile)return;var f=form(act,tile.getAttribute('data-mo-lb'));if(!f)return;busy=true;d.classList.add('busy');ok.disabled=del.disabled=true;\n"
        + "fetch(location.href,{method:'POST',body:new FormData(f),credentials:'same-origin',headers:{'X-Requested-With':'XMLHttpRequest'}}).then(function(r){\n"
        + "if(!r.ok||(r.redirected&&new URL(r.url,location.href).pathname!==location.pathname)){failed();return;}\n"
        + "dirty=true;var i=items().indexOf(tile),cell=tile.closest('.ui-stack')||tile;if(cell.parentNode)cell.parentNode.removeChild(cell);\n"
        + "if(!d.open){location.reload();return;}\n"
        + "idle();if(!items().length){d.close();return;}if(cur===tile){cur=null;show(i);}else show(idx());},failed).then(idle,idle);}\n"
        + "ok.addEventListener('click',function(){send(cur,'approve');});\n"
        + "del.addEventListener('click',function(){if(busy||!cur||!window.MatDialog)return;var tile=cur,v=media.querySelector('video');if(v)v.pause();\n"
        + "MatDialog.confirm(T('confirm'),{danger:true}).then(function(y){if(y)send(tile,'delete');});});\n"
        + "pv.addEventListener('click',function(){go(-1);});nx.addEventListener('click',function(){go(1);});\n"
        + "x.addEventListener('click',shut);\n"
        + "stage.addEventListener('click',function(e){if(e.target===stage||e.target===media)shut();});\n"
        + "d.addEventListener('cancel',function(e){if(busy)e.preventDefault();});\n"
        + "d.addEventListener('keydown',function(e){if(e.target&&e.target.tagName==='VIDEO')return;if(e.key==='ArrowLeft'){e.preventDefault();go(-1);}else if(e.key==='ArrowRight'){e.preventDefault();go(1);}});\n"
        + "// a swipe only off the player: dragging along the video's own timeline must not jump to the next item\n"
        + "var sx=null;stage.addEventListener('touchstart',function(e){var t=e.target;sx=e.touches.length===1&&!(t&&t.closest&&t.closest('video'))?e.touches[0].clientX:null;},{passive:true});\n"
        + "stage.addEventListener('touchend',function(e){if(sx===null)return;var dx=e.changedTouches[0].clientX-sx;sx=null;if(Math.abs(dx)>60)go(dx<0?1:-1);});\n"
        + "d.addEventListener('close',function(){stop();cur=null;if(dirty)location.reload();});\n"
        + "document.addEventListener('click',function(e){if(e.defaultPrevented||e.button!==0||e.ctrlKey||e.metaKey||e.shiftKey||e.altKey)return;\n"
        + "var t=e.target.closest&&e.target.closest('[data-mo-lb],[data-mo-lb-open]');if(!t||d.contains(t))return;e.preventDefault();\n"
        + "open(t.getAttribute('data-mo-lb')||t.getAttribute('data-mo-lb-open'));});})();</script>";

    #endregion

    // An action button that shows its label next to its icon.
    static UiAction Act(string label, Dictionary<string, string> hidden, UiButtonKind kind = UiButtonKind.Primary, string? confirm = null, string? icon = null)
        => Ui.Action(label, hidden, kind, confirm, icon) with { WithLabel = true };

    /// <summary>
    /// The lightbox script finds the form behind a tile by inputs named action and id with these
    /// values, so the keys must stay as they are and the id must match what the tile's data-mo-lb
    /// carries.
    /// </summary>
    static Dictionary<string, string> Do(string action, long id) => new() { ["action"] = action, ["id"] = N(id) };

    /// <summary>
    /// NumberStyles.None accepts digits only: "42" gives 42, while "-3", " 42", "4,2", text or a
    /// value past long.MaxValue all give 0, so 0 stands for no usable id.
    /// </summary>
    static long Id(IPluginContext ctx) => long.TryParse(ctx.Request.R("id"), NumberStyles.None, CultureInfo.InvariantCulture, out var id) ? id : 0;

    /// <summary>
    /// The thumbnail path under the public base B ends in /t; ReviewTile points the overlay at the
    /// sibling /v path of the same id.
    /// </summary>
    static string Thumb(long id) => B + "/bild/" + N(id) + "/t";

    /// <summary>
    /// Hides a column on a phone where the host supports it. On a host whose column type lacks that property the column stays as it is:
    /// the property is only touched in <see cref="OffPhone"/>, a separate method that is never inlined, so a missing member fails there alone.
    /// </summary>
    static UiColumn NotOnPhone(UiColumn c)
    {
        // Only these two binding failures are swallowed; any other exception from OffPhone still
        // propagates.
        try { return OffPhone(c); }
        catch (Exception e) when (e is MissingMethodException or TypeLoadException) { return c; }
    }

    /// <summary>
    /// with makes a copy of the column and sets Phone on the copy, so the argument itself is left
    /// unchanged.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static UiColumn OffPhone(UiColumn c) => c with { Phone = false };

    /// <summary>The marking a photo has in the overviews — the same words in every list, so a photo never carries two meanings.</summary>
    static UiBadge StatusBadge(IPluginContext ctx, Photo p) => p.Status switch
    {
        "pending" => Ui.Badge(ctx.T("moments.status.waiting"), UiTone.Warning),
        "hidden" => Ui.Badge(ctx.T("moments.status.hidden"), UiTone.Error),
        _ when p.Featured => Ui.Badge(ctx.T("moments.highlight"), UiTone.Accent),
        _ => Ui.Badge(ctx.T("moments.status.visible"), UiTone.Success)
    };

    // A photo's actions are POST forms that answer with a redirect back to the page and a notice; anything else falls through.
    static async Task<PluginResult?> PhotoActionAsync(IPluginContext ctx, MomentsStore store, string back, CancellationToken ct)
    {
        // A GET changes nothing and gets null, so the caller carries on.
        if (!ctx.Request.IsPost)
        {
            return null;
        }
        // Approves every waiting photo, one store call at a time; with none waiting it still
        // redirects, with a count of 0 in the notice.
        if (ctx.Request.Action == "approveall")
        {
            var pending = await store.PhotosAsync("pending", ct);
            foreach (var photo in pending)
            {
                await store.SetStatusAsync(photo, "approved", ct);
            }
            // The lightbox counts an answer as success only when any redirect lands on the current
            // path, so back must be the page the form was posted from.
            return PluginResult.Redirect(back, M.Count(ctx, pending.Count, "moments.flash.approvedCount."));
        }
        // A guest value that fails NumberStyles.None parsing skips this branch and falls through
        // to the single-photo lookup below.
        if (ctx.Request.Action == "approveguest" && long.TryParse(ctx.Request.F("guest"), NumberStyles.None, CultureInfo.InvariantCulture, out var gid))
        {
            var pending = await store.PhotosAsync("pending", ct);
            // Filtering happens in memory over all waiting photos; a guest with nothing waiting
            // approves 0 and still redirects.
            var theirs = pending.Where(x => x.GuestId == gid).ToList();
            foreach (var photo in theirs)
            {
                await store.SetStatusAsync(photo, "approved", ct);
            }
            return PluginResult.Redirect(back, M.Count(ctx, theirs.Count, "moments.flash.approvedCount."));
        }
        // Every remaining action needs a parsable id and an existing photo; otherwise the result
        // is null, just as for an unknown action.
        if (!long.TryParse(ctx.Request.F("id"), out var id) || await store.PhotoAsync(id, ct) is not { } p)
        {
            return null;
        }
        switch (ctx.Request.Action)
        {
            case "approve":
                // approve and hide go through SetStatusAsync with the target status, the same call
                // the bulk branches use.
                await store.SetStatusAsync(p, "approved", ct);
                return PluginResult.Redirect(back, ctx.T("moments.flash.approved"));
            case "hide":
                await store.SetStatusAsync(p, "hidden", ct);
                return PluginResult.Redirect(back, ctx.T("moments.flash.hidden"));
            case "feature":
                // Writes the opposite of the loaded flag, while p keeps the old value, so the
                // notice is chosen from it: a photo that was not featured becomes featured and
                // gets the featured notice.
                await store.Photos.UpdateAsync(p.Id, new Dictionary<string, object?> { ["featured"] = !p.Featured }, ct);
                return PluginResult.Redirect(back, ctx.T(p.Featured ? "moments.flash.unfeatured" : "moments.flash.featured"));
            case "delete":
                // Deletion goes through the store, with ctx.Files passed alongside the photo.
                await store.DeletePhotoAsync(ctx.Files, p, ct);
                return PluginResult.Redirect(back, ctx.T("moments.flash.deleted"));
            default:
                // An action with no case returns null and leaves the request to the caller.
                return null;
        }
    }

    #region Pages

    /// <summary>
    /// The pending photos grouped by person — who appears most often first, ties by name — each group sorted oldest first.
    /// </summary>
    static IEnumerable<(long GuestId, string Name, List<Photo> Photos)> ByGuest(List<Photo> pending, IReadOnlyDictionary<long, Guest> guests, IPluginContext ctx)
        => pending.GroupBy(p => p.GuestId).Select(g => (g.Key, MomentsPublic.AuthorName(ctx, g.Key, guests), g.OrderBy(p => p.Created).ToList())).OrderByDescending(g => g.Item3.Count).ThenBy(g => g.Item2, StringComparer.CurrentCultureIgnoreCase);

    /// <summary>
    /// The group's approveguest button posts the guest id to PhotoActionAsync's bulk branch. That
    /// branch reads the waiting photos again, so photos that arrived after the page loaded are
    /// approved too; for three photos the button label carries 3.
    /// </summary>
    static UiCard ReviewGroup(IPluginContext ctx, string name, long guestId, List<Photo> photos) => Ui.Card(name + " · " + M.Count(ctx, photos.Count, "moments.count.photo."),
        // One action per group, and only where there is more than one — for a single photo the per-tile button says exactly that.
        photos.Count > 1 ? Ui.Inline(Act(ctx.T("moments.review.approveAll", N(photos.Count)), new Dictionary<string, string> { ["action"] = "approveguest", ["guest"] = N(guestId) }, UiButtonKind.Success, null, "ti-checks")) : null,
        // Each tile sits in a stack with its time and its buttons. The tile is HTML, not a link node, because it already is an anchor and
        // anchors cannot nest.
        Ui.Grid(150, photos.Select(p =>
        {
            // When TryTaken succeeds, the time prints as 24-hour HH:mm, such as 14:05. Otherwise
            // it is empty, which drops the muted line and, through data-time, leaves the time out
            // of the overlay's caption.
            var created = M.TryTaken(p.Taken, out var t) ? t.ToString("HH:mm", CultureInfo.InvariantCulture) : "";
            // After an action the lightbox removes the nearest .ui-stack around the tile, so its
            // time and buttons go with it. The zoom button's data-mo-lb-open carries the same id
            // as the tile's data-mo-lb, which is how the script finds the tile to open.
            return (UiNode)Ui.Stack(Ui.Html(ReviewTile(ctx, p, name, created)),
                created.Length > 0 ? Ui.Muted(created) : null,
                Ui.Inline(
                    Ui.Action(ctx.T("moments.approve"), Do("approve", p.Id), UiButtonKind.Success, null, "ti-check"),
                    Ui.Action(ctx.T("moments.delete"), Do("delete", p.Id), UiButtonKind.Critical, ctx.T("moments.review.deleteConfirm"), "ti-trash"),
                    // Opens the same overlay as a click on the tile.
                    Ui.Html("<button type=\"button\" class=\"btn btn-sm btn-ghost btn-icon\" data-mo-lb-open=\"" + p.Id + "\" title=\"" + H(ctx.T("moments.review.viewLarge")) + "\" aria-label=\"" + H(ctx.T("moments.review.viewLarge")) + "\"><i class=\"ti ti-zoom-in\" aria-hidden=\"true\"></i></button>")));
        }).ToArray()));

    /// <summary>
    /// One photo's tile for the review: the thumbnail fixed at 140×140 px, linked to the photo's own large view in a new tab, or opened in the
    /// overlay where script runs.
    /// </summary>
    internal static string ReviewTile(IPluginContext ctx, Photo p, string guest, string time)
    {
        // One label serves as the title and, with the file name appended, as the accessible name.
        var view = ctx.T("moments.review.viewLarge");
        // href opens /moments/foto/{id}. data-mo-lb holds the id that the script's form() compares
        // against the hidden id inputs, and data-large (/bild/{id}/v) is the overlay's image or a
        // video's poster.
        var b = new StringBuilder("<a class=\"mo-rv\" href=\"").Append(B).Append("/foto/").Append(p.Id)
            // data-mo-lb makes the overlay the answer to a click on the tile; the link itself is what works without JavaScript.
            // data-name and data-time are captions and nothing else.
            .Append("\" target=\"_blank\" rel=\"noopener\" data-mo-lb=\"").Append(p.Id).Append("\" data-kind=\"").Append(p.IsVideo ? "video" : "photo").Append("\" data-large=\"").Append(B).Append("/bild/").Append(p.Id).Append("/v\"");
        if (p.IsVideo)
        {
            // Only videos get a stream path; the overlay plays it with controls and autoplay and
            // loads only metadata up front.
            b.Append(" data-video=\"").Append(B).Append("/video/").Append(p.Id).Append('"');
        }
        // Every text from guest data or translations passes through H before entering an
        // attribute. The fixed 140×140 size matches the .mo-rv CSS, so the tile keeps its size
        // before the lazy image loads.
        b.Append(" data-name=\"").Append(H(guest)).Append("\" data-time=\"").Append(H(time))
         .Append("\" title=\"").Append(H(view)).Append("\" aria-label=\"").Append(H(view + ": " + p.FileName))
         .Append("\"><img src=\"").Append(Thumb(p.Id)).Append("\" alt=\"").Append(H(p.FileName))
         .Append("\" loading=\"lazy\" width=\"140\" height=\"140\">");
        // A video's tile marks itself as one — otherwise a still frame reads like a photo.
        if (p.IsVideo)
        {
            // The CSS gives this overlay pointer-events:none, so clicks still reach the anchor and
            // open the viewer.
            b.Append("<span class=\"mo-rv-play\" aria-hidden=\"true\"><i class=\"ti ti-player-play-filled\"></i></span>");
        }
        return b.Append("</a>").ToString();
    }

    /// <summary>
    /// Keeps strings of up to n characters. Longer ones are cut to n − 1 characters plus an
    /// ellipsis, so a 45-character name becomes 40 characters with the default n of 40.
    /// </summary>
    static string Short(string s, int n = 40) => s.Length <= n ? s : s[..(n - 1)] + "…";
    #endregion
}
