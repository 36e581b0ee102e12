/*
 * Renders the upload form with an inline script, and stores what that form sends. Panel emits HTML
 * whose data attributes carry the size limits and a translated word map from ScriptWords. The
 * script compresses each photo in the browser into a view and a thumbnail, posts one request per
 * photo, and sends videos in chunks. SaveAsync reads the posted fields, resolves album and tag,
 * and hands each photo to SaveOneAsync. SaveOneAsync re-checks every file by its magic bytes,
 * strips metadata, and writes the files and then the database row. RescrubAsync separately walks
 * stored originals in batches, resuming from a mark kept in the meta table.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorreRo.Plugin.Moments;

/// <summary>
/// Upload, from guest and admin: the form (including the client-side compression) and saving the file set. The browser compresses;
/// the server repeats the checks, because the browser's answer is not proof.
/// </summary>
public static class MomentsUpload
{
    /// <summary>
    /// Name of the meta row in which RescrubAsync keeps its progress.
    /// </summary>
    private const string RescrubMark = "strip.v2";

    // ------------------------------------------------------------ form and JavaScript ---
    // The button label, status text and tile captions in the file: they follow the server's tongue, and live values leave as a map in a
    // data attribute, not as literals in the script. The JavaScript only wires events to these strings; it and the map change hand in hand.
    private static string ScriptWords(IPluginContext ctx)
    {
        // Each key maps to the translation stored under moments.upjs. plus the key. The script's
        // w(k,n) looks a key up, falls back to the key itself, and replaces the first {0} with a
        // count. A key added here must therefore also be used by name in the script, and the other
        // way round.
        var w = new JsonObject();
        foreach (var k in new[] { "left1", "leftN", "done1", "doneN", "pending", "thanks", "bad1", "badN", "format", "tooBig", "error", "failed", "offline", "unsure",
            "vtooBig", "vformat" })
            w[k] = ctx.T("moments.upjs." + k);
        return w.ToJsonString();
    }

    /// <summary>The upload form with its script; the limit shown is that of the original file.</summary>
    public static string Panel(IPluginContext ctx, Viewer v, IReadOnlyList<Album> albums, long preselect = 0)
    {
        // Every photo goes up in a request of its own; videos go up in chunks. Files are compressed client-side so phone photos come
        // in small.
        var approval = ctx.Settings.GetBool("uploadApproval") && !v.Admin;
        // With video allowed, the script first sends vstart with name, size, modification time,
        // album and tag. It then sends each slice as vpart, numbered from 0, in the chunk size the
        // server returns (6291456 bytes if none), and finally vdone with the poster renditions. A
        // 20,000,000-byte file makes four parts, the last one 1,125,632 bytes. A part is retried
        // at most four times, after 1.5, 3, 4.5 and 6 seconds, and only when the answer was marked
        // retry.
        var video = MomentsVideo.Allowed(ctx);
        // The admin picks the album on the upload itself; guests land in their own one.
        var showAlbums = v.Admin && albums.Count > 0;
        // The preselected album is preselect only if it names a listed album. Otherwise it is the
        // first non-guest album, then the first album, then 0. Example: albums guests 3 and party
        // 5 with preselect 9 select 5.
        var pre = preselect > 0 && albums.Any(a => a.Id == preselect) ? preselect
            : (albums.FirstOrDefault(a => !a.Guests) ?? albums.FirstOrDefault())?.Id ?? 0;
        // The form's data attributes are the script's only inputs from the server. data-max is the
        // original-file limit the script checks before sending an original. A data-max-video of 0
        // makes every video fail with the vformat word, and data-mo-words is the JSON from
        // ScriptWords. The script's base() copies the antiforgery field rendered here into every
        // scripted request, so that field must stay inside the form.
        var form = new StringBuilder(
            $"<section class=\"mo-card mo-upload\"><form method=\"post\" action=\"/moments/hochladen\" enctype=\"multipart/form-data\" data-mo-up data-max=\"{MomentsSettings.MaxBytes(ctx)}\" data-max-video=\"{(video ? MomentsVideo.MaxBytes(ctx) : 0)}\" data-mo-words=\"{M.H(ScriptWords(ctx))}\">{ctx.Antiforgery}<input type=\"hidden\" name=\"action\" value=\"upload\">");
        // Only admins see the album select; SaveAsync ignores a guest's album field and files
        // guest uploads into the guest album. The script reads this select for every request
        // through its data-mo-album attribute.
        if (showAlbums)
        {
            form.Append($"<label class=\"mo-album-pick\"><span>{ctx.T("moments.upload.whichAlbum")}</span><select name=\"album\" data-mo-album>");
            // Each album is listed with its Id as the value; the one equal to pre is selected, and
            // guest albums get a suffix.
            foreach (var a in albums)
                form.Append($"<option value=\"{a.Id}\"{(a.Id == pre ? " selected" : "")}>{M.H(a.Name)}{(a.Guests ? " (" + ctx.T("moments.guests") + ")" : "")}</option>");
            // The last option: no album at all.
            form.Append($"<option value=\"0\"{(pre == 0 ? " selected" : "")}>{ctx.T("moments.noAlbum")}</option></select></label>");
        }
        // The tag the picture is sorted into; it may be left empty.
        var tags = MomentsSettings.UploadTagList(ctx);
        // The empty first option sends an empty tag, which matches no list entry, so no tag is
        // stored. The other options have no value attribute, so the browser submits their text,
        // which SaveAsync compares to the list ignoring case and surrounding spaces.
        if (tags.Count > 0)
        {
            // The label above the pick is the admin's wording; empty means the neutral one.
            var tagsLabel = ctx.Settings.Get("uploadTagsLabel");
            // A null or empty setting falls back to the translated default; otherwise the admin's
            // text is trimmed.
            var label = tagsLabel is { Length: > 0 } ? tagsLabel.Trim() : ctx.T("moments.upload.whichTag");
            form.Append($"<label class=\"mo-album-pick\"><span>{M.H(label)}</span><select name=\"tag\" data-mo-tag><option value=\"\">{ctx.T("moments.upload.noTag")}</option>");
            foreach (var t in tags) form.Append($"<option>{M.H(t)}</option>");
            form.Append("</select></label>");
        }
        // The file input keeps the name file so that the no-script submit posts every picked file
        // in one multipart request, which SaveAsync then saves one by one. The script instead
        // clears the input after queuing and never submits the form. Only the script fills the
        // tiles container and the status paragraph.
        var panel = form.Append($"<label class=\"mo-drop\"><input type=\"file\" name=\"file\" multiple accept=\"{(video ? "image/*,video/*" : "image/*")}\"><span class=\"mo-big\"><i class=\"ti ti-camera-plus\" aria-hidden=\"true\"></i> {ctx.T(video ? "moments.upload.chooseMedia" : "moments.upload.choose")}</span>")
            .Append($"<small>{ctx.T(video ? "moments.upload.chooseMediaHint" : "moments.upload.chooseHint")}</small></label>")
            .Append("<div class=\"mo-up-tiles\" aria-live=\"polite\"></div><p class=\"mo-up-status\" role=\"status\"></p>")
            .Append($"<noscript><button class=\"mo-btn\" type=\"submit\">{ctx.T("moments.upload")}</button></noscript></form>")
            .Append($"<p class=\"mo-muted small\">{(approval ? ctx.T("moments.upload.approvalNote") + " " : "")}{ctx.T("moments.upload.limits", M.Size(ctx, MomentsSettings.MaxBytes(ctx)))}{(video ? " " + ctx.T("moments.upload.videoLimits", M.Size(ctx, MomentsVideo.MaxBytes(ctx))) : "")}</p>")
            // After a successful upload a link to his pictures appears — a button for the moment of triumph, not just a sentence of green text no one will follow.
            .Append($"<p class=\"mo-up-done\" hidden><a class=\"mo-btn\" href=\"/moments/meine\"><i class=\"ti ti-check\" aria-hidden=\"true\"></i> {ctx.T("moments.upload.done")}</a></p>")
            .Append("</section>");
        // The script wires itself only once per form, through the data-ready flag, and sends one
        // file at a time. The change handler queues each picked file with a tile and a progress
        // bar. next() takes the head only while nothing is busy, so every success and every fail()
        // must clear busy and call next() again. Photos are decoded and drawn onto two JPEG
        // canvases before send(); videos go through sendVideo(). say() rebuilds the status text
        // from the counters.
        panel.Append("<script>(function(){var f=document.querySelector('form[data-mo-up]');if(!f||f.dataset.ready)return;f.dataset.ready='1';\r\n"
            + "var inp=f.querySelector('input[type=file]'),tiles=f.querySelector('.mo-up-tiles'),status=f.querySelector('.mo-up-status'),done=document.querySelector('.mo-up-done'),max=+f.getAttribute('data-max')||0,vmax=+f.getAttribute('data-max-video')||0;\r\n"
            // Without JavaScript the form keeps its own — multipart — behaviour.
            + "if(!window.FormData||!window.XMLHttpRequest||!window.Promise)return;var W={};try{W=JSON.parse(f.getAttribute('data-mo-words')||'{}');}catch(e){}function w(k,n){return String(W[k]||k).replace('{0}',n);}\r\n"
            + "var queue=[],busy=false,ok=0,bad=0,pending=false,plain=/^image\\/(jpeg|png|webp)$/;\r\n"
            + "function say(){var left=queue.length+(busy?1:0);status.textContent=left?w(left===1?'left1':'leftN',left):(ok?(w(ok===1?'done1':'doneN',ok)+(pending?' '+w('pending'):'. '+w('thanks'))):'')+(bad?(' '+w(bad===1?'bad1':'badN',bad)):'');if(!left&&ok&&done)done.hidden=false;}\r\n"
            // Decoding; a browser without createImageBitmap falls back to a plain image element.
            + "function viaImg(file){return new Promise(function(res,rej){var u=URL.createObjectURL(file),i=new Image();i.onload=function(){res({src:i,w:i.naturalWidth,h:i.naturalHeight,close:function(){URL.revokeObjectURL(u);}});};i.onerror=function(){URL.revokeObjectURL(u);rej(new Error('img'));};i.src=u;});}\r\n"
            + "function decode(file){if(!window.createImageBitmap)return viaImg(file);\r\n"
            + "return createImageBitmap(file,{imageOrientation:'from-image'}).catch(function(){return createImageBitmap(file);}).then(function(b){return{src:b,w:b.width,h:b.height,close:function(){if(b.close)b.close();}};}).catch(function(){return viaImg(file);});}\r\n"
            + "function scale(d,edge,q){return new Promise(function(res){var s=Math.min(1,edge/Math.max(d.w,d.h)),c=document.createElement('canvas');c.width=Math.max(1,Math.round(d.w*s));c.height=Math.max(1,Math.round(d.h*s));\r\n"
            + "var g=c.getContext('2d');g.imageSmoothingQuality='high';g.drawImage(d.src,0,0,c.width,c.height);c.toBlob(function(b){res(b?{blob:b,w:c.width,h:c.height}:null);},'image/jpeg',q);});}\r\n"
            // Two renditions: the view (lightbox, long side max 2048) and the thumbnail (grid, 640).
            + "function prepare(file){return decode(file).then(function(d){return scale(d,2048,0.86).then(function(v){return scale(d,640,0.8).then(function(t){d.close();if(!v||!t)throw new Error('canvas');return{view:v,thumb:t};});});});}\r\n"
            + "var errs=document.createElement('ul');errs.className='mo-up-errs';status.parentNode.insertBefore(errs,status.nextSibling);\r\n"
            // Leaving the page mid-upload would drop the rest of the queue silently.
            + "window.addEventListener('beforeunload',function(e){if(busy||queue.length){e.preventDefault();e.returnValue='x';}});\r\n"
            // A failure shows on the tile and as a line in the list below the status.
            + "function fail(it,msg){bad++;it.tile.classList.add('bad');var m=document.createElement('span');m.className='mo-up-err';m.textContent=msg;it.tile.appendChild(m);\r\n"
            + "var li=document.createElement('li');li.textContent=(it.file.name&&msg.indexOf(it.file.name)<0?it.file.name+': ':'')+msg;errs.appendChild(li);busy=false;next();}\r\n"
            + "function isVideo(file){return /^video\\//.test(file.type||'')||/\\.(mp4|mov|m4v|webm|qt)$/i.test(file.name||'');}\r\n"
            // A video's poster: a frame a third of the way in (at most one second), drawn as view and thumbnail.
            + "function poster(file){return new Promise(function(res){var u=URL.createObjectURL(file),v=document.createElement('video'),done=false,drawn=false,k=0;\r\n"
            // The attributes as well as the properties: some engines read the HTML attributes.
            + "v.muted=true;v.defaultMuted=true;v.setAttribute('muted','');v.playsInline=true;v.setAttribute('playsinline','');v.setAttribute('webkit-playsinline','');v.preload='auto';\r\n"
            // Off-screen but in the document: iOS takes a video that is not attached only as far as its cover picture.
            + "v.style.cssText='position:fixed;left:-10000px;top:0;width:4px;height:4px;opacity:0;pointer-events:none';\r\n"
            + "function end(r){if(done)return;done=true;clearTimeout(t);clearTimeout(k);try{v.pause();v.removeAttribute('src');v.load();}catch(e){}if(v.parentNode)v.parentNode.removeChild(v);URL.revokeObjectURL(u);res(r);}\r\n"
            // A poster failure never blocks the upload.
            + "var t=setTimeout(function(){end({dur:v.duration||0});},15000);\r\n"
            + "function at(){var d=v.duration||0;return Math.min(1,d/3||0);}\r\n"
            + "function draw(){if(drawn)return;drawn=true;var w=v.videoWidth,h=v.videoHeight,d=v.duration||0;if(!w||!h){end({dur:d});return;}var o={src:v,w:w,h:h,close:function(){}};\r\n"
            + "scale(o,2048,0.86).then(function(view){return scale(o,640,0.8).then(function(th){end({view:view,thumb:th,w:w,h:h,dur:d});});},function(){end({dur:d});});}\r\n"
            + "function frame(){if(v.requestVideoFrameCallback){var f=false;v.requestVideoFrameCallback(function(){f=true;draw();});setTimeout(function(){if(!f)draw();},500);}else setTimeout(draw,200);}\r\n"
            + "v.onerror=function(){end({});};\r\n"
            // iOS does not deliver the first frame on the first try, therefore: start briefly so that a frame comes at all, pause and seek — with a seek-timeout as the fallback.
            + "v.onloadedmetadata=function(){try{v.currentTime=at();}catch(e){}\r\n"
            + "k=setTimeout(function(){var p;try{p=v.play();}catch(e){}if(p&&p.then)p.then(function(){v.pause();try{v.currentTime=at();}catch(e){frame();}},frame);else frame();},2500);};\r\n"
            + "v.onseeked=function(){clearTimeout(k);frame();};\r\n"
            + "document.body.appendChild(v);v.src=u;try{v.load();}catch(e){}});}\r\n"
            // A request maps onto the server outcome: ok/error text as the guest sees it, retry = plausibly a line hiccup rather than a judgement.
            + "function post(fd,prog){return new Promise(function(res){var x=new XMLHttpRequest();x.open('POST',f.getAttribute('action'));if(prog)x.upload.onprogress=prog;\r\n"
            + "x.onload=function(){var r={};try{r=JSON.parse(x.responseText);}catch(e){r={ok:false,error:x.status===413?w('tooBig'):w('error'),retry:x.status>=500};}res(r);};x.onerror=function(){res({ok:false,error:w('offline'),retry:true});};x.send(fd);});}\r\n"
            + "function base(a){var fd=new FormData(),tok=f.querySelector('input[name=__RequestVerificationToken]');if(tok)fd.append(tok.name,tok.value);fd.append('action',a);fd.append('ajax','1');return fd;}\r\n"
            // Video: a poster image first, then the footage in chunks (the server's size, six megabytes by default) — so that no single body nears the server or a proxy limit.
            + "function sendVideo(it){if(!vmax){fail(it,w('vformat'));return;}if(it.file.size>vmax){fail(it,w('vtooBig'));return;}\r\n"
            + "poster(it.file).then(function(p){if(p.thumb){var img=new Image();img.alt='';img.src=URL.createObjectURL(p.thumb.blob);it.tile.insertBefore(img,it.tile.firstChild);}\r\n"
            + "var fd=base('vstart');fd.append('name',it.file.name||'video.mp4');fd.append('size',String(it.file.size));fd.append('modified',String(it.file.lastModified||0));\r\n"
            + "var al=f.querySelector('[data-mo-album]');if(al)fd.append('album',al.value);var tg=f.querySelector('[data-mo-tag]');if(tg)fd.append('tag',tg.value);\r\n"
            + "post(fd).then(function(r){if(!r.ok){fail(it,r.error||w('failed'));return;}var id=r.id,size=r.chunk||6291456,n=0,parts=Math.ceil(it.file.size/size),tries=0;\r\n"
            // A missed chunk is sent again, up to four times, rather than failing the whole upload.
            + "function piece(){if(n>=parts){finish();return;}var p2=base('vpart');p2.append('id',id);p2.append('n',String(n));p2.append('part',it.file.slice(n*size,Math.min(it.file.size,(n+1)*size)),'part');\r\n"
            + "post(p2,function(e){if(e.lengthComputable)it.bar.style.width=Math.round((n*size+e.loaded)/it.file.size*100)+'%';}).then(function(r2){if(r2.ok){n++;tries=0;piece();}\r\n"
            + "else if(r2.retry&&tries<4){tries++;setTimeout(piece,1500*tries);}else fail(it,r2.error||w('failed'));});}\r\n"
            + "function finish(){var d=base('vdone');d.append('id',id);if(p.view){d.append('view',p.view.blob,'view.jpg');d.append('thumb',p.thumb.blob,'thumb.jpg');}\r\n"
            + "if(p.w){d.append('w',String(p.w));d.append('h',String(p.h));}if(p.dur)d.append('duration',String(p.dur));\r\n"
            + "post(d).then(function(r3){if(r3.ok){ok++;it.tile.classList.add('ok');if(r3.pending)pending=true;busy=false;next();}else fail(it,r3.error||w('failed'));});}\r\n"
            + "piece();});});}\r\n"
            + "function next(){if(busy||!queue.length){say();return;}busy=true;var it=queue.shift();say();\r\n"
            + "if(isVideo(it.file)){sendVideo(it);return;}\r\n"
            // Photo: compressed by the browser; a browser without decoding (e.g. a HEIC photo in Firefox) still sends the original — the server takes JPEG/PNG/WebP.
            + "prepare(it.file).then(function(p){send(it,p);},function(){if(plain.test(it.file.type)&&(!max||it.file.size<=max))send(it,null);else fail(it,w('format'));});}\r\n"
            + "// A photo is sent again on a lost connection — but only while its body had NOT gone out completely: once the server has it, it may have stored it\r\n"
            + "// and only the answer got lost (venue Wi-Fi, a proxy's timeout), and sending again would put it into the gallery twice; then the guest decides.\r\n"
            + "// Too big for the server or a proxy in front of it (a 413, or the connection cut twice while the original went out) → WITHOUT the original:\r\n"
            + "// the view and the tile are what the gallery shows.\r\n"
            + "function send(it,p){if(p){var img=new Image();img.alt='';img.src=URL.createObjectURL(p.thumb.blob);it.tile.insertBefore(img,it.tile.firstChild);}\r\n"
            + "var orig=plain.test(it.file.type)&&(!max||it.file.size<=max),tries=0;\r\n"
            + "function attempt(){var fd=base('upload');var al=f.querySelector('[data-mo-album]');if(al)fd.append('album',al.value);var tg=f.querySelector('[data-mo-tag]');if(tg)fd.append('tag',tg.value);fd.append('modified',String(it.file.lastModified||0));fd.append('name',it.file.name||'');\r\n"
            + "if(orig)fd.append('file',it.file,it.file.name||'foto.jpg');\r\n"
            + "if(p){fd.append('view',p.view.blob,'view.jpg');fd.append('thumb',p.thumb.blob,'thumb.jpg');fd.append('w',String(p.view.w));fd.append('h',String(p.view.h));}\r\n"
            + "it.bar.style.width='0';var x=new XMLHttpRequest(),sent=false;x.open('POST',f.getAttribute('action'));\r\n"
            + "x.upload.onprogress=function(e){if(e.lengthComputable)it.bar.style.width=Math.round(e.loaded/e.total*100)+'%';};\r\n"
            + "x.upload.onload=function(){sent=true;};\r\n"
            + "function again(){if(sent||tries>=3)return false;if(tries>=1&&orig&&p)orig=false;tries++;setTimeout(attempt,1500*tries);return true;}\r\n"
            + "x.onload=function(){var r=null;try{r=JSON.parse(x.responseText);}catch(e){}\r\n"
            + "if(r&&r.ok){ok++;it.tile.classList.add('ok');if(r.pending)pending=true;busy=false;next();return;}\r\n"
            + "if(x.status===413&&orig&&p){orig=false;attempt();return;}\r\n"
            + "if(x.status===0&&again())return;\r\n"
            + "fail(it,(r&&r.error)||(x.status===413?w('tooBig'):r?w('failed'):w('error')));};\r\n"
            + "x.onerror=function(){if(!again())fail(it,w(sent?'unsure':'offline'));};x.send(fd);}\r\n"
            + "attempt();}\r\n"
            + "inp.addEventListener('change',function(){Array.prototype.forEach.call(inp.files||[],function(file){var t=document.createElement('div');t.className='mo-up-tile';var bar=document.createElement('i');bar.className='mo-up-bar';\r\n"
            + "var b=document.createElement('b');bar.appendChild(b);t.appendChild(bar);tiles.appendChild(t);queue.push({file:file,tile:t,bar:b});});inp.value='';next();});\r\n"
            + "})();</script>");
        // In the returned script, a photo whose connection drops before its body was fully sent is
        // retried at most three times, after 1.5, 3 and 4.5 seconds. From the second retry on, the
        // original is left out when a view exists. A 413 drops the original at once, without
        // counting a try.
        return panel.ToString();
    }

    /// <summary>
    /// Error is null on success. Pending repeats whether approval applied to this viewer. Saved
    /// counts the photos stored before any error, and those photos stay stored.
    /// </summary>
    public sealed record Result(string? Error, bool Pending, int Saved);

    /// <summary>
    /// A view larger than MaxView rejects the whole photo, while a thumbnail larger than MaxThumb
    /// is only dropped and the view takes its place. Both limits are checked before the bytes are
    /// read.
    /// </summary>
    public const long MaxView = 8 * 1024 * 1024;     // As much as the client-side compression delivers, plus room.
    public const long MaxThumb = 2 * 1024 * 1024;

    /// <summary>
    /// What arrives: the original optional, and never larger than the limit; the view and the thumbnail are the browser's compressed
    /// renditions and stand in for the stored photo when no original comes. Without them (no modern browser) every picked file is
    /// saved on its own, so such a user is not shut out.
    /// Returns an error message, or nothing.
    /// </summary>
    public static async Task<Result> SaveAsync(IPluginContext ctx, MomentsStore store, Viewer v, CancellationToken ct)
    {
        // The scripted request carries the action, ajax, album, tag, modified and name fields, the
        // file, view and thumb parts, and w and h. The no-script form sends the picked files under
        // file, together with the form's own fields.
        var r = ctx.Request;
        // Admins never wait for approval; for everyone else the uploadApproval setting decides.
        // The result goes into each row's status and back in Result.Pending.
        var approval = ctx.Settings.GetBool("uploadApproval") && !v.Admin;
        var max = MomentsSettings.MaxBytes(ctx);
        // Only non-empty parts named file count, and only the first 40; further files in the same
        // request are ignored without an error.
        var photos = r.Files.Where(f => f.Field == "file" && f.Length > 0).Take(40).ToList();
        // A zero-length view or thumbnail part is treated as absent.
        var view = r.File("view"); view = view is { Length: > 0 } ? view : null;
        var thumb = r.File("thumb"); thumb = thumb is { Length: > 0 } ? thumb : null;
        // A request with a thumbnail but neither an original nor a view also ends here.
        if (photos.Count == 0 && view is null)
            return new Result(ctx.T("moments.upload.pickOne"), approval, 0);
        var (chosenAlbum, tagId) = await PlaceAsync(ctx, store, v, r.F("album"), r.F("tag"), ct);
        // A view and a thumbnail belong to exactly one original; beside them a second file in the same request could not be paired.
        var first = photos.FirstOrDefault();
        // This is the scripted path: one request holds at most one original plus its view and
        // thumbnail. first is null when the original was left out, and the label then comes from
        // the name field.
        if (view is not null)
        {
            // Two or more originals beside a view are refused before anything is stored, with
            // Saved 0.
            if (photos.Count > 1) return new Result(ctx.T("moments.upload.onePerRequest"), approval, 0);
            var error = await SaveOneAsync(ctx, store, v, first, view, thumb, r.F("name"), approval, max, chosenAlbum, tagId, ct);
            return new Result(error, approval, error is null ? 1 : 0);
        }
        // This is the fallback path without renditions: each original is stored on its own. The
        // loop stops at the first error, and photos saved before it stay stored. Example: three
        // files, the second in an unknown format, give that error with Saved 1.
        var saved = 0;
        foreach (var photo in photos)
        {
            var error = await SaveOneAsync(ctx, store, v, photo, null, null, photo.FileName, approval, max, chosenAlbum, tagId, ct);
            if (error is not null) return new Result(error, approval, saved);
            saved++;
        }
        return new Result(null, approval, saved);
    }

    /// <summary>The album and the topic tag an upload lands in, from its album and tag fields; a video's are kept from its start.</summary>
    internal static async Task<(long Album, long Tag)> PlaceAsync(IPluginContext ctx, MomentsStore store, Viewer v, string album, string tag, CancellationToken ct)
    {
        // The album the photos land in: guests go into their own album, an admin picks one themselves.
        var albums = await store.AlbumsAsync(ct);
        var guests = albums.FirstOrDefault(a => a.Guests);
        // Non-admins always get the first guest album, or 0 when none exists. An admin's album
        // field is parsed with NumberStyles.None, so signs, spaces and separators fail, and an Id
        // not among the albums also becomes 0. Example: album=12 with no album 12 stores the photo
        // without an album.
        var chosenAlbum = !v.Admin ? (guests?.Id ?? 0)
            : long.TryParse(album, NumberStyles.None, CultureInfo.InvariantCulture, out var chosen) && albums.Any(a => a.Id == chosen) ? chosen : 0;
        // The topic mark the guest ticks under the upload — an unknown tag does not exist (never a select option).
        var tagName = MomentsSettings.UploadTagList(ctx)
            .FirstOrDefault(t => string.Equals(t, (tag ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
        // Only a configured name reaches EnsureTagAsync as a topic tag. Anything else leaves tagId
        // at 0, which SaveOneAsync takes as no tag.
        var tagId = tagName is null ? 0 : (await store.EnsureTagAsync(tagName, "topic", ct)).Id;
        return (chosenAlbum, tagId);
    }

    // One photo: the original (optional), the view, the thumbnail. Every file is checked by its own magic bytes — and the content type
    // taken from the magic bytes — because the browser's compression is not proof of content, and a disguised file must never come to be
    // delivered as an image.
    private static async Task<string?> SaveOneAsync(IPluginContext ctx, MomentsStore store, Viewer v, UploadedFile? original,
        UploadedFile? view, UploadedFile? thumb, string? name, bool pending, long max, long albumId, long tagId, CancellationToken ct)
    {
        // The label is the sender's file name without any directory part, or the name field when
        // there is no original. It appears in error messages and is stored as file_name.
        var label = M.Line(Path.GetFileName(original?.FileName ?? name ?? ""), 120);
        // The original's size is checked against the configured limit before its bytes are read.
        if (original is not null && original.Length > max)
            return ctx.T("moments.upload.tooBig", label, M.Size(ctx, max));
        if (view is not null && view.Length > MaxView)
            return ctx.T("moments.upload.viewTooBig", label);
        if (thumb is not null && thumb.Length > MaxThumb) thumb = null;      // Too big for a thumbnail: the view stands in.
        var origBytes = original is null ? null : await ReadAsync(original, ct);
        var origExt = origBytes is null ? "" : MomentsImage.Sniff(origBytes);
        // An original whose bytes match no known image type is an error only when no view came
        // along. With a view, the original is dropped and the view becomes the stored file.
        if (origBytes is not null && origExt.Length == 0)
        {
            if (view is null) return ctx.T("moments.upload.badType", label);
            origBytes = null;
        }
        var viewBytes = view is null ? null : await ReadAsync(view, ct);
        // An unrecognised view refuses the photo even when the original is fine, because a view
        // that arrives is always stored.
        if (viewBytes is not null && MomentsImage.Sniff(viewBytes).Length == 0)
            return ctx.T("moments.upload.viewNotImage", label);
        var thumbBytes = thumb is null ? null : await ReadAsync(thumb, ct);
        // An unrecognised thumbnail is dropped without an error, and the view's name then stands
        // in for it.
        if (thumbBytes is not null && MomentsImage.Sniff(thumbBytes).Length == 0) thumbBytes = null;
        // Reached when there is neither a readable original nor a view.
        if (origBytes is null && viewBytes is null) return ctx.T("moments.upload.unreadable", label);

        // Metadata of a JPEG: the shooting moment is read out, and anything that is anyone else's business is taken off before anything is kept.
        var taken = Taken(origBytes is not null && origExt == ".jpg" ? MomentsImage.TakenAt(origBytes) : "", ctx.Request.F("modified"));
        // The stripping works in place on origBytes, so the array saved below is the cleaned one.
        if (origBytes is not null && origExt == ".jpg") MomentsImage.StripLocation(origBytes);  // Only location; the rest is the guest's picture.
        else if (origBytes is not null)
        {
            // WebP and PNG may carry metadata as well; what cannot be cleaned does not arrive.
            origBytes = MomentsImage.WithoutMetadata(origBytes, origExt);
            if (origBytes is null && viewBytes is null) return ctx.T("moments.upload.badType", label);
        }
        // The stored names carry the extension from the magic bytes, not from the sender's name.
        var key = $"p/{Guid.NewGuid():N}";
        string FileFor(string suffix, byte[] bytes) => key + suffix + MomentsImage.Sniff(bytes);
        List<(string name, byte[] bytes)> saves = new();
        // The main file is the original, or the view when no original survived. A separate -v file
        // is written only when both exist, and a -t file only for an accepted thumbnail. Example:
        // a view and thumbnail without an original give file and view p/KEY plus extension, and
        // thumb p/KEY-t plus extension. A view alone makes all three columns name the same file.
        var fileName = origBytes is not null ? FileFor("", origBytes) : FileFor("", viewBytes!);
        saves.Add((fileName, (origBytes ?? viewBytes)!));
        var viewName = fileName;
        if (viewBytes is not null && origBytes is not null) { viewName = FileFor("-v", viewBytes); saves.Add((viewName, viewBytes)); }
        var thumbName = viewName;
        if (thumbBytes is not null) { thumbName = FileFor("-t", thumbBytes); saves.Add((thumbName, thumbBytes)); }

        // Every file is written before the row is inserted, so the row is created only after all
        // its files were saved.
        foreach (var (path, bytes) in saves)
        {
            await using var body = new MemoryStream(bytes);
            await ctx.Files.SaveAsync(path, body, ct);
        }
        // Dimensions come from the view when there is one, else from the original. If they cannot
        // be read, the browser's w and h fields are used, and an unparsable field leaves that side
        // at 0.
        var (width, height) = MomentsImage.Dimensions(viewBytes ?? origBytes!);
        if (width <= 0 || height <= 0) { int.TryParse(ctx.Request.F("w"), out width); int.TryParse(ctx.Request.F("h"), out height); }
        await AddRowAsync(store, v, new Dictionary<string, object?>
        {
            ["file"] = fileName, ["view"] = viewName, ["thumb"] = thumbName,
            ["file_name"] = label, ["size"] = (long)(origBytes ?? viewBytes)!.Length,
            ["width"] = Math.Clamp(width, 0, 20_000), ["height"] = Math.Clamp(height, 0, 20_000), ["taken"] = taken,
        }, pending, albumId, tagId, ct);
        return null;
    }

    /// <summary>The taken time of an upload: the file's own, else the browser's modification time, else now.</summary>
    internal static string Taken(string taken, string modifiedField)
    {
        // The modified field, in milliseconds since the Unix epoch, must parse without sign or
        // spaces and lie strictly between the two bounds; anything else is ignored.
        if (taken.Length == 0
            && long.TryParse(modifiedField, NumberStyles.None, CultureInfo.InvariantCulture, out var modified)
            && modified > 946_684_800_000 && modified < 4_102_444_800_000)
        {
            // The file's modification time from the browser: taken only if it is not later than tomorrow, then as local time.
            var utc = DateTimeOffset.FromUnixTimeMilliseconds(modified).UtcDateTime;
            // Example: a modification time two days ahead of the server clock fails this check,
            // and the upload moment is used instead.
            if (utc < DateTime.UtcNow.AddDays(1)) taken = M.Local(utc).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        }
        // Without any date the upload moment stands in.
        return taken.Length == 0 ? M.NowLocal : taken;
    }

    /// <summary>Inserts the row of a stored photo or video and hangs its topic tag on it.</summary>
    internal static async Task AddRowAsync(MomentsStore store, Viewer v, Dictionary<string, object?> row, bool pending, long albumId, long tagId, CancellationToken ct)
    {
        // Width and height are clamped to 0..20000. size is the length of the main stored file
        // after stripping. approved_at stays null while the photo is pending.
        row["guest_id"] = v.Id; row["caption"] = ""; row["status"] = pending ? "pending" : "approved";
        row["featured"] = false; row["created"] = DateTime.UtcNow; row["approved_at"] = pending ? null : DateTime.UtcNow;
        row["album_id"] = albumId;
        var id = await store.Photos.InsertAsync(row, ct);
        // The tag link needs the new row's Id, so it comes after the insert.
        if (tagId > 0) await store.AddTagAsync(id, tagId, v.Id, ct);
    }

    /// <summary>
    /// Re-runs the metadata removal over originals stored earlier, 100 photos per run; a progress mark in the meta table says where the
    /// next run goes on, until it reads "done".
    /// </summary>
    public static async Task RescrubAsync(IPluginContext ctx)
    {
        var store = new MomentsStore(ctx.Data);
        // The progress is kept as a row in the plugin's meta table; a new mark name starts the scrub over.
        var mark = await store.Meta.FindAsync(DataQuery.Everything.Eq("name", RescrubMark), default);
        // With no mark yet, scanning starts from Id 0; the value done ends every later run at
        // once.
        var done = mark?.Text("value") ?? "0";
        if (done == "done") return;
        // An unparsable mark leaves after at 0, so scanning starts over from the beginning.
        long.TryParse(done, NumberStyles.None, CultureInfo.InvariantCulture, out var after);
        // At most 100 rows with an Id above the mark are fetched per run, and the last row's Id
        // becomes the next mark.
        var batch = await store.Photos.QueryAsync(DataQuery.Everything.Where("id", DataOp.Gt, after).OrderBy("id", false).Page(0, 100), default);
        int cleaned = 0;
        foreach (var row in batch)
        {
            var file = row.Text("file");
            var ext = Path.GetExtension(file).ToLowerInvariant();
            // Videos, files outside p/ and other extensions are skipped. The extension in the
            // stored name came from the magic bytes at upload.
            if (row.Text("kind") == "video" || !file.StartsWith("p/", StringComparison.Ordinal) || ext is not (".jpg" or ".png" or ".webp")) continue;
            try
            {
                await using var src = await ctx.Files.OpenAsync(file, default);
                if (src is null) continue;
                // A seekable source longer than 64 MiB is skipped; any other source is copied
                // whole into memory.
                using var buffer = src.CanSeek && src.Length > 64 << 20 ? null! : new MemoryStream();
                if (buffer is null) continue;
                await src.CopyToAsync(buffer);
                var bytes = buffer.ToArray();
                // clean stays null when nothing changed. StripLocation returning true marks a JPEG
                // that was altered in place. A PNG or WebP counts as changed only when the
                // rewritten length differs from the stored one.
                byte[]? clean = null;
                // JPEG: the location is cut in place; PNG and WebP are saved again without metadata.
                if (ext == ".jpg") clean = MomentsImage.StripLocation(bytes) ? bytes : null;
                else { var stripped = MomentsImage.WithoutMetadata(bytes, ext); clean = stripped is not null && stripped.Length != bytes.Length ? stripped : null; }
                // The row is looked up again before overwriting, so a photo deleted during the run
                // is not written back. The file keeps its name, so the row needs no update.
                if (clean is null || await store.Photos.GetAsync(row.Id, default) is null) continue;
                using var body = new MemoryStream(clean);
                await ctx.Files.SaveAsync(file, body, default);
                cleaned++;
            }
            catch (Exception e) { ctx.Log($"Standort aus Foto {row.Id} nicht entfernt: {e.Message}"); }
        }
        // Fewer than 100 rows means the end was reached. Example: a batch of 100 ending at Id 412
        // stores 412, and the next run reads Ids above 412. A final batch of exactly 100 leaves
        // one more run, which finds nothing and writes done.
        var next = batch.Count < 100 ? "done" : batch[^1].Id.ToString(CultureInfo.InvariantCulture);
        // The first run inserts the mark row and later runs update it. A photo whose cleaning
        // threw is not retried, since the mark moves past it.
        if (mark is null) await store.Meta.InsertAsync(new Dictionary<string, object?> { ["name"] = RescrubMark, ["value"] = next }, default);
        else await store.Meta.UpdateAsync(mark.Id, new Dictionary<string, object?> { ["value"] = next }, default);
        if (cleaned > 0) ctx.Log($"Standortdaten aus {cleaned} vorhandenen Original(en) entfernt.");
    }

    /// <summary>
    /// Reads a whole upload into memory. The callers check the original and the view against their
    /// limits, and the thumbnail against MaxThumb, before calling this.
    /// </summary>
    private static async Task<byte[]?> ReadAsync(UploadedFile f, CancellationToken ct)
    {
        await using var s = f.OpenRead();
        await using var ms = new MemoryStream();
        await s.CopyToAsync(ms, ct);
        return ms.ToArray();
    }
}
